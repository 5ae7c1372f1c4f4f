/*
 * Turns the configured update-server string into the absolute base address that the callers put
 * "/api/..." after. A bare host such as "updates.example:5000" gets "http://" in front.
 */
using System;

namespace Launcher.Core.Helpers
{
    public static class ServerStringConfigurator
    {
        public static string ConfigureString(string connectionString)
        {
            if (connectionString.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || connectionString.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return connectionString;
            }

            return "http://" + connectionString;
        }
    }
}
