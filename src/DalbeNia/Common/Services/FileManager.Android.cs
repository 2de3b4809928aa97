using System.IO;
using DalbeNia.Common.Enums;

namespace DalbeNia.Common.Services
{
    public static partial class FileManager
    {
        private static global::Android.Content.Context Context => _options?.GetCurrentContextFn?.Invoke() ?? global::Android.App.Application.Context;

        /// <summary>The app's private files and cache folders.</summary>
        private static (string Files, string Cache) GetPlatformAppFolders()
        {
            var context = Context;
            return (context.FilesDir.AbsolutePath, context.CacheDir.AbsolutePath);
        }

        /// <summary>The external storage root, the public media folder and the app's external folder.</summary>
        private static (string External, string PublicMedia, string AppExternal) GetPlatformStorage()
        {
            var type = !SettingsLoaded || _options?.SaveMediaToDownloadsFolderFn?.Invoke() != false ? global::Android.OS.Environment.DirectoryDownloads : global::Android.OS.Environment.DirectoryPictures;
            return (global::Android.OS.Environment.ExternalStorageDirectory?.AbsolutePath,
                global::Android.OS.Environment.GetExternalStoragePublicDirectory(type)?.AbsolutePath,
                Context?.GetExternalFilesDir(null)?.AbsolutePath);
        }

        /// <summary>A file:// URI of an item, for views and intents.</summary>
        public static global::Android.Net.Uri GetItemAUri(AppFolder folder, string path) => global::Android.Net.Uri.Parse(new System.Uri(FullPath(folder, path)).AbsoluteUri);
    }
}
