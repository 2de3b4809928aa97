namespace DalbeNia.Common.Enums
{
    /// <summary>
    /// The app's storage folders. Names the code uses for the same place share a value, so what is
    /// saved under one name is found under the other.
    /// </summary>
    public enum AppFolder
    {
        /// <summary>The app's private files root.</summary>
        Local,
        AppSpecific = Local,
        SettingsFolder = Local,
        /// <summary>App data (settings, saved navigation state).</summary>
        Data,
        SettingsAndCache = Data,
        /// <summary>The app's cache folder.</summary>
        Cache,
        CacheDirectory = Cache,
        TagCache = Cache,
        /// <summary>Records of downloads not finished yet.</summary>
        ActiveDownloads,
        PendingDownloads = ActiveDownloads,
        /// <summary>Records of finished downloads.</summary>
        AppDocuments,
        Persistence = AppDocuments,
        /// <summary>The chosen storage for downloaded media.</summary>
        Downloads,
        Images = Downloads,
    }
}
