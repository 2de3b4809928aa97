/*
 * Image-data variant for the zoom image: it picks the zoom-image cache and content type, turns
 * bitmap caching on and starts with _lookedForLocalUri set to true.
 */
using Android.Runtime;
using BooruNav.Enums;
using BooruNav.Interfaces;
using DalbeNia.Booru.Models;

namespace DalbeNia.BooruClient.Models.ImageData
{
    [Register("boorunav.Models.NonBindable.ZoomImageData")]
    public class ZoomImageData : BasicImageData
    {
        internal override CacheType CacheType => CacheType.ZoomImage;
        override public VisualContentType VisualContentType => VisualContentType.ZoomImage;
        override public bool BitmapCacheEnabled => true;
        protected override bool _lookedForLocalUri { get; set; } = true;
    }
}
