/*
 * What the tests share: a fresh save folder for the whole run, the stand-in update server started
 * in-process on a free loopback port over a temporary folder, and installs under a server name of
 * their own, so that tests running side by side never meet.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Launcher.Core.Helpers;
using Launcher.Models;
using Launcher.Stubs;

namespace Launcher.Core.Tests
{
    public sealed class ServedFolder : IDisposable
    {
        private readonly UpdateServer _server;

        public string Folder { get; } = Directory.CreateTempSubdirectory().FullName;

        /// <summary>
        /// Without a scheme, as a launcher's settings may hold it; ServerStringConfigurator adds it.
        /// </summary>
        public string Address { get; }

        public ServedFolder(bool legacy, params (string Name, string Text)[] files)
        {
            foreach (var (name, text) in files)
            {
                Write(Folder, name, text);
            }

            Address = "127.0.0.1:" + FreePort();
            _server = new UpdateServer(Folder, "http://" + Address, legacy);
            _server.Start();
        }

        /// <summary>
        /// On Linux the application data folder follows XDG_CONFIG_HOME.
        /// </summary>
        [ModuleInitializer]
        internal static void UseFreshSaveFolder()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static ConnectionInfoModel NewModel(string address)
        {
            return new ConnectionInfoModel { NameServer = "Server-" + Guid.NewGuid().ToString("N"), ConnectionStringUpdateServer = address };
        }

        /// <summary>
        /// Writes into a model's install folder, as an earlier install would have.
        /// </summary>
        public static void Install(ConnectionInfoModel model, params (string Name, string Text)[] files)
        {
            foreach (var (name, text) in files)
            {
                Write(PathHelper.GetFolderPath(model), name, text);
            }
        }

        public static void Write(string folder, string name, string text)
        {
            var path = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        public void Dispose()
        {
            _server.Stop();
            Directory.Delete(Folder, true);
        }
    }
}
