/*
 * ApiMediator against the stand-in server: when an update is needed, and the server's file list.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Launcher.Core.Download.ServerAPIMediator;
using Xunit;

namespace Launcher.Core.Tests
{
    public class ApiMediatorTests
    {
        /// <summary>
        /// A port that was free when probed and then released, so nothing listens on it and any
        /// request to this address fails.
        /// </summary>
        private static readonly string NoServer = "127.0.0.1:" + ServedFolder.FreePort();

        [Fact]
        public async Task CheckServerForUpdate_ComparesServerVersionWithVersionFile()
        {
            using var served = new ServedFolder(false, ("version.txt", "2.0\n"));
            var model = ServedFolder.NewModel(served.Address);
            // With both the version file and the program present the server is asked, and "1.0"
            // against the served "2.0" needs an update.
            ServedFolder.Install(model, ("version.txt", "1.0\n"), ("Launcher.exe", "exe"));

            Assert.True(await ApiMediator.CheckServerForUpdateAsync(model));

            // Only the first line of the version file counts: "2.0" with a trailing notes line
            // matches the served "2.0\n".
            ServedFolder.Install(model, ("version.txt", "2.0\nnotes"));
            Assert.False(await ApiMediator.CheckServerForUpdateAsync(model));
        }

        [Fact]
        public async Task CheckServerForUpdate_IsTrueWithoutAskingWhenInstallIsIncomplete()
        {
            // With no install folder the answer is true, although the check would throw if it
            // contacted NoServer.
            var model = ServedFolder.NewModel(NoServer);
            Assert.True(await ApiMediator.CheckServerForUpdateAsync(model));

            // A version file without the program is no install either.
            ServedFolder.Install(model, ("version.txt", "1.0"));
            Assert.True(await ApiMediator.CheckServerForUpdateAsync(model));
        }

        [Fact]
        public async Task CheckServerForUpdate_ThrowsWhenNoServerAnswers()
        {
            var model = ServedFolder.NewModel(NoServer);
            ServedFolder.Install(model, ("version.txt", "1.0"), ("Launcher.exe", "exe"));

            // ThrowsAsync demands exactly System.Exception, not a subclass.
            await Assert.ThrowsAsync<Exception>(() => ApiMediator.CheckServerForUpdateAsync(model));
        }

        [Fact]
        public async Task CheckServerForUpdate_FallsBackToOlderRouteOnLegacyServer()
        {
            using var served = new ServedFolder(true, ("version.txt", "1.0"));
            // The scheme and trailing slash must not spoil the route, and a false result needs the
            // fallback after the newer route's 404.
            var model = ServedFolder.NewModel("http://" + served.Address + "/");
            ServedFolder.Install(model, ("version.txt", "1.0"), ("Launcher.exe", "exe"));

            Assert.False(await ApiMediator.CheckServerForUpdateAsync(model));
        }

        [Fact]
        public async Task GetServerFileChecksum_ListsServedNamesAndChecksums()
        {
            using var served = new ServedFolder(false, ("a.txt", "a"), ("bin/b.txt", "b"));

            // The results are sorted because the server's file order is not fixed, and nested
            // names use forward slashes.
            var files = (await ApiMediator.GetServerFileChecksum("http://" + served.Address)).OrderBy(f => f.FileName).ToList();

            Assert.Equal(new[] { "a.txt", "bin/b.txt" }, files.Select(f => f.FileName));
            // md5sum's output for "a" and "b".
            Assert.Equal(new[] { "0cc175b9c0f1b6a831c399e269772661", "92eb5ffee6ae2fec3ad71c777531578f" }, files.Select(f => f.FileChecksum));
        }

        [Fact]
        public async Task GetServerFileChecksum_IsEmptyWhenRequestFails()
        {
            // Unlike the update check, a failed request here gives an empty list instead of
            // throwing.
            Assert.Empty(await ApiMediator.GetServerFileChecksum("http://" + NoServer));
        }
    }
}
