/*
 * Image-data variant for the full-size image: it picks the full-image cache and content type and
 * turns bitmap caching on.
 */
using Android.Runtime;
using BooruNav.Enums;
using BooruNav.Interfaces;
using DalbeNia.Booru.Models;

namespace DalbeNia.BooruClient.Models.ImageData
{
    [Register("boorunav.Models.NonBindable.FullImageData")]
    public class FullImageData : BasicImageData
    {
        internal override CacheType CacheType => CacheType.FullImage;
        override public VisualContentType VisualContentType => VisualContentType.FullImage;
        override public bool BitmapCacheEnabled => true;
    }
}
