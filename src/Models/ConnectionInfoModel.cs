/*
 * Describes one update server the launcher installs from: its display name, which also names the
 * install folder, the address of its update API, and the version last installed from it.
 */
namespace Launcher.Models
{
    public class ConnectionInfoModel
    {
        public string NameServer { get; set; }

        public string ConnectionStringUpdateServer { get; set; }

        public string Version { get; set; }
    }
}
