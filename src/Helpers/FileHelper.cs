/*
 * File utilities. GetChecksumMd5 gives a file's MD5 in the form md5sum prints, 32 lowercase hex
 * digits, which is also the form of the server's checksum list.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Launcher.Core.Helpers
{
    public static class FileHelper
    {
        public static string GetChecksumMd5(string path)
        {
            using var stream = File.OpenRead(path);
            return Convert.ToHexStringLower(MD5.HashData(stream));
        }
    }
}
