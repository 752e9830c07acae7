/*
 * Brings an install folder into line with the release manifests named in the updater info, then
 * records the result and can start the configured program. Run fetches every manifest, collects
 * files matching the cleanup patterns, and checks each listed file by size or SHA-1 before
 * downloading it. A failed file goes back on the queue, up to three tries. Events report the file
 * count, each file with the number still queued, and the current download's percentage. Run sets
 * the launch target that Launch needs and writes the cache that IsFirstInstall and ReadInfoCache
 * read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Plutonium.Updater.Core.Models;

namespace Plutonium.Updater.Core
{
    public class Updater
    {
        private readonly UpdaterInfo _updaterInfo;
        private readonly string _installPath;
        private readonly string _infoCacheFileName;
        /// <summary>
        /// Set by Run from the updater info or by SetLaunchTarget; Launch resolves it under the
        /// install path.
        /// </summary>
        private string _launchTarget;
        /// <summary>
        /// When true, an existing file whose length equals the manifest size is accepted without
        /// hashing.
        /// </summary>
        private bool _fastVerify;

        /// <summary>
        /// The same options write and read the info cache, so its keys stay camel case both ways.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            IgnoreNullValues = true
        };

        public Updater(UpdaterInfo info, string installPath, string infoCacheFileName, bool fastVerify = false)
        {
            _updaterInfo = info;
            // Stored as a full path so the prefix test in IsInsideInstallPath and the paths from
            // Directory.GetFiles compare like with like.
            _installPath = Path.GetFullPath(installPath);
            _infoCacheFileName = infoCacheFileName;
            _fastVerify = fastVerify;
        }

        public event EventHandler<int> DownloadStarting;

        /// <summary>
        /// Carries the file about to be processed and how many remain queued after it, retries
        /// included.
        /// </summary>
        public event EventHandler<Tuple<UpdateFile, int>> DownloadingFile;

        public event EventHandler<int> DownloadProgress;

        protected virtual void OnDownloadStarting(int fileCount)
        {
            DownloadStarting?.Invoke(this, fileCount);
        }

        protected virtual void OnDownloadingFile(UpdateFile file, int filesLeft)
        {
            DownloadingFile?.Invoke(this, Tuple.Create(file, filesLeft));
        }

        protected virtual void OnDownloadProgress(int progress)
        {
            DownloadProgress?.Invoke(this, progress);
        }

        public string GetInstallPath()
        {
            return _installPath;
        }

        public void SetLaunchTarget(string target)
        {
            _launchTarget = target;
        }

        public bool CanLaunch()
        {
            return !string.IsNullOrEmpty(_launchTarget);
        }

        /// <summary>
        /// True only when a cache file name is configured and that file is missing, so with no name
        /// configured it never reports a first install.
        /// </summary>
        public bool IsFirstInstall()
        {
            return !string.IsNullOrEmpty(_infoCacheFileName) && !File.Exists(Path.Combine(_installPath, _infoCacheFileName));
        }

        /// <summary>
        /// Returns null when no cache name is set or the file is absent.
        /// </summary>
        public InfoCache ReadInfoCache()
        {
            if (!string.IsNullOrEmpty(_infoCacheFileName))
            {
                string filePath = Path.Combine(_installPath, _infoCacheFileName);
                if (File.Exists(filePath))
                {
                    return JsonSerializer.Deserialize<InfoCache>(File.ReadAllText(filePath), _jsonOptions);
                }
            }
            return null;
        }

        public async Task Run()
        {
            List<UpdateFile> files = new List<UpdateFile>();
            // The recorded revision is the sum over all manifests, e.g. revisions 12 and 3 give
            // 15.
            var revision = 0;
           
            foreach (var manifestUrl in _updaterInfo.Manifests)
            {
                var manifest = await HTTP.GetJsonAsync<UpdateManifest>(manifestUrl)
                    ?? throw new InvalidDataException("Manifest " + manifestUrl + " is not JSON");
                foreach (var file in manifest.Files)
                {
                    // Files are addressed by content: the download URL is the manifest's base URL
                    // with the hex hash appended.
                    file.Url = manifest.BaseUrl + file.Hash;
                    files.Add(file);
                }

                revision += manifest.Revision;
            }

            // Every file under the install folder matching a cleanup pattern, searched
            // recursively; a pattern whose directory doesn't exist is skipped. Files the manifests
            // still list are taken out of this list below.
            List<string> filesToDelete = new List<string>(from pattern in _updaterInfo.Yeet
                                                           where Directory.Exists(Path.GetDirectoryName(Path.Combine(_installPath, pattern)))
                                                           from file in Directory.GetFiles(_installPath, pattern, SearchOption.AllDirectories)
                                                           select file);

            OnDownloadStarting(files.Count);

            Queue<UpdateFile> queue = new Queue<UpdateFile>(files);
            while (queue.Count > 0)
            {
                var file = queue.Dequeue();
                OnDownloadingFile(file, queue.Count);
                try
                {
                    // GetFullPath collapses ".." segments before the containment check, so a name
                    // like "../x" resolves outside and is rejected.
                    var filePath = Path.GetFullPath(Path.Combine(_installPath, file.Name));
                    if (!IsInsideInstallPath(filePath))
                    {
                        throw new Exception("File path is outside the install directory");
                    }
                    // Removed before verification, so a listed file is never deleted even when it
                    // is already current and skipped.
                    filesToDelete.Remove(filePath);

                    var fileHash = Utils.ParseHexString(file.Hash);
                    FileInfo fileInfo = new FileInfo(filePath);
                    if (fileInfo.Exists)
                    {
                        if (_fastVerify && fileInfo.Length == file.Size)
                        {
                            continue;
                        }
                        using (SHA1 sha1 = SHA1.Create())
                        {
                            using (FileStream fileStream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                            {
                                // Hashing runs on the thread pool so a large file doesn't block
                                // the caller's thread.
                                var hash = await Task.Run(() => sha1.ComputeHash(fileStream));
                                if (fileHash.SequenceEqual(hash))
                                {
                                    continue;
                                }
                            }
                        }
                    }
                    using WebClient webClient = new WebClient();
                    webClient.DownloadProgressChanged += delegate (object sender, DownloadProgressChangedEventArgs e)
                    {
                        OnDownloadProgress(e.ProgressPercentage);
                    };
                    // The whole file is held in memory and its hash checked before anything is
                    // written, so a bad download never replaces the local file.
                    var fileBytes = await webClient.DownloadDataTaskAsync(new Uri(file.Url));
                    using (SHA1 algorithm = SHA1.Create())
                    {
                        if (!fileHash.SequenceEqual(algorithm.ComputeHash(fileBytes)))
                        {
                            throw new Exception("Hash mismatch");
                        }
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                    File.WriteAllBytes(filePath, fileBytes);
                }
                catch (Exception exc)
                {
                    // Any failure, including a path rejection or hash mismatch, requeues the file
                    // at the back; its third failure ends Run with UpdateException before
                    // deletions and the cache write.
                    file.DownloadAttempts++;
                    if (file.DownloadAttempts >= 3)
                    {
                        throw new UpdateException(file, exc);
                    }
                    queue.Enqueue(file);
                }
            }

            foreach (var file in filesToDelete)
            {
                if (IsInsideInstallPath(Path.GetFullPath(file)))
                {
                    File.Delete(file);
                }
            }

            // Reached only when every file succeeded, so the cache is written only after a
            // complete run.
            SetLaunchTarget(_updaterInfo.LaunchTarget);
            if (!string.IsNullOrEmpty(_infoCacheFileName))
            {
                File.WriteAllText(Path.Combine(_installPath, _infoCacheFileName), JsonSerializer.Serialize(new InfoCache
                {
                    Revision = revision,
                    LaunchTarget = _launchTarget
                }, _jsonOptions));
            }
        }

        private bool IsInsideInstallPath(string fullPath)
        {
            // The trailing separator stops a sibling such as C:\Game2 from passing as inside
            // C:\Game; the comparison also ignores case.
            string basePath = _installPath.EndsWith(Path.DirectorySeparatorChar.ToString())
                ? _installPath
                : _installPath + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        public void Launch(string args = "")
        {
            string fullPath = Path.GetFullPath(Path.Combine(_installPath, _launchTarget ?? ""));
            if (!CanLaunch() || !File.Exists(fullPath))
            {
                throw new Exception("Launch prerequisites not met");
            }
            // The program starts with the install folder as its working directory.
            Process.Start(new ProcessStartInfo
            {
                FileName = fullPath,
                WorkingDirectory = _installPath,
                Arguments = args
            });
        }
    }
}
