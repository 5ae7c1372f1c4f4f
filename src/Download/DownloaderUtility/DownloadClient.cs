/*
 * Brings the local install folder in line with the server. It lists the local files and fetches
 * the server's checksum list, then deletes local files the server does not list. Each listed file
 * is then compared by MD5 to build a download list. Missing or changed files are fetched as one
 * zip through HttpClientDownloadWithProgress, extracted into the folder, and the zip is deleted.
 * Progress goes out through ProgressChanged as a single 0–100 value, split 30/30/40 across
 * checking, downloading and extracting, with CurrentState choosing which counters feed it.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Ionic.Zip;
using Launcher.Core.Download.ServerAPIMediator;
using Launcher.Core.Helpers;
using Launcher.Models;

namespace Launcher.Core.Download.DownloaderUtility
{
    /// <summary>
    /// The order of the phases matches the order of the percentage bands that Percentage assigns to
    /// them.
    /// </summary>
    public enum DownloadState
    {
        Checking,
        Downloading,
        Extracting
    }

    public class DownloadClient
    {
        public event EventHandler<double> ProgressChanged;

        private int _totalFilesToCheck;
        private int _filesChecked;

        /// <summary>
        /// This stays null while the server has sent no Content-Length, and Percentage then falls
        /// back to _totalDownloadedBackup.
        /// </summary>
        private long? _totalToDownload;
        private long _downloaded;
        private readonly HttpClientDownloadWithProgress _httpClientDownload = new HttpClientDownloadWithProgress();
        //A backup that will represent download, in case the total download size is missing...
        private double _totalDownloadedBackup = 1;

        private int _totalFilesToExtract;
        private int _filesExtracted;

        /// <summary>
        /// Maps the current phase's counters into its band. Checking 15 of 60 files gives 15/60*30
        /// = 7.5. Downloading 5 of 10 MB gives 30+15 = 45. Extracting 20 of 40 entries gives 60+20
        /// = 80. Before the first item of a phase, 0.01 is added to the band's base so the value is
        /// never exactly at the previous boundary.
        /// </summary>
        private double Percentage
        {
            get
            {
                switch (CurrentState)
                {
                    default:
                        return 0;
                    case DownloadState.Checking:
                        {
                            return _filesChecked == 0 || _totalFilesToCheck == 0 ? 0.01 : (double) _filesChecked / _totalFilesToCheck * 30;
                        }
                    case DownloadState.Downloading:
                        double dFormula;

                        if (_totalToDownload != null)
                        {
                            dFormula = (double) _downloaded / _totalToDownload.Value * 30;
                        }
                        else
                        {
                            // Without a total, each progress report adds 0.5 to the backup value,
                            // which is capped at 30. After 10 reports it is 6, giving 36 overall.
                            dFormula = _totalDownloadedBackup > 30 ? 30 : _totalDownloadedBackup;
                        }

                        return 30 + dFormula;
                    case DownloadState.Extracting:
                        {
                            var extractedFormula = _filesExtracted == 0 || _totalFilesToExtract == 0 ? 0.01 : (double) _filesExtracted / _totalFilesToExtract * 40;
                            return 60 + extractedFormula;
                        }
                }
            }
        }

        public DownloadState CurrentState { get; set; }

        public async Task DownloadApplicationAsync(ConnectionInfoModel model)
        {
            CurrentState = DownloadState.Checking;
            // A client kept for repeated updates starts each one with fresh counters.
            _filesChecked = _filesExtracted = 0;
            _downloaded = 0;
            _totalToDownload = null;
            _totalDownloadedBackup = 1;
            // Sends 0.01 immediately so that listeners see the checking phase start.
            OnProgressChanged();

            var pathToSave = PathHelper.GetSaveFolderPath();
            // The folder name is the FolderPrefix app setting, a dash and the lowercased server
            // name, for example "Launcher-main" for prefix "Launcher" and server "Main".
            var folder = ConfigurationManager.AppSettings["FolderPrefix"] + "-" + model.NameServer.ToLower();

            var targetPath = Path.Combine(pathToSave, folder);

            if (!Directory.Exists(targetPath))
            {
                Directory.CreateDirectory(targetPath);
            }

            var apiPath = ServerStringConfigurator.ConfigureString(model.ConnectionStringUpdateServer);
            apiPath = apiPath.TrimEnd('/', '\\');

            // Each full path is split at the folder path plus a separator, and the second part is
            // kept as a relative path. For example, "<save>/Launcher-main/bin/a.dll" becomes
            // "bin/a.dll". Alternate separators are normalised so these paths match the server
            // names, which are normalised the same way below.
            var localFiles = Directory.GetFiles($"{pathToSave}{Path.DirectorySeparatorChar}{folder}", "*.*", SearchOption.AllDirectories).Select(s => s.Split($"{pathToSave}{Path.DirectorySeparatorChar}{folder}{Path.DirectorySeparatorChar}")[1]).Select(s => s.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar));

            var serverFileChecksum = (await ApiMediator.GetServerFileChecksum(apiPath)).ToList();

            // Without this guard, an empty list would make the deletion step below remove every
            // local file.
            if (serverFileChecksum.Count <= 0)
            {
                throw new Exception("GetServerFileChecksum returned empty list!");
            }

            // A local file is kept from deletion when its relative path is contained in one of
            // these names, so applicationSettings.json at the folder root survives cleanup.
            var ignoredFiles = new List<string> {"applicationSettings.json"};

            //Remove all files in the launcher folder, that are not on server
            localFiles
                .Except(serverFileChecksum.Select(s => s.FileName.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)))
                .Where(w => !ignoredFiles.Any(a => a.Contains(w))).ToList()
                .ForEach(e => File.Delete($"{pathToSave}{Path.DirectorySeparatorChar}{folder}{Path.DirectorySeparatorChar}{e}"));
            
            var filesToDownload = new List<string>();

            // This sets the denominator for the checking phase of Percentage.
            _totalFilesToCheck = serverFileChecksum.Count;

            //Find all files that were modified from their remote version (also check if files exist)
            foreach (var file in serverFileChecksum)
            {
                //Combine path of target folder with launcher folder
                var pathToFileAtLocalDisk = $"{pathToSave}{Path.DirectorySeparatorChar}{folder}{Path.DirectorySeparatorChar}{file.FileName}";

                // Names come from the server. Resolving them and requiring them to stay under the
                // target folder keeps a name containing ".." or a rooted path from being checked,
                // deleted or downloaded elsewhere. One bad name aborts the whole update.
                if (!IsWithinFolder(targetPath, pathToFileAtLocalDisk))
                {
                    throw new IOException($"File {file.FileName} is outside of the launcher folder.");
                }

                //If local target file does not exist, then pass it to our downloading method (zip file)
                if (!File.Exists(pathToFileAtLocalDisk))
                {
                    filesToDownload.Add(file.FileName);
                }
                else
                {
                    //Get checksum from local file and see if it's different, if yes add that file to the download list
                    var localChecksum = FileHelper.GetChecksumMd5(pathToFileAtLocalDisk);

                    //If remote file checksums is empty then remove the actual local file
                    if (string.IsNullOrEmpty(file.FileChecksum))
                    {
                        // An existing file with an empty server checksum is deleted and not queued
                        // for download.
                        File.Delete(pathToFileAtLocalDisk);
                    }
                    else if (localChecksum != file.FileChecksum)
                    {
                        // This is an exact string comparison, so FileHelper and the server must
                        // format checksums the same way, including letter case.
                        filesToDownload.Add(file.FileName);
                    }
                }

                _filesChecked++;
                OnProgressChanged();
            }

            //Check if any files need to be downloaded or updated. If none then don't do anything...
            if (filesToDownload.Count > 0)
            {
                // The entries extract over the installation in targetPath.
                await DownloadZipFile(apiPath, targetPath, model, filesToDownload);
            }

            var versionPath = PathHelper.GetVersionFilePath(model);
            // The version is read after extraction because the zip may have replaced the version
            // file. This throws if the file still does not exist.
            model.Version = File.ReadLines(versionPath).First();
        }

        private async Task DownloadZipFile(string apiLink, string extractionPath, ConnectionInfoModel model, IEnumerable<string> requiredFiles)
        {
            var zipFilePath = PathHelper.GetZipFilePath(model);

            //Configure HttpClientDownloadWithProgress and report progress if someone subscribes
            try
            {
                _httpClientDownload.DestinationFilePath = zipFilePath;
                CurrentState = DownloadState.Downloading;

                // The handler is attached only for this download and removed afterwards, or in the
                // catch below when it fails, so repeated updates on the shared downloader do not
                // stack handlers.
                _httpClientDownload.ProgressChanged += ClientDownloadChanged;

                await _httpClientDownload.StartDownloadPost(apiLink, requiredFiles);

                _httpClientDownload.ProgressChanged -= ClientDownloadChanged;

                CurrentState = DownloadState.Extracting;

                //Use ZipFile from DotNetZip to extract all downloaded files
                using (var zip = Ionic.Zip.ZipFile.Read(zipFilePath))
                {
                    // The count includes directory entries, and each entry also advances the
                    // extraction progress.
                    _totalFilesToExtract = zip.Count;

                    foreach (var e in zip)
                    {
                        var extractedFilePath = Path.Combine(extractionPath, e.FileName);

                        // Entry names come from the archive. Resolving them and requiring them to
                        // stay under extractionPath keeps a name with ".." from writing outside
                        // the install folder.
                        if (!IsWithinFolder(extractionPath, extractedFilePath))
                        {
                            throw new IOException($"Archive entry {e.FileName} is outside of the extraction folder.");
                        }

                        e.ExtractExistingFile = ExtractExistingFileAction.OverwriteSilently;

                        // Names ending in a separator are directory entries, so only the folder is
                        // created.
                        if (Path.EndsInDirectorySeparator(e.FileName))
                        {
                            if (!Directory.Exists(extractedFilePath))
                            {
                                Directory.CreateDirectory(extractedFilePath);
                            }
                        }
                        else
                        {
                            if (!Directory.Exists(Path.GetDirectoryName(extractedFilePath)))
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(extractedFilePath));
                            }

                            // FileMode.Create replaces any existing file, and FileShare.None makes
                            // this fail if the file is open elsewhere. That failure lands in the
                            // catch below.
                            await using var fs = new FileStream(extractedFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                            e.Extract(fs);
                        }

                        _filesExtracted++;
                        OnProgressChanged();
                    }
                }

                //Remove the downloaded zip file
                CleanUp(zipFilePath);
            }
            catch
            {
                // On any failure the zip is removed and the exception rethrown. Files already
                // extracted stay in place.
                _httpClientDownload.ProgressChanged -= ClientDownloadChanged;
                CleanUp(zipFilePath);
                throw;
            }
        }

        /// <summary>
        /// Both paths are made absolute, and the folder gets a trailing separator so that
        /// "C:\App2\x" does not count as inside "C:\App". The comparison is ordinal, so it is
        /// case-sensitive.
        /// </summary>
        private static bool IsWithinFolder(string folderPath, string filePath)
        {
            var fullFolder = Path.GetFullPath(folderPath);
            if (!Path.EndsInDirectorySeparator(fullFolder))
            {
                fullFolder += Path.DirectorySeparatorChar;
            }

            return Path.GetFullPath(filePath).StartsWith(fullFolder, StringComparison.Ordinal);
        }

        /// <summary>
        /// Deletion errors are swallowed so that cleanup never replaces the exception that
        /// triggered it.
        /// </summary>
        private static void CleanUp(string zipFilePath)
        {
            try
            {
                if (File.Exists(zipFilePath))
                {
                    File.Delete(zipFilePath);
                }
            }
            catch
            {
                //ignored
            }
        }

        //Event that will trigger when downloader client changes in progress
        private void ClientDownloadChanged(object sender, (long? totalToDownload, long totalDownloaded, double? percentage) t)
        {
            // The downloader's own percentage is ignored, because Percentage rescales bytes into
            // the 30–60 band.
            var (totalToDownload, totalDownloaded, _) = t;

            _totalToDownload = totalToDownload;
            if (totalToDownload == null)
            {
                _totalDownloadedBackup += 0.5;
            }

            _downloaded = totalDownloaded;

            OnProgressChanged();
        }

        //Method that trigger progressChange only if there's any subscribers...
        private void OnProgressChanged()
        {
            // The sender is always null, and the value is read from Percentage for whatever phase
            // is current.
            ProgressChanged?.Invoke(null, Percentage);
        }
    }
}
