/*
 * One entry of the server's checksum list: a path relative to the install folder and the MD5 of
 * the file's bytes, as 32 lowercase hex digits. RestSharp fills it from the server's JSON.
 */
namespace Launcher.Models
{
    public class FileModel
    {
        public string FileName { get; set; }

        public string FileChecksum { get; set; }
    }
}
