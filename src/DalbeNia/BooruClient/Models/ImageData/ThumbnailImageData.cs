/*
 * Image-data variant for thumbnails: it picks the thumbnail cache and content type, turns bitmap
 * caching on and starts with _lookedForLocalUri true. ForceFileScanning is the only member here
 * that clears that flag again.
 */
using Android.Runtime;
using BooruNav.Enums;
using BooruNav.Interfaces;
using DalbeNia.Booru.Models;

namespace DalbeNia.BooruClient.Models.ImageData
{
    [Register("boorunav.Models.NonBindable.ThumbnailImageData")]
    public class ThumbnailImageData : BasicImageData
    {
        internal override CacheType CacheType => CacheType.Thumbnail;
        override public VisualContentType VisualContentType => VisualContentType.Thumbnail;
        override public bool BitmapCacheEnabled => true;
        protected override bool _lookedForLocalUri { get; set; } = true;

        internal void ForceFileScanning() => _lookedForLocalUri = false;
    }
}
