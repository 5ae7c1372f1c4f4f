/*
 * Builds the local paths of an installation. Every install lives in its own folder under the
 * user's application data folder, named by the FolderPrefix app setting, a dash and the lowercased
 * server name, the same folder DownloadClient fills.
 */
using System;
using System.Configuration;
using System.IO;
using Launcher.Models;

namespace Launcher.Core.Helpers
{
    public static class PathHelper
    {
        /// <summary>
        /// Create makes the folder when it is missing, as on a new user account, where an empty
        /// path would be returned otherwise.
        /// </summary>
        public static string GetSaveFolderPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
        }

        public static string GetFolderPath(ConnectionInfoModel model)
        {
            return Path.Combine(GetSaveFolderPath(), ConfigurationManager.AppSettings["FolderPrefix"] + "-" + model.NameServer.ToLower());
        }

        /// <summary>
        /// Its first line is the installed version.
        /// </summary>
        public static string GetVersionFilePath(ConnectionInfoModel model)
        {
            return Path.Combine(GetFolderPath(model), "version.txt");
        }

        public static string GetExeFilePath(ConnectionInfoModel model)
        {
            return Path.Combine(GetFolderPath(model), ConfigurationManager.AppSettings["FolderPrefix"] + ".exe");
        }

        /// <summary>
        /// The zip lies beside the install folder, never inside it, because the folder is listed
        /// and cleaned while the zip exists.
        /// </summary>
        public static string GetZipFilePath(ConnectionInfoModel model)
        {
            return GetFolderPath(model) + ".zip";
        }
    }
}
