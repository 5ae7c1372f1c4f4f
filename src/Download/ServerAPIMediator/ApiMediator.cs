/*
 * Asks the update server's REST API for the current version and for the per-file checksum list.
 * Each request first goes to an endpoint that ends with whether the OS is 64-bit. On a 404 it is
 * sent again to the older endpoint without that part. CheckServerForUpdateAsync decides whether an
 * update is needed by comparing the server's version with the first line of the local version
 * file. GetServerFileChecksum returns the server's file list, or an empty sequence when the
 * request fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Launcher.Core.Helpers;
using Launcher.Models;
using RestSharp;

namespace Launcher.Core.Download.ServerAPIMediator
{
    public static class ApiMediator
    {
        /// <summary>
        /// RestSharp timeouts in milliseconds: five seconds for the version request and twenty for
        /// the checksum list.
        /// </summary>
        private const int SimpleRequestTimeout = 5000;
        private const int ComplexRequestTimeout = 20000;

        public static async Task<bool> CheckServerForUpdateAsync(ConnectionInfoModel model)
        {
            var pathToSave = PathHelper.GetFolderPath(model);
            var versionFilePath = PathHelper.GetVersionFilePath(model);
            var exeFilePath = PathHelper.GetExeFilePath(model);

            // If any part of the local installation is missing, an update is needed, and the
            // server is never contacted.
            if (!Directory.Exists(pathToSave) || !File.Exists(versionFilePath) || !File.Exists(exeFilePath))
            {
                return true;
            }

            var apiPath = ServerStringConfigurator.ConfigureString(model.ConnectionStringUpdateServer);
            // Trailing separators are removed so that appending "/api/..." never produces a
            // doubled slash.
            apiPath = apiPath.TrimEnd('/', '\\');

            var client = new RestClient { Timeout = SimpleRequestTimeout };
            // The boolean formats as "True" or "False", so a 64-bit machine asks
            // ".../api/main/version/True".
            var request = new RestRequest($"{apiPath}/api/main/version/{Environment.Is64BitOperatingSystem}");
            var response = await client.ExecuteAsync<string>(request);

            //If response url is not working then try a fallback method to old api url
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                //Set new resource of request to old REST api endpoint
                request.Resource = apiPath + "/api/main/version/";

                //Resend the request to new endpoint
                response = await client.ExecuteAsync<string>(request);
            }

            // This path throws instead of returning false, so an unreachable server is never taken
            // to mean "up to date".
            if (string.IsNullOrEmpty(response.Content) || response.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception("Unable to get update information!");
            }

            // The server sends the version as a JSON string, so the quotes are stripped before
            // comparing; "\"1.2\"" becomes 1.2.
            var content = response.Content.Replace("\"", string.Empty);

            // Only the first line of the version file counts, and an empty file makes First throw.
            var savedVersionVal = File.ReadLines(versionFilePath).First();

            // Any difference triggers an update, not just a newer version, because this is an
            // exact string comparison.
            return savedVersionVal != content;
        }

        public static async Task<IEnumerable<FileModel>> GetServerFileChecksum(string apiLink)
        {
            apiLink = apiLink.TrimEnd('/', '\\');

            var client = new RestClient { Timeout = ComplexRequestTimeout };

            //Standard REST api endpoint
            var request = new RestRequest($"{apiLink}/api/file/checksum/{Environment.Is64BitOperatingSystem}");

            //Execute the request and grab the response
            var response = await client.ExecuteAsync<IEnumerable<FileModel>>(request);

            //If response url is not working then try a fallback method to old api url
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                //Set new resource of request to old REST api endpoint
                request.Resource = apiLink + "/api/file/checksum";

                //Resend the request to new endpoint
                response = await client.ExecuteAsync<IEnumerable<FileModel>>(request);
            }

            // A non-OK or undeserialisable response yields an empty sequence; DownloadClient
            // treats that as an error rather than as "no files".
            return response.Data != null && response.StatusCode == HttpStatusCode.OK ? response.Data : Enumerable.Empty<FileModel>();
        }
    }
}
