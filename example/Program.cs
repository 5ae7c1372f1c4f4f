/*
 * A short launcher that uses Launcher.Core: it checks the update server, installs or updates when
 * needed with its progress printed, or removes the install.
 * dotnet run --project example -- <server address> <server name> [remove]
 */
using System;
using System.Threading.Tasks;
using Launcher.Core.Download.DownloaderUtility;
using Launcher.Core.Download.RemoveUtility;
using Launcher.Core.Download.ServerAPIMediator;
using Launcher.Core.Helpers;
using Launcher.Models;

namespace Launcher.Example
{
    public static class Program
    {
        /// <summary>
        /// Returns 0 after a removal, an install or an up-to-date check, and 1 on a usage error or
        /// on any exception from those steps, whose message alone goes to standard error.
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            // Both the address and the server name are required, and any arguments after the third
            // are ignored.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: Example <server address> <server name> [remove]");
                return 1;
            }

            var model = new ConnectionInfoModel { ConnectionStringUpdateServer = args[0], NameServer = args[1] };
            try
            {
                // The match is exact and case-sensitive, and removing skips the update check.
                if (args.Length > 2 && args[2] == "remove")
                {
                    Remover.Remove(model);
                    Console.WriteLine($"Removed {PathHelper.GetFolderPath(model)}");
                }
                else if (await ApiMediator.CheckServerForUpdateAsync(model))
                {
                    var client = new DownloadClient();
                    // CurrentState is read each time the event fires, and the format keeps at most
                    // two decimals, so 0.01 prints as "0.01" and 60 as "60".
                    client.ProgressChanged += (_, percentage) => Console.WriteLine($"{client.CurrentState} {percentage:0.##}%");
                    await client.DownloadApplicationAsync(model);
                    Console.WriteLine($"Installed version {model.Version} in {PathHelper.GetFolderPath(model)}");
                }
                else
                {
                    Console.WriteLine($"{PathHelper.GetFolderPath(model)} is up to date.");
                }

                return 0;
            }
            catch (Exception e)
            {
                // A server that does not answer throws from the update check, as the tests expect,
                // and ends here.
                Console.Error.WriteLine($"Error: {e.Message}");
                return 1;
            }
        }
    }
}
