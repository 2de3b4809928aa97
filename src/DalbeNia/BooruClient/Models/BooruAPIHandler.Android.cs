using DalbeNia.Booru.Models;

namespace DalbeNia.BooruClient.Models
{
    public abstract partial class BooruAPIHandler
    {
        /// <summary>A Glide request for an image of this site, from its local copy when there is one.</summary>
        public Bumptech.Glide.RequestBuilder GetGlideImageRequestTo(BasicImageData image, Bumptech.Glide.RequestManager glide)
        {
            return glide.Load(image?.LocalUri?.ToString() ?? image?.Url);
        }
    }
}
