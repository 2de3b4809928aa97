using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using DalbeNia.Common.Enums;
using DalbeNia.Common.Interfaces;
using Newtonsoft.Json;

namespace DalbeNia.Common.Services
{
    /// <summary>
    /// Objects saved as (optionally compressed) JSON files in the app's folders. Loading reads the
    /// compression from the file itself when it can, so a file is found whatever it was saved with.
    /// Paths without a folder are in <see cref="AppFolder.Local"/>.
    /// </summary>
    public static class SettingsManager
    {
        /// <summary>How objects are written and read.</summary>
        internal static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings() { ReferenceLoopHandling = ReferenceLoopHandling.Ignore };

        public static Task<FilePresence> ExistsAsync(string path) => ExistsAsync(AppFolder.Local, path);

        /// <summary>Whether the file is there and holds anything.</summary>
        public static Task<FilePresence> ExistsAsync(AppFolder folder, string path)
        {
            try
            {
                var info = new FileInfo(FileManager.GetItemPath(folder, path, false));
                if (!info.Exists) return Task.FromResult(FilePresence.NonExistent);
                return Task.FromResult(info.Length == 0 ? FilePresence.SizeZero : FilePresence.Present);
            }
            catch (IOException) { return Task.FromResult(FilePresence.NonExistent); }
        }

        public static Task ForceDeleteAsync(string path) => ForceDeleteAsync(AppFolder.Local, path);

        /// <summary>Deletes a file or folder, ignoring a missing one.</summary>
        public static async Task ForceDeleteAsync(AppFolder folder, string path)
        {
            try { await FileManager.DeleteAsync(folder, path).ConfigureAwait(false); }
            catch (DirectoryNotFoundException) { }
        }

        public static Task<T> TryLoadingJson<T>(string path, FilePresence presence, CompressionAlgorithm compression) => Load<T>(AppFolder.Local, path, presence, compression);

        public static Task<bool> TrySavingJson(object obj, string path, CompressionAlgorithm compression) => TrySavingJson(obj, AppFolder.Local, path, compression);

        /// <summary>Saves obj; false when it could not be written.</summary>
        public static async Task<bool> TrySavingJson(object obj, AppFolder folder, string path, CompressionAlgorithm compression)
        {
            try
            {
                await Write(JsonConvert.SerializeObject(obj, JsonSettings), folder, path, compression).ConfigureAwait(false);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Saves obj unless its JSON equals previousJson; gives the JSON now on disk (the old one when the write failed).</summary>
        public static async Task<string> TrySaving<T>(T obj, string previousJson, AppFolder folder, string path, CompressionAlgorithm compression = CompressionAlgorithm.None)
        {
            var json = JsonConvert.SerializeObject(obj, JsonSettings);
            if (json == previousJson) return json;
            try
            {
                await Write(json, folder, path, compression).ConfigureAwait(false);
                return json;
            }
            catch (Exception) { return previousJson; }
        }

        /// <summary>The saved object and its JSON, or a new object (and null JSON) when there is none to read.</summary>
        public static async Task<(T Object, string Json)> TryLoadingOrGetNew<T>(AppFolder folder, string path) where T : new()
        {
            var (ok, obj, json) = await Read<T>(folder, path, CompressionAlgorithm.None).ConfigureAwait(false);
            return ok && obj != null ? (obj, json) : (new T(), null);
        }

        public static Task<T> TryLoading<T>(AppFolder folder, string path, CompressionAlgorithm compression) => Load<T>(folder, path, FilePresence.Present, compression);

        /// <summary>Saves obj when its JSON differs from its <see cref="IStatefulAsJson.StateJson"/>; true when the state is on disk.</summary>
        public static async Task<bool> TrySavingStatefulAsJson(IStatefulAsJson obj, AppFolder folder, string path, CompressionAlgorithm compression)
        {
            string json = null;
            if (!TrySavingLockedStatefulAsJsonStep1(obj, ref json)) return true;
            return await TrySavingLockedStatefulAsJsonStep2(obj, json, folder, path, compression).ConfigureAwait(false);
        }

        /// <summary>Loads a stateful object and remembers the JSON it came from.</summary>
        public static async Task<T> TryLoadingStatefulAsJson<T>(AppFolder folder, string path, FilePresence presence, CompressionAlgorithm compression) where T : IStatefulAsJson
        {
            if (presence != FilePresence.Present) return default;
            var (ok, obj, json) = await Read<T>(folder, path, compression).ConfigureAwait(false);
            if (!ok || obj == null) return default;
            obj.StateJson = json;
            return obj;
        }

        /// <summary>Serialises obj now (under the caller's lock); true when it changed since last saved.</summary>
        public static bool TrySavingLockedStatefulAsJsonStep1(IStatefulAsJson obj, ref string json)
        {
            json = JsonConvert.SerializeObject(obj, JsonSettings);
            return json != obj.StateJson;
        }

        /// <summary>Writes what step 1 produced, outside the lock.</summary>
        public static async Task<bool> TrySavingLockedStatefulAsJsonStep2(IStatefulAsJson obj, string json, AppFolder folder, string path, CompressionAlgorithm compression)
        {
            try
            {
                await Write(json, folder, path, compression).ConfigureAwait(false);
                obj.StateJson = json;
                return true;
            }
            catch (Exception) { return false; }
        }

        private static Task Write(string json, AppFolder folder, string path, CompressionAlgorithm compression)
            => FileManager.CreateFileAsyncSafe(folder, path, Encoding.UTF8.GetBytes(json), compression);

        private static async Task<T> Load<T>(AppFolder folder, string path, FilePresence presence, CompressionAlgorithm compression)
        {
            if (presence != FilePresence.Present) return default;
            return (await Read<T>(folder, path, compression).ConfigureAwait(false)).Object;
        }

        private static async Task<(bool Ok, T Object, string Json)> Read<T>(AppFolder folder, string path, CompressionAlgorithm compression)
        {
            try
            {
                var full = FileManager.GetItemPath(folder, path, false);
                if (!File.Exists(full)) return (false, default, null);
                var (ok, obj, json) = DecodeWithJson<T>(await File.ReadAllBytesAsync(full).ConfigureAwait(false), compression);
                return (ok, obj, json);
            }
            catch (IOException) { return (false, default, null); }
        }

        internal static (bool Ok, T Object) Decode<T>(byte[] data, CompressionAlgorithm compression)
        {
            var (ok, obj, _) = DecodeWithJson<T>(data, compression);
            return (ok, obj);
        }

        /// <summary>
        /// Decodes a saved file: the compression its first bytes show, else the one asked for,
        /// else Brotli and Deflate, which leave no mark.
        /// </summary>
        private static (bool Ok, T Object, string Json) DecodeWithJson<T>(byte[] data, CompressionAlgorithm compression)
        {
            var candidates = new List<CompressionAlgorithm>();
            var detected = Compression.Detect(data);
            if (detected.HasValue) candidates.Add(detected.Value);
            else
            {
                if (compression != CompressionAlgorithm.None) candidates.Add(compression);
                candidates.AddRange(new[] { CompressionAlgorithm.BROTLI, CompressionAlgorithm.DeflateStream, CompressionAlgorithm.None });
            }
            foreach (var algorithm in candidates)
            {
                try
                {
                    using (var stream = Compression.GetDecompressionStreamFor(new MemoryStream(data, false), algorithm))
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        var json = reader.ReadToEnd();
                        return (true, JsonConvert.DeserializeObject<T>(json, JsonSettings), json);
                    }
                }
                catch (Exception) { /* Next candidate. */ }
            }
            return (false, default, null);
        }
    }
}
