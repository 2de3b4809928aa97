/*
 * Fills and adjusts the five size slots of an ImageDataItem, FullImage down to Thumbnail, so empty
 * slots reuse a larger image, and can strip that filling again. Propagate copies the nearest
 * larger image into empty slots, then swaps in faux copies or shared references according to
 * data-saving, quality, video and caching settings. CreateFauxImageOf builds those copies.
 * LocalImagePropagateAsync points the middle slots at a local file found for the full image.
 * Depropagate and DepropagateClone null out slots that merely repeat a larger slot or hold a faux
 * image. The four ImageDataItem methods each switch IsAutoUnlinkingEnabled off while editing and
 * back on before returning.
 */
using System.Threading.Tasks;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Models.ImageData;
using BooruNav;
using BooruNav.Interfaces;
using BooruNav.Services;
using static BooruNav.State;

namespace DalbeNia.BooruClient.Helpers
{
    using Enums = BooruNav.Enums;

    internal static class ImageDataItemPropagator
    {
        internal static ImageDataItem Propagate(this ImageDataItem idi)
        {
            idi.IsAutoUnlinkingEnabled = false;

            // Starts from the largest image present; the chain below then hands each empty slot
            // the value of the slot above it. For example, with only LargeImage and Thumbnail set,
            // FullImage, ZoomImage and MediumImage all end up referencing the LargeImage object.
            BasicImageData? latestImage = idi.FullImage ?? idi.ZoomImage ?? idi.LargeImage
                ?? idi.MediumImage ?? idi.Thumbnail;

            latestImage = idi.FullImage = idi.FullImage ?? latestImage;
            latestImage = idi.ZoomImage = idi.ZoomImage ?? latestImage;
            latestImage = idi.LargeImage = idi.LargeImage ?? latestImage;
            latestImage = idi.MediumImage = idi.MediumImage ?? latestImage;
            latestImage = idi.Thumbnail = idi.Thumbnail ?? latestImage;

            // Higher data saving starts the thumbnail substitution at a larger slot. Greater
            // replaces ZoomImage, LargeImage and MediumImage; Normal replaces LargeImage and
            // MediumImage; Lesser replaces only MediumImage. Because enforceVariant is true, each
            // replacement is a new faux object, the first one is pointed at the thumbnail's URI,
            // and the smaller slots are copied from it.
            switch (DeviceResourcesManager.DataSavingMode)
            {
                case DataSavingMode.Greater:
                    idi.ZoomImage = CreateFauxImageOf<ZoomImageData>(idi.ZoomImage, VisualContentType.ZoomImage, true);
                    idi.ZoomImage.Uri = idi.Thumbnail.Uri;
                    idi.LargeImage = CreateFauxImageOf<LargeImageData>(idi.ZoomImage, VisualContentType.LargeImage, true);
                    idi.MediumImage = CreateFauxImageOf<MediumImageData>(idi.ZoomImage, VisualContentType.MediumImage, true);
                    break;
                case DataSavingMode.Normal:
                    idi.LargeImage = CreateFauxImageOf<LargeImageData>(idi.LargeImage, VisualContentType.LargeImage, true);
                    idi.LargeImage.Uri = idi.Thumbnail.Uri;
                    idi.MediumImage = CreateFauxImageOf<MediumImageData>(idi.LargeImage, VisualContentType.MediumImage, true);
                    break;
                case DataSavingMode.Lesser:
                    idi.MediumImage = CreateFauxImageOf<MediumImageData>(idi.MediumImage, VisualContentType.MediumImage, true);
                    idi.MediumImage.Uri = idi.Thumbnail.Uri;
                    break;
                default:
                    break;
            }

            //fix Full Image-reliant image data
            if (idi.FullImage != null && idi.ZoomImage != idi.FullImage &&
                idi.ZoomImage.IsOSCompatibleVideo)
            {
                idi.ZoomImage = idi.FullImage;
            }

            if (idi.FullImage != null && idi.LargeImage != idi.FullImage &&
                idi.LargeImage.IsOSCompatibleVideo)
            {
                idi.LargeImage = idi.FullImage;
            }

            if (idi.FullImage != null && idi.MediumImage != idi.FullImage &&
                idi.MediumImage.IsOSCompatibleVideo)
            {
                idi.MediumImage = idi.FullImage;
            }

            // Applies when a quality mode is set and LargeImage is the full image with more than
            // half the screen's pixels (above 1,000,000 if Screen.Pixels is 2,000,000). LargeImage
            // then gets a faux medium copy. Without enforceVariant, that copy may still be
            // FullImage itself when the decode heights are within 10%.
            if (SettingsSet.DeviceSettings.ImageQualityMode != default &&
                idi.FullImage != null &&
                idi.LargeImage == idi.FullImage && idi.LargeImage.Pixels > State.Screen.Pixels / 2d)
            {
                idi.LargeImage = CreateFauxImageOf<MediumImageData>(idi.FullImage, VisualContentType.MediumImage);

                if (idi.MediumImage == idi.FullImage)
                {
                    idi.MediumImage = idi.LargeImage;
                }
            }

            // In super-heavy mode, for ad-free users with State initialized, the thumbnail takes
            // the medium image's URI and size. Like MediumImage, it is then drawn through Glide
            // with bitmap resizing. This is skipped when the medium image is a video.
            if (IsInitialized && State.IAPManager?.IsAdFree == true && SettingsSet.LocalSettings.SuperHeavyDataConsumptionMode &&
                !idi.MediumImage.IsOSCompatibleVideo)
            {
                idi.Thumbnail.Uri = idi.MediumImage.Uri;
                idi.Thumbnail.ForceAllowLookForFileInGallery();
                idi.Thumbnail.Width = idi.MediumImage.Width;
                idi.Thumbnail.Height = idi.MediumImage.Height;
                idi.Thumbnail.BitmapResizingEnabled = true;
                idi.Thumbnail.DisplayHandler = Enums.DisplayHandler.Glide;

                idi.MediumImage.DisplayHandler = Enums.DisplayHandler.Glide;
            }

            // With caching enabled and ad-free, non-video slots switch to the Glide handler.
            // ZoomImage and FullImage are separated from LargeImage before their handlers are set.
            if (State.IAPManager?.IsAdFree == true &&
                State.SettingsSet?.DeviceSettings?.UseCachingForImprovingPerformance == true)
            {
                if (idi.MediumImage?.IsOSCompatibleVideo == false)
                    idi.MediumImage.DisplayHandler = Enums.DisplayHandler.Glide;
                if (idi.LargeImage?.IsOSCompatibleVideo == false)
                    idi.LargeImage.DisplayHandler = Enums.DisplayHandler.Glide;
                if (idi.LargeImage == idi.ZoomImage)
                    idi.ZoomImage = CreateFauxImageOf<FullImageData>(idi.LargeImage, VisualContentType.LargeImage);
                if (idi.LargeImage == idi.FullImage)
                    idi.FullImage = idi.ZoomImage;
                if (idi.ZoomImage?.IsOSCompatibleVideo == false)
                    idi.ZoomImage.DisplayHandler = Enums.DisplayHandler.Glide;
                if (idi.FullImage?.IsOSCompatibleVideo == false)
                    idi.FullImage.DisplayHandler = Enums.DisplayHandler.Glide;
            }

            // Applies in every case: ZoomImage must not be the very LargeImage object, so it
            // becomes a faux FullImageData copy (or LargeImage again if CreateFauxImageOf returns
            // its source). FullImage then follows ZoomImage if it was shared with LargeImage.
            if (idi.LargeImage == idi.ZoomImage)
            {
                idi.ZoomImage = CreateFauxImageOf<FullImageData>(idi.LargeImage, VisualContentType.LargeImage);
            }

            if (idi.LargeImage == idi.FullImage)
            {
                idi.FullImage = idi.ZoomImage;
            }

            idi.IsAutoUnlinkingEnabled = true;

            return idi;
        }

        internal static async Task<ImageDataItem> LocalImagePropagateAsync(ImageDataItem idi)
        {
            idi.IsAutoUnlinkingEnabled = false;
            // Only FullImage is searched for in the gallery, and only once, as tracked by
            // HaveLookedForFileInGallery. A found file's location is copied into MediumImage,
            // LargeImage and ZoomImage, but not into Thumbnail.
            BasicImageData? firstImage = idi?.FullImage;

            if (State.IAPManager?.IsAdFree == true &&
                State.SettingsSet?.DeviceSettings?.LoadContentFromLocalIfAvailable == true &&
                firstImage != null)
            {
                if (!firstImage.HaveLookedForFileInGallery)
                    await idi.FullImage.LookForFileInGalleryAsync();

                if (firstImage.LocalUri != null)
                {
                    idi.MediumImage.LocalUri = idi.LargeImage.LocalUri = idi.ZoomImage.LocalUri = firstImage.LocalUri;
                    idi.MediumImage.LocalRelativePath = idi.LargeImage.LocalRelativePath =
                        idi.ZoomImage.LocalRelativePath = firstImage.LocalRelativePath;
                }
            }

            idi.IsAutoUnlinkingEnabled = true;
            return idi;
        }

        internal static ImageDataItem Depropagate(ImageDataItem idi)
        {
            idi.IsAutoUnlinkingEnabled = false;

            // Works from largest to smallest: each slot is dropped when it is a faux image or the
            // same object as the nearest larger slot still set, so slots nulled earlier are
            // skipped in later comparisons. For example, with FullImage, ZoomImage and LargeImage
            // all one object A, MediumImage B and Thumbnail C, ZoomImage and LargeImage become
            // null while MediumImage and Thumbnail stay.
            if (idi.ZoomImage == idi.FullImage || idi.ZoomImage.FauxImage)
                idi.ZoomImage = null;
            if (idi.LargeImage == (idi.ZoomImage ?? idi.FullImage) || idi.LargeImage.FauxImage)
                idi.LargeImage = null;
            if (idi.MediumImage == (idi.LargeImage ?? (idi.ZoomImage ?? idi.FullImage)) ||
                idi.MediumImage.FauxImage)
                idi.MediumImage = null;
            if (idi.Thumbnail == (idi.MediumImage ?? (idi.LargeImage ?? (idi.ZoomImage ?? idi.FullImage))) ||
                idi.Thumbnail.FauxImage)
                idi.Thumbnail = null;

            idi.IsAutoUnlinkingEnabled = true;

            return idi;
        }

        internal static ImageDataItem DepropagateClone(ImageDataItem source, ImageDataItem clone)
        {
            // Decisions are read from the untouched source and applied to clone. Because source
            // slots are never nulled, a faux ZoomImage still counts as the larger slot when
            // LargeImage is compared. In Depropagate, that comparison falls through to FullImage
            // instead.
            clone.IsAutoUnlinkingEnabled = false;

            if (source.ZoomImage == source.FullImage || source.ZoomImage.FauxImage)
                clone.ZoomImage = null;
            if (source.LargeImage == (source.ZoomImage ?? source.FullImage) || source.LargeImage.FauxImage)
                clone.LargeImage = null;
            if (source.MediumImage == (source.LargeImage ?? (source.ZoomImage ?? source.FullImage)) ||
                source.MediumImage.FauxImage)
                clone.MediumImage = null;
            if (source.Thumbnail == (source.MediumImage ?? (source.LargeImage ?? (source.ZoomImage ?? source.FullImage))) ||
                source.Thumbnail.FauxImage)
                clone.Thumbnail = null;

            clone.IsAutoUnlinkingEnabled = true;

            return clone;
        }

        /// <summary>
        /// source must not be null. The copy keeps the source's URI, size and cache flag, always
        /// enables resizing, and is marked FauxImage.
        /// </summary>
        internal static BasicImageData? CreateFauxImageOf<T>(BasicImageData? source,
            VisualContentType? visualContentType = null, bool enforceVariant = false) where T : BasicImageData, new()
        {
            T tImgData = new();
            tImgData.Uri = source!.Uri;
            tImgData.Width = source.Width;
            tImgData.Height = source.Height;
            tImgData.BitmapCacheEnabled = source.BitmapCacheEnabled;
            tImgData.BitmapResizingEnabled = true;
            tImgData.FauxImage = true;
            tImgData.VisualContentType = visualContentType ?? source.VisualContentType;

            // Unless enforceVariant is set, a copy whose DecodeHeight differs from the source's by
            // less than a tenth is discarded and the source itself is returned, so callers may
            // receive a shared reference. For example, with a source DecodeHeight of 1000, a copy
            // at 950 is dropped and one at 880 is kept.
            if (!enforceVariant &&
                System.Math.Abs(tImgData.DecodeHeight - source.DecodeHeight) < source.DecodeHeight / 10d)
                return source;

            return tImgData;
        }
    }
}
