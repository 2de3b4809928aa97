namespace DalbeNia.Common.Models
{
    /// <summary>
    /// One storage volume the downloads can go to.
    /// </summary>
    public class StorageDeviceInfo
    {
        /// <summary>The volume's display name.</summary>
        public string Name { get; set; }

        /// <summary>The folder downloads are saved in on this volume.</summary>
        public string Path { get; set; }

        /// <summary>The app's own folder on this volume, used when Path cannot be written.</summary>
        public string FallbackPath { get; set; }

        /// <summary>The path as shown to the user.</summary>
        public string DisplayPath { get; set; }

        public long UsedSpaceBytes { get; set; }

        public long TotalSpaceBytes { get; set; }

        /// <summary>The used share as a fraction (0.425 for 42.5%): the storage list multiplies it by 100.</summary>
        public decimal UsagePercentage => TotalSpaceBytes <= 0 ? 0 : decimal.Round((decimal)UsedSpaceBytes / TotalSpaceBytes, 4);

        /// <summary>Whether this is the volume downloads currently go to.</summary>
        public bool IsDefault { get; set; }
    }
}
