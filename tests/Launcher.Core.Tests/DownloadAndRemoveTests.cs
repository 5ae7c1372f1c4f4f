/*
 * The zip download on its own, against an older server, and the removal of an install.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Launcher.Core.Download.DownloaderUtility;
using Launcher.Core.Download.RemoveUtility;
using Launcher.Core.Helpers;
using Xunit;

namespace Launcher.Core.Tests
{
    public class DownloadAndRemoveTests
    {
        [Fact]
        public async Task StartDownloadPost_FallsBackToOlderRouteOnLegacyServer()
        {
            using var served = new ServedFolder(true, ("bin/a.txt", "a"));
            // The "out" folder does not exist beforehand, so the test passes only if the download
            // creates it.
            using var download = new HttpClientDownloadWithProgress { DestinationFilePath = Path.Combine(served.Folder, "out", "files.zip") };
            var percentages = new List<double?>();
            download.ProgressChanged += (_, t) => percentages.Add(t.percentage);

            // The legacy server answers 404 on the newer route, so the file arrives only through
            // the fallback.
            await download.StartDownloadPost("http://" + served.Address + "/", new[] { "bin/a.txt" });

            using var zip = ZipFile.OpenRead(download.DestinationFilePath);
            using var reader = new StreamReader(zip.GetEntry("bin/a.txt").Open());
            Assert.Equal("a", reader.ReadToEnd());
            // The last report must be exactly 100.
            Assert.Equal(100, percentages.Last());
        }

        [Fact]
        public void Remove_DeletesInstallFolderAndIgnoresMissingOne()
        {
            // The address is never contacted, since removal makes no server call here.
            var model = ServedFolder.NewModel("127.0.0.1");
            ServedFolder.Install(model, ("data/readme.txt", "readme"));

            Remover.Remove(model);
            Assert.False(Directory.Exists(PathHelper.GetFolderPath(model)));

            // A second removal, with the folder already gone, must not throw.
            Remover.Remove(model);
        }
    }
}
