/*
 * A stand-in for the real update server, which can't be had here. It serves one folder over
 * HttpListener on the routes the library calls, answering from the folder's files: the first line
 * of version.txt, the MD5 of every file, and a zip of the files a client asks for. The newer
 * routes end with the client's 64-bit flag; in legacy mode only the older routes without it
 * answer, as on an older server, so that the clients' fallback on 404 is taken.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace Launcher.Stubs
{
    public class UpdateServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _folder;
        private readonly bool _legacy;

        /// <summary>
        /// The address is an HttpListener prefix such as "http://127.0.0.1:5000/".
        /// </summary>
        public UpdateServer(string folder, string address, bool legacy)
        {
            _folder = Path.GetFullPath(folder);
            _legacy = legacy;
            _listener.Prefixes.Add(address.TrimEnd('/') + "/");
        }

        public void Start()
        {
            _listener.Start();
            _ = ServeAsync();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // Stop closes the listener, which ends the pending wait with an exception.
                    return;
                }

                _ = Task.Run(() => AnswerAsync(context));
            }
        }

        private async Task AnswerAsync(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var route = context.Request.Url.AbsolutePath.TrimEnd('/');
                var flag = route.Substring(route.LastIndexOf('/') + 1);
                var isNewRoute = flag.Equals("True", StringComparison.OrdinalIgnoreCase) || flag.Equals("False", StringComparison.OrdinalIgnoreCase);
                if (isNewRoute)
                {
                    route = route.Substring(0, route.LastIndexOf('/'));
                }

                byte[] body = null;
                if (isNewRoute != _legacy)
                {
                    body = route switch
                    {
                        "/api/main/version" => JsonSerializer.SerializeToUtf8Bytes(File.ReadLines(Path.Combine(_folder, "version.txt")).First()),
                        "/api/file/checksum" => JsonSerializer.SerializeToUtf8Bytes(Directory.GetFiles(_folder, "*", SearchOption.AllDirectories).Select(f => new
                        {
                            FileName = Path.GetRelativePath(_folder, f).Replace('\\', '/'),
                            FileChecksum = Convert.ToHexStringLower(MD5.HashData(File.ReadAllBytes(f)))
                        })),
                        "/api/file/download" => Zip(await JsonSerializer.DeserializeAsync<string[]>(context.Request.InputStream)),
                        _ => null
                    };
                }

                if (body == null)
                {
                    response.StatusCode = 404;
                    return;
                }

                response.ContentType = route == "/api/file/download" ? "application/zip" : "application/json";
                response.ContentLength64 = body.Length;
                await response.OutputStream.WriteAsync(body);
            }
            catch (Exception e)
            {
                response.StatusCode = 500;
                Console.Error.WriteLine(e.Message);
            }
            finally
            {
                response.Close();
            }
        }

        /// <summary>
        /// Each entry is stored under the name the client asked for. Null, and so a 404, when a
        /// name is not a file under the served folder.
        /// </summary>
        private byte[] Zip(string[] names)
        {
            using var memory = new MemoryStream();
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
            {
                foreach (var name in names)
                {
                    var path = Path.GetFullPath(Path.Combine(_folder, name));
                    if (!path.StartsWith(_folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(path))
                    {
                        return null;
                    }

                    zip.CreateEntryFromFile(path, name);
                }
            }

            return memory.ToArray();
        }
    }
}
