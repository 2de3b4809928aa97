/*
 * Image-data variant for the large image: it picks the large-image cache and content type, turns
 * bitmap caching on and starts with _lookedForLocalUri set to true.
 */
using Android.Runtime;
using BooruNav.Enums;
using BooruNav.Interfaces;
using DalbeNia.Booru.Models;

namespace DalbeNia.BooruClient.Models.ImageData
{
    [Register("boorunav.Models.NonBindable.LargeImageData")]
    public class LargeImageData : BasicImageData
    {
        internal override CacheType CacheType => CacheType.LargeImage;
        override public VisualContentType VisualContentType => VisualContentType.LargeImage;
        override public bool BitmapCacheEnabled => true;
        protected override bool _lookedForLocalUri { get; set; } = true;
    }
}
