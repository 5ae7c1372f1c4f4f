/*
 * Posts a JSON array of requested file names to the server's download endpoint and streams the
 * response body to DestinationFilePath in 8 KB chunks. While streaming it raises ProgressChanged
 * with the total size (null without Content-Length), the bytes read so far and a percentage. As
 * with the API calls, the endpoint flagged with the 64-bit result is tried first, then the older
 * endpoint on a 404. DestinationFilePath must be set before StartDownloadPost is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Launcher.Core.Download.DownloaderUtility
{
    public class HttpClientDownloadWithProgress : IDisposable
    {
        /// <summary>
        /// A new client is created on each StartDownloadPost, and Dispose releases the most recent
        /// one.
        /// </summary>
        private HttpClient _httpClient;

        public string DestinationFilePath { get; set; }

        public event EventHandler<(long? totalToDownload, long totalDownloaded, double? percentage)> ProgressChanged;

        /// <summary>
        /// Objects are serialised with System.Text.Json. DownloadClient passes strings, so the body
        /// looks like ["bin/a.dll","b.txt"].
        /// </summary>
        public async Task StartDownloadPost<T>(string from, IEnumerable<T> objects)
        {
            from = from.TrimEnd('/', '\\');

            var downloadUrl = $"{from}/api/file/download/{Environment.Is64BitOperatingSystem}";

            //Convert list of objects to serialize into bytes
            //Create a stream to hold serialized data
            string serializedData;
            await using (var stream = new MemoryStream())
            {
                //Execute a serialization to the stream
                await JsonSerializer.SerializeAsync(stream, objects);

                //Reset stream position
                stream.Position = 0;

                using (var reader = new StreamReader(stream))
                {
                    serializedData = await reader.ReadToEndAsync();
                }
            }

            //Convert serialized data to bytes
            var bytes = Encoding.UTF8.GetBytes(serializedData);

            var byteContent = new ByteArrayContent(bytes);
            byteContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            // ResponseHeadersRead lets SendAsync return as soon as the headers arrive, so the body
            // is streamed to disk below instead of being buffered in memory.
            _httpClient = new HttpClient {Timeout = TimeSpan.FromMinutes(3)};

            var request = new HttpRequestMessage(HttpMethod.Post, downloadUrl) {Content = byteContent};
            var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                // Disposing the unread 404 releases its connection before the fallback is sent.
                response.Dispose();
                downloadUrl = from + "/api/file/download";

                request = new HttpRequestMessage(HttpMethod.Post, downloadUrl) {Content = byteContent};
                response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            }

            // A 404 from the fallback also reaches this call and fails there.
            await DownloadFileFromHttpResponseMessage(response);
        }

        private async Task DownloadFileFromHttpResponseMessage(HttpResponseMessage response)
        {
            // A non-success status throws HttpRequestException before any file is created.
            response.EnsureSuccessStatusCode();

            // This is null when the server sends no Content-Length, for example with a chunked
            // response.
            var totalDownloadSize = response.Content.Headers.ContentLength;

            await using var contentStream = await response.Content.ReadAsStreamAsync();

            long totalBytesRead = 0;
            long readCount = 0;
            var buffer = new byte[8192];
            var isMoreToRead = true;

            //Replace double slash to single...
            DestinationFilePath = DestinationFilePath.Replace("\\\\", "\\");

            //Create directory if it does not exist
            if (!Directory.Exists(Path.GetDirectoryName(DestinationFilePath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(DestinationFilePath));
            }

            // FileMode.Create truncates any zip left from an earlier run, and the final true
            // requests asynchronous I/O.
            await using var fileStream = new FileStream(DestinationFilePath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);

            do
            {
                // Each read gets its own one-minute token. A stall longer than a minute cancels
                // the download, while a long but steady download is not limited.
                using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(1));
                var bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, cts.Token);

                // A zero-byte read marks the end of the stream. A final report is sent so
                // listeners see the full total even when the read count is not a multiple of 100.
                if (bytesRead == 0)
                {
                    isMoreToRead = false;
                    TriggerProgressChanged(totalDownloadSize, totalBytesRead);
                    continue;
                }

                await fileStream.WriteAsync(buffer, 0, bytesRead);

                totalBytesRead += bytesRead;
                readCount += 1;

                // Progress is reported every 100 reads, which is at most once per 100 × 8192 =
                // 819,200 bytes, since a read can return fewer bytes than the buffer holds.
                if (readCount % 100 == 0)
                {
                    TriggerProgressChanged(totalDownloadSize, totalBytesRead);
                }
            } while (isMoreToRead);
        }

        private void TriggerProgressChanged(long? totalDownloadSize, long totalBytesRead)
        {
            if (ProgressChanged == null)
            {
                return;
            }

            double? progressPercentage = null;
            if (totalDownloadSize.HasValue)
            {
                // For example, 3,000,000 of 12,000,000 bytes gives 25, rounded to two decimals.
                progressPercentage = Math.Round((double) totalBytesRead / totalDownloadSize.Value * 100, 2);
            }

            ProgressChanged(null, (totalDownloadSize, totalBytesRead, progressPercentage));
        }

        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
