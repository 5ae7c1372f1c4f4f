/*
 * Starts the stand-in update server on one folder until the process is stopped:
 * dotnet run --project stubs/UpdateServer -- <folder> [address] [--legacy]
 */
using System;
using System.Linq;
using System.Threading;

namespace Launcher.Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var legacy = args.Contains("--legacy");
            var rest = args.Where(a => a != "--legacy").ToArray();
            if (rest.Length < 1)
            {
                Console.Error.WriteLine("Usage: UpdateServer <folder> [address] [--legacy]");
                return 1;
            }

            var address = rest.Length > 1 ? rest[1] : "http://127.0.0.1:5000/";
            new UpdateServer(rest[0], address, legacy).Start();
            Console.WriteLine($"Serving {rest[0]} at {address}{(legacy ? " on the older routes" : "")}. Ctrl+C stops it.");

            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
