using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DalbeNia.Common.Enums;
using DalbeNia.Common.Models;
using Newtonsoft.Json;

namespace DalbeNia.Common.Services
{
    /// <summary>
    /// The app's files, addressed by <see cref="AppFolder"/> and a path relative to it, and the
    /// storage volume downloads are saved to.
    /// </summary>
    public static partial class FileManager
    {
        private static readonly object _lock = new object();
        private static string _appName = "App";
        private static FileManagerOptions _options;
        private static Dictionary<AppFolder, string> _roots;
        private static string _downloadsRoot;

        /// <summary>Whether the app's settings can be read yet; the storage callbacks read them.</summary>
        private static bool SettingsLoaded => _options?.SettingsLoadedSuccessfullyFn?.Invoke() ?? true;

        /// <summary>Whether a writable storage for downloads has been set up.</summary>
        public static bool CanSaveDownloads => _downloadsRoot != null;

        /// <summary>Sets the app's folders up and reports the storage volumes.</summary>
        public static Task Preinitialize(string appName, FileManagerOptions options)
        {
            return Task.Run(() =>
            {
                lock (_lock)
                {
                    _appName = appName;
                    _options = options;
                    _roots = null;
                    foreach (var root in Roots.Values) Directory.CreateDirectory(root);
                }
                UpdateStorageInfo();
            });
        }

        /// <summary>
        /// Chooses where downloads go: the user's storage path, else the given fallback, else the
        /// first volume (or its app folder) that can be written. Throws when none can.
        /// </summary>
        public static Task Initialize(StorageDeviceInfo storageDevice, string fallbackStoragePath, bool notifyUser = true)
        {
            return Task.Run(() =>
            {
                var devices = GetStorageDevices();
                var chosen = SettingsLoaded ? _options?.GetNextStoragePathFn?.Invoke() : null;
                var candidates = new[] { chosen, storageDevice?.Path, fallbackStoragePath, storageDevice?.FallbackPath }
                    .Concat(devices.SelectMany(d => new[] { d.Path, d.FallbackPath }))
                    .Where(p => !string.IsNullOrWhiteSpace(p) && p != "/").Distinct();
                var root = candidates.FirstOrDefault(IsWritable);
                _downloadsRoot = root;
                if (root == null) throw new IOException("No storage can be written to save downloads.");
                if (root != chosen && SettingsLoaded)
                {
                    // The choice is stored, so the settings show the folder really in use.
                    _options?.ChangeToFallbackStorageFn?.Invoke(root);
                    if (notifyUser && chosen != null && chosen != "/")
                        _options?.NotifyStorageEventFn?.Invoke($"The chosen storage cannot be written. Downloads go to {root} instead.");
                }
                UpdateStorageInfo();
            });
        }

        /// <summary>Reports the storage volumes to the app.</summary>
        public static void UpdateStorageInfo()
        {
            var devices = GetStorageDevices();
            foreach (var device in devices)
                device.IsDefault = SettingsLoaded && _options?.CheckIfIsDefaultStorageFn != null ? _options.CheckIfIsDefaultStorageFn(device) : device.Path == _downloadsRoot;
            _options?.NotifyStorageDeviceInfosUpdatedFn?.Invoke(devices);
        }

        private static List<StorageDeviceInfo> GetStorageDevices()
        {
            var list = new List<StorageDeviceInfo>();
            var (external, publicMedia, appExternal) = GetPlatformStorage();
            if (publicMedia == null) return list;
            var path = Path.Combine(publicMedia, _appName);
            var device = new StorageDeviceInfo()
            {
                Name = "Internal storage",
                Path = path,
                FallbackPath = appExternal == null ? null : Path.Combine(appExternal, _appName),
                DisplayPath = external != null && path.StartsWith(external) ? path.Substring(external.Length).Replace('\\', '/') : path,
            };
            try
            {
                var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(publicMedia)));
                device.TotalSpaceBytes = drive.TotalSize;
                device.UsedSpaceBytes = drive.TotalSize - drive.AvailableFreeSpace;
            }
            catch (Exception) { /* Sizes stay unknown. */ }
            list.Add(device);
            return list;
        }

        private static bool IsWritable(string folder)
        {
            try
            {
                Directory.CreateDirectory(folder);
                var probe = Path.Combine(folder, ".probe-" + Guid.NewGuid().ToString("N"));
                File.WriteAllBytes(probe, Array.Empty<byte>());
                File.Delete(probe);
                return true;
            }
            catch (Exception) { return false; }
        }

        private static Dictionary<AppFolder, string> Roots
        {
            get
            {
                if (_roots != null) return _roots;
                var (files, cache) = GetPlatformAppFolders();
                return _roots = new Dictionary<AppFolder, string>()
                {
                    [AppFolder.Local] = files,
                    [AppFolder.Data] = Path.Combine(files, "Data"),
                    [AppFolder.Cache] = cache,
                    [AppFolder.ActiveDownloads] = Path.Combine(files, "PendingDownloads"),
                    [AppFolder.AppDocuments] = Path.Combine(files, "Documents"),
                };
            }
        }

        /// <summary>The full path of an item; the bool creates its parent folder.</summary>
        public static string GetItemPath(AppFolder folder, string path, bool createParentFolder)
        {
            var full = FullPath(folder, path);
            if (createParentFolder) Directory.CreateDirectory(Path.GetDirectoryName(full));
            return full;
        }

        private static string FullPath(AppFolder folder, string path)
        {
            string root;
            if (folder == AppFolder.Downloads)
                root = _downloadsRoot ?? throw new IOException("No storage is set up for downloads.");
            else
                root = Roots[folder];
            var relative = (path ?? string.Empty).Replace('\\', '/').Trim('/').Replace('/', Path.DirectorySeparatorChar);
            var full = Path.GetFullPath(Path.Combine(root, relative));
            // A path may not leave its folder.
            if (!full.StartsWith(Path.GetFullPath(root), StringComparison.Ordinal))
                throw new UnauthorizedAccessException($"'{path}' is outside its folder.");
            return full;
        }

        /// <summary>Whether a file or folder exists.</summary>
        public static Task<bool> ExistsAsync(AppFolder folder, string path)
        {
            try
            {
                var full = FullPath(folder, path);
                return Task.FromResult(File.Exists(full) || Directory.Exists(full));
            }
            catch (IOException) { return Task.FromResult(false); }
        }

        /// <summary>Deletes a file, or a folder with all it holds; nothing when absent.</summary>
        public static Task DeleteAsync(AppFolder folder, string path)
        {
            return Task.Run(() =>
            {
                var full = FullPath(folder, path);
                if (File.Exists(full)) File.Delete(full);
                else if (Directory.Exists(full)) Directory.Delete(full, true);
            });
        }

        public static Task CreateOrOpenFolderAsync(AppFolder folder, string path)
        {
            Directory.CreateDirectory(FullPath(folder, path));
            return Task.CompletedTask;
        }

        /// <summary>Writes a file through a temporary file, so a failed write keeps the old one.</summary>
        public static Task CreateFileAsyncSafe(AppFolder folder, string path, byte[] data, CompressionAlgorithm compression = CompressionAlgorithm.None)
            => CreateFileAsyncSafe(folder, path, new MemoryStream(data ?? Array.Empty<byte>(), false), compression);

        /// <summary>Writes a file from a stream through a temporary file, so a failed write keeps the old one.</summary>
        public static async Task CreateFileAsyncSafe(AppFolder folder, string path, Stream data, CompressionAlgorithm compression = CompressionAlgorithm.None)
        {
            var full = GetItemPath(folder, path, true);
            var temp = full + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                await WriteAsync(temp, data, compression).ConfigureAwait(false);
                File.Move(temp, full, true);
            }
            finally
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        /// <summary>Writes a file directly.</summary>
        public static Task CreateFileAsync(AppFolder folder, string path, Stream data) => WriteAsync(GetItemPath(folder, path, true), data, CompressionAlgorithm.None);

        private static async Task WriteAsync(string full, Stream data, CompressionAlgorithm compression)
        {
            using (var file = new FileStream(full, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
            using (var target = Compression.GetCompressionStreamFor(file, compression))
            {
                await data.CopyToAsync(target).ConfigureAwait(false);
            }
        }

        /// <summary>Opens a new file (replacing any) for writing.</summary>
        public static Task<Stream> CreateFileStreamAsync(AppFolder folder, string path)
            => Task.FromResult<Stream>(new FileStream(GetItemPath(folder, path, true), FileMode.Create, FileAccess.Write, FileShare.Read, 81920, true));

        /// <summary>Opens a file for reading.</summary>
        public static Task<Stream> ReadFileToStreamAsync(AppFolder folder, string path)
            => Task.FromResult<Stream>(new FileStream(FullPath(folder, path), FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true));

        /// <summary>A file's text, or null when it does not exist.</summary>
        public static async Task<string> ReadFileToStringAsync(AppFolder folder, string path)
        {
            var full = FullPath(folder, path);
            return File.Exists(full) ? await File.ReadAllTextAsync(full).ConfigureAwait(false) : null;
        }

        /// <summary>Reads every JSON file directly in a folder; Name is the file's path relative to the AppFolder.</summary>
        public static async Task<IEnumerable<(string Name, T Item)>> ReadObjectsFromJsonFolderAsync<T>(AppFolder folder, string path, CompressionAlgorithm compression = CompressionAlgorithm.None)
        {
            var list = new List<(string Name, T Item)>();
            var full = FullPath(folder, path);
            if (!Directory.Exists(full)) return list;
            var root = Path.GetFullPath(FullPath(folder, string.Empty));
            foreach (var file in Directory.GetFiles(full).Where(f => !Path.GetFileName(f).Contains(".tmp-")).OrderBy(f => f, StringComparer.Ordinal))
            {
                var (ok, item) = SettingsManager.Decode<T>(await File.ReadAllBytesAsync(file).ConfigureAwait(false), compression);
                // Unreadable files are skipped rather than stopping the whole folder.
                if (ok) list.Add((Path.GetRelativePath(root, file).Replace('\\', '/'), item));
            }
            return list;
        }

        /// <summary>Renames a file within its folder.</summary>
        public static Task RenameAsync(AppFolder folder, string path, string newFileName)
        {
            var full = FullPath(folder, path);
            File.Move(full, Path.Combine(Path.GetDirectoryName(full), Path.GetFileName(newFileName)), true);
            return Task.CompletedTask;
        }

        public static Task UpdateModifiedTimestampAsync(AppFolder folder, string path)
        {
            File.SetLastWriteTime(FullPath(folder, path), DateTime.Now);
            return Task.CompletedTask;
        }

        public static Task<long> GetFileSizeAsync(AppFolder folder, string path) => Task.FromResult(new FileInfo(FullPath(folder, path)).Length);

        /// <summary>fileName with the characters that no file name may hold replaced by '_'.</summary>
        public static string GetValidFilenameFor(string fileName)
        {
            var invalid = Path.GetInvalidFileNameChars().Concat(new[] { ':', '*', '?', '"', '<', '>', '|', '/', '\\' }).ToHashSet();
            var name = new string((fileName ?? string.Empty).Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
            return string.IsNullOrEmpty(name) ? "_" : name;
        }

        /// <summary>A deep copy made by a JSON round trip.</summary>
        public static T GetDuplicateOfObjectUsingJson<T>(this T obj)
        {
            if (obj == null) return default;
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(obj, SettingsManager.JsonSettings), SettingsManager.JsonSettings);
        }
    }
}
