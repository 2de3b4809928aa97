/*
 * Image-data variant for the medium image: it picks the medium-image cache and content type, turns
 * bitmap caching on and starts with _lookedForLocalUri set to true.
 */
using Android.Runtime;
using DalbeNia.Booru.Models;
using BooruNav.Interfaces;
using BooruNav.Enums;

namespace DalbeNia.BooruClient.Models.ImageData
{
    [Register("boorunav.Models.NonBindable.MediumImageData")]
    public class MediumImageData : BasicImageData
    {
        internal override CacheType CacheType => CacheType.MediumImage;

        override public VisualContentType VisualContentType => VisualContentType.MediumImage;
        override public bool BitmapCacheEnabled => true;
        protected override bool _lookedForLocalUri { get; set; } = true;
    }
}
