/*
 * Removes an installation by deleting its whole folder and everything under it, if the folder
 * exists.
 */
using System.IO;
using Launcher.Core.Helpers;
using Launcher.Models;

namespace Launcher.Core.Download.RemoveUtility
{
    public static class Remover
    {
        public static void Remove(ConnectionInfoModel model)
        {
            var launcherPath = PathHelper.GetFolderPath(model);
            if (Directory.Exists(launcherPath))
            {
                Directory.Delete(launcherPath, true);
            }
        }
    }
}
