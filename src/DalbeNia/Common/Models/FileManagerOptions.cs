using System;
using System.Collections.Generic;

namespace DalbeNia.Common.Models
{
    /// <summary>
    /// What the app gives <see cref="Services.FileManager"/> to reach its settings and the device.
    /// </summary>
    public class FileManagerOptions
    {
        public Func<bool> SettingsLoadedSuccessfullyFn { get; init; }
        /// <summary>Shows a message about storage to the user.</summary>
        public Action<string> NotifyStorageEventFn { get; init; }
        /// <summary>Stores the fallback path as the new storage path.</summary>
        public Action<string> ChangeToFallbackStorageFn { get; init; }
        /// <summary>The storage path the user chose.</summary>
        public Func<string> GetNextStoragePathFn { get; init; }
        public Action<IEnumerable<StorageDeviceInfo>> NotifyStorageDeviceInfosUpdatedFn { get; init; }
        public Func<bool> SaveMediaToDownloadsFolderFn { get; init; }
        public Func<StorageDeviceInfo, bool> CheckIfIsDefaultStorageFn { get; init; }
        public Func<global::Android.App.Activity> GetCurrentActivityFn { get; init; }
        public Func<global::Android.Content.Context> GetCurrentContextFn { get; init; }
    }
}
