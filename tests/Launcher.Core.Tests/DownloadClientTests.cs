/*
 * DownloadClient against the stand-in server: a fresh install, an update on a kept client, a retry
 * after a failed download, and a server that lists nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Launcher.Core.Download.DownloaderUtility;
using Launcher.Core.Helpers;
using Xunit;

namespace Launcher.Core.Tests
{
    public class DownloadClientTests
    {
        /// <summary>
        /// Every value lies within 0 to 100, starts at 0.01 and never falls.
        /// </summary>
        private static void AssertProgress(List<double> progress)
        {
            Assert.Equal(0.01, progress.First());
            Assert.All(progress, p => Assert.InRange(p, 0, 100));
            // Comparing with a sorted copy checks that the values never fall, while equal
            // neighbours still pass.
            Assert.Equal(progress.OrderBy(p => p), progress);
        }

        [Fact]
        public async Task DownloadApplication_InstallsEveryServedFile()
        {
            using var served = new ServedFolder(false, ("version.txt", "1.0\n"), ("Launcher.exe", "exe"), ("data/readme.txt", "readme"));
            var model = ServedFolder.NewModel(served.Address);
            var client = new DownloadClient();
            var progress = new List<double>();
            client.ProgressChanged += (_, p) => progress.Add(p);

            await client.DownloadApplicationAsync(model);

            var folder = PathHelper.GetFolderPath(model);
            Assert.Equal("exe", File.ReadAllText(Path.Combine(folder, "Launcher.exe")));
            Assert.Equal("readme", File.ReadAllText(Path.Combine(folder, "data", "readme.txt")));
            Assert.Equal("1.0", model.Version);
            // After extraction the zip beside the install folder must be gone.
            Assert.False(File.Exists(PathHelper.GetZipFilePath(model)));
            AssertProgress(progress);
            Assert.Equal(100, progress.Last());
        }

        [Fact]
        public async Task DownloadApplication_UpdatesInstallOnKeptClient()
        {
            using var served = new ServedFolder(false, ("version.txt", "1.0"), ("Launcher.exe", "exe"));
            var model = ServedFolder.NewModel(served.Address);
            var client = new DownloadClient();
            // The first install on this client runs before any handler is attached, so only the
            // second run is recorded.
            await client.DownloadApplicationAsync(model);

            ServedFolder.Write(served.Folder, "version.txt", "2.0");
            ServedFolder.Install(model, ("stray.txt", "old"), ("applicationSettings.json", "{}"));
            var progress = new List<double>();
            client.ProgressChanged += (_, p) => progress.Add(p);

            await client.DownloadApplicationAsync(model);

            var folder = PathHelper.GetFolderPath(model);
            Assert.Equal("2.0", model.Version);
            Assert.False(File.Exists(Path.Combine(folder, "stray.txt")));
            // The settings file survives the update, although the server does not list it, while
            // the stray file is removed.
            Assert.True(File.Exists(Path.Combine(folder, "applicationSettings.json")));
            // The counters of the first update must not carry over into the second.
            AssertProgress(progress);
        }

        [Fact]
        public async Task DownloadApplication_ReportsDownloadOnceAfterFailedDownload()
        {
            using var served = new ServedFolder(false, ("version.txt", "1.0"));
            var model = ServedFolder.NewModel(served.Address);
            var client = new DownloadClient();
            // A folder where the zip belongs makes the download throw once the server answers.
            Directory.CreateDirectory(PathHelper.GetZipFilePath(model));
            // ThrowsAnyAsync accepts any subtype, since writing over a folder can fail with more
            // than one exception type.
            await Assert.ThrowsAnyAsync<Exception>(() => client.DownloadApplicationAsync(model));
            // Clearing the blocking folder lets the second run on the same client write its zip.
            Directory.Delete(PathHelper.GetZipFilePath(model));
            // Attached only after the failed run, so the list holds only the second run's reports.
            var progress = new List<double>();
            client.ProgressChanged += (_, p) => progress.Add(p);

            // With one served file the download stage reports 60 exactly once, as the assertion
            // below requires.
            await client.DownloadApplicationAsync(model);

            // The failed run's handler must not stay attached and report the download twice.
            Assert.Single(progress, 60.0);
        }

        [Fact]
        public async Task DownloadApplication_ThrowsBeforeDeletingWhenServerListsNothing()
        {
            // The server holds no files at all, not even version.txt.
            using var served = new ServedFolder(false);
            var model = ServedFolder.NewModel(served.Address);
            ServedFolder.Install(model, ("Launcher.exe", "exe"));

            await Assert.ThrowsAsync<Exception>(() => new DownloadClient().DownloadApplicationAsync(model));

            Assert.True(File.Exists(PathHelper.GetExeFilePath(model)));
        }
    }
}
