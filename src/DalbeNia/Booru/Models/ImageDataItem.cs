/*
 * Holds one post's data for an image grid row: metadata serialized under short JSON keys, plus
 * five image slots (thumbnail, medium, large, full, zoom). Each slot setter swaps back-links and
 * PropertyChanged subscriptions, so a BitmapLoaded change on any attached image recomputes the two
 * loading-text flags from the medium, large and zoom images. Highlight and shadow flags choose
 * theme colors read at call time, and UpdateSizesToOrientation re-raises layout-related
 * notifications. The constructor picks the initial shadow from the application mode, and IsInUse
 * reports whether any slot still has an enabled bitmap.
 */
using AndroidX.RecyclerView.Widget;
using Google.Android.Material.CardView;
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Models;
using DalbeNia.Booru.Models.Internal;
using DalbeNia.BooruClient.Models.Settings;
using DalbeNia.Common.Models.XML;
using DalbeNia.Emvvm.Base;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace DalbeNia.Booru.Models
{
    /// <summary>
    /// Registers the class with the Android runtime under the given Java name; the JsonObject
    /// opt-in setting means only members marked JsonProperty are written or read.
    /// </summary>
    [Android.Runtime.Register("boorunav.Models.ImageDataItem")]
    [JsonObject(MemberSerialization.OptIn)]
    public class ImageDataItem : ObservableObject
    {
        /// <summary>
        /// Null until NotifyFoundAsDownloadedOrQueued sets it to true; nothing here sets it back or
        /// to false, so null and true are the only states this class produces.
        /// </summary>
        internal bool? HadAlreadyBeenDownloadedOrQueued { get; private set; }

        /// <summary>
        /// Notifies the system that the row had already been marked as downloaded before the user hitting the 'download' button.
        /// </summary>
        internal void NotifyFoundAsDownloadedOrQueued()
        {
            HadAlreadyBeenDownloadedOrQueued = true;
        }

        /// <summary>
        /// Not serialized: without JsonProperty, opt-in serialization skips this and BooruProfile.
        /// </summary>
        internal BooruReference BooruReference { get; set; }

        internal BooruProfile BooruProfile { get; set; }

        /// <summary>
        /// Serialized members use short keys such as pg, pid and fi; renaming a key changes the
        /// JSON that readers of this type must match.
        /// </summary>
        [JsonProperty("pg")]
        public int PageNumber { get; set; }

        [JsonProperty("pid")]
        public long PostId { get; set; }

        [JsonProperty("pl")]
        public string PostLink { get; set; }

        [JsonProperty("r")]
        internal Rating Rating { get; set; }

        [JsonProperty("t")]
        public List<TagReference> Tags { get; set; }

        [JsonProperty("SL")]
        internal string SourceLink { get; set; }


        internal bool P { get; set; }

        internal bool F { get; set; }

        /// <summary>
        /// Only the first item asks its thumbnail to recompute sizes; every item then re-raises
        /// notifications so bindings re-read the highlight, margins and scaling strategy, the last
        /// of which reads global settings on each access.
        /// </summary>
        internal void UpdateSizesToOrientation(bool isFirstItem = false)
        {
            if (isFirstItem)
            {
                Thumbnail?.UpdateSizes();
            }

            OnPropertyChanged(nameof(BackHighlight));
            OnPropertyChanged(nameof(MarginFlags));
            OnPropertyChanged(nameof(ThumbnailScalingStrategy));
        }

        private bool backHighlight;
        /// <summary>
        /// The setter does not use SetProperty: a change notifies BackBrush only, not BackHighlight
        /// itself, and an equal value raises nothing.
        /// </summary>
        public bool BackHighlight
        {
            get
            {
                return backHighlight;
            }
            set
            {
                if (!backHighlight.Equals(value))
                {
                    backHighlight = value;
                    OnPropertyChanged(nameof(BackBrush));
                }
            }
        }

        private bool frontShadow;
        public bool FrontShadow
        {
            get
            {
                return frontShadow;
            }
            set
            {
                if (!frontShadow.Equals(value))
                {
                    frontShadow = value;
                    OnPropertyChanged(nameof(FrontBrush));
                }
            }
        }

        /// <summary>
        /// The theme is read on every access, so the color follows the current theme; false gives
        /// CheckeredBackground2Color and true gives CheckeredBackground1Color.
        /// </summary>
        public Android.Graphics.Color BackBrush
        {
            get
            {
                if (!backHighlight)
                    return BooruNav.Services.ThemeManager.CurrentTheme.CheckeredBackground2Color;
                else
                    return BooruNav.Services.ThemeManager.CurrentTheme.CheckeredBackground1Color;
            }
        }

        /// <summary>
        /// Without a shadow the overlay is the theme's transparent color; with one it is
        /// UnselectedOverlayColor.
        /// </summary>
        public Android.Graphics.Color FrontBrush
        {
            get
            {
                if (!frontShadow)
                    return BooruNav.Services.ThemeManager.CurrentTheme.TransparentColor;
                else
                    return BooruNav.Services.ThemeManager.CurrentTheme.UnselectedOverlayColor;
            }
        }

        private BasicImageData fullImage;

        [JsonProperty("fi")]
        public BasicImageData FullImage
        {
            get
            {
                return fullImage;
            }
            set
            {
                // Swapping in a different image first detaches the old one: its PropertyChanged
                // handler is removed, and its back-link is cleared when auto-unlinking is on. The
                // new image is linked back to this item and subscribed, so its BitmapLoaded
                // changes recompute the loading flags. Assigning the same instance skips all of
                // this.
                if (this.fullImage != value)
                {
                    if (this.fullImage != null)
                    {
                        // Removing before re-adding keeps each image subscribed once; without it a
                        // replaced image would keep triggering UpdateLoadingTextVisibility.
                        this.RemoveOnBitmapLoadedHandler(fullImage);

                        if (this.IsAutoUnlinkingEnabled)
                        {
                            this.fullImage.ImageDataItem = null;
                        }
                    }

                    if (value != null)
                    {
                        value.ImageDataItem = this;
                        this.AddOnBitmapLoadedHandler(value);
                    }
                }

                // Listeners are notified only after the new image has been linked and subscribed.
                SetProperty(ref fullImage, value);
            }
        }

        public int ItemId { get; set; }

        private BasicImageData largeImage;

        [JsonProperty("li")]
        public BasicImageData LargeImage
        {
            get
            {
                return largeImage;
            }
            set
            {
                // Same swap as FullImage: unsubscribe and optionally unlink the old image, then
                // link and subscribe the new one.
                if (this.largeImage != value)
                {
                    if (this.largeImage != null)
                    {
                        this.RemoveOnBitmapLoadedHandler(largeImage);

                        if (this.IsAutoUnlinkingEnabled)
                        {
                            this.largeImage.ImageDataItem = null;
                        }
                    }

                    if (value != null)
                    {
                        value.ImageDataItem = this;
                        this.AddOnBitmapLoadedHandler(value);
                    }
                }

                SetProperty(ref largeImage, value);
            }
        }

        private bool _loadingTextIsVisible;
        public bool LoadingTextIsVisible
        {
            get
            {
                return _loadingTextIsVisible;
            }
            set
            {
                SetProperty(ref _loadingTextIsVisible, value);
            }
        }

        private bool _loadingTextIsVisibleOnZoom;
        public bool LoadingTextIsVisibleOnZoom
        {
            get
            {
                return _loadingTextIsVisibleOnZoom;
            }
            set
            {
                SetProperty(ref _loadingTextIsVisibleOnZoom, value);
            }
        }

        /// <summary>
        /// MediumImage, LargeImage and ZoomImage may be null; a missing image counts as not loaded.
        /// LoadingTextIsVisibleOnZoom becomes true as soon as any
        /// of the three has a bitmap.
        /// </summary>
        private void UpdateLoadingTextVisibility()
        {
            // LoadingTextIsVisible depends only on MediumImage. Example: medium not loaded and
            // large loaded gives LoadingTextIsVisible true and LoadingTextIsVisibleOnZoom true,
            // while all three unloaded or null gives true and false. Thumbnail and FullImage are
            // subscribed too but affect neither flag.
            LoadingTextIsVisible = MediumImage?.BitmapLoaded != true;
            LoadingTextIsVisibleOnZoom = MediumImage?.BitmapLoaded == true || LargeImage?.BitmapLoaded == true || ZoomImage?.BitmapLoaded == true;
        }

        private BasicImageData mediumImage;

        [JsonProperty("mi")]
        public BasicImageData MediumImage
        {
            get
            {
                return mediumImage;
            }
            set
            {
                // Swap logic matches FullImage; MediumImage is the one slot that decides
                // LoadingTextIsVisible.
                if (this.mediumImage != value)
                {
                    if (this.mediumImage != null)
                    {
                        this.RemoveOnBitmapLoadedHandler(mediumImage);

                        if (this.IsAutoUnlinkingEnabled)
                        {
                            this.mediumImage.ImageDataItem = null;
                        }
                    }

                    if (value != null)
                    {
                        value.ImageDataItem = this;
                        this.AddOnBitmapLoadedHandler(value);
                    }
                }

                SetProperty(ref mediumImage, value);
            }
        }

        private BasicImageData thumbnail;

        [JsonProperty("ti")]
        public BasicImageData Thumbnail
        {
            get
            {
                return thumbnail;
            }
            set
            {
                // Same swap as FullImage; UpdateSizesToOrientation calls UpdateSizes on this image
                // for the first item.
                if (this.thumbnail != value)
                {
                    if (this.thumbnail != null)
                    {
                        this.RemoveOnBitmapLoadedHandler(thumbnail);

                        if (this.IsAutoUnlinkingEnabled)
                        {
                            this.thumbnail.ImageDataItem = null;
                        }
                    }

                    if (value != null)
                    {
                        value.ImageDataItem = this;
                        this.AddOnBitmapLoadedHandler(value);
                    }
                }

                SetProperty(ref thumbnail, value);
            }
        }

        /// <summary>
        /// Falls back to the enum's default value when the settings set, device settings or grid
        /// settings are null; the value is read on every access, not stored.
        /// </summary>
        internal BooruNav.Models.Settings.ThumbnailScalingStrategy ThumbnailScalingStrategy => BooruNav.State.SettingsSet?.DeviceSettings?.CurrentThumbnailGridSettings?.ScalingStrategy ?? default;

        private BasicImageData zoomImage;

        [JsonProperty("zi")]
        public BasicImageData ZoomImage
        {
            get
            {
                return zoomImage;
            }
            set
            {
                // Same swap as FullImage; ZoomImage is one of the three slots counted for
                // LoadingTextIsVisibleOnZoom.
                if (this.zoomImage != value)
                {
                    if (this.zoomImage != null)
                    {
                        this.RemoveOnBitmapLoadedHandler(zoomImage);

                        if (this.IsAutoUnlinkingEnabled)
                        {
                            this.zoomImage.ImageDataItem = null;
                        }
                    }

                    if (value != null)
                    {
                        value.ImageDataItem = this;
                        this.AddOnBitmapLoadedHandler(value);
                    }
                }

                SetProperty(ref zoomImage, value);
            }
        }

        public bool IsInUse
        {
            get
            {
                // False only when all five slots are null or have BitmapEnabled off; a single slot
                // with an enabled bitmap makes the item in use.
                if ((Thumbnail == null || !Thumbnail.BitmapEnabled) && (MediumImage == null || !MediumImage.BitmapEnabled) && (LargeImage == null || !LargeImage.BitmapEnabled) && (FullImage == null || !FullImage.BitmapEnabled) && (ZoomImage == null || !ZoomImage.BitmapEnabled))
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Used if a file which exists locally but lacks an original filename is clicked.
        ///   Indicates the ID which will be used as a filename.
        /// </summary>
        internal bool UseIDAsFilename { get; set; }

        /// <summary>
        /// On by default; when turned off, a replaced image keeps its ImageDataItem pointing to
        /// this item, though its handler is still removed.
        /// </summary>
        internal bool IsAutoUnlinkingEnabled { get; set; } = true;

        /// <summary>
        /// New items start active; serialized under a.
        /// </summary>
        [JsonProperty("a")]
        public bool Active { get; set; } = true;


        public ImageDataItem()
        {
            // Without an application engine, or in any other mode, FrontShadow keeps its false
            // default. Batch download mode starts items shadowed, so FrontBrush returns
            // UnselectedOverlayColor; setting false in standard mode changes nothing and raises no
            // notification.
            if (BooruNav.State.ApplicationEngine != null)
            {
                switch (BooruNav.State.ApplicationEngine.ApplicationMode)
                {
                    case BooruNav.ApplicationMode.StandardMode:
                        FrontShadow = false;
                        break;
                    case BooruNav.ApplicationMode.BatchDownloadMode:
                        FrontShadow = true;
                        break;
                    default:
                        break;
                }
            }

        }


        private void AddOnBitmapLoadedHandler(BasicImageData basicImageData)
        {
            basicImageData.PropertyChanged += BitmapLoaded_PropertyChanged;
        }

        private void RemoveOnBitmapLoadedHandler(BasicImageData basicImageData)
        {
            basicImageData.PropertyChanged -= BitmapLoaded_PropertyChanged;
        }

        private void BitmapLoaded_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only BitmapLoaded changes matter; the sender is ignored and both flags are
            // recomputed from the slots, so one handler serves every image.
            if (e.PropertyName == nameof(BasicImageData.BitmapLoaded))
            {
                UpdateLoadingTextVisibility();
            }
        }

        /// <summary>
        /// The getter returns a copy of the tuple, so changing one side means assigning a whole new
        /// tuple, which is what raises the notification.
        /// </summary>
        private (bool Left, bool Up, bool Right, bool Down) marginFlags;
        internal (bool Left, bool Up, bool Right, bool Down) MarginFlags
        {
            get
            {
                return marginFlags;
            }
            set
            {
                SetProperty(ref marginFlags, value);
            }
        }

        public long? ParentId { get; set; }

        /// <summary>
        /// Alias for the first entry of Sources: null when Sources is null or empty. Setting
        /// replaces the whole list with one element, so assigning x to a list of three leaves [x],
        /// and assigning null leaves a list holding one null.
        /// </summary>
        public string Source
        {
            get
            {
                return Sources?.Count > 0 ? Sources[0] : null;
            }
            set
            {
                Sources = new List<string> { value };
            }
        }

        /// <summary>
        /// Serialized under s; Source itself has no JsonProperty, so only the list reaches JSON.
        /// </summary>
        [JsonProperty("s")]
        public List<string> Sources { get; set; }

        [JsonProperty("sc")]
        public int Score { get; set; }

        [JsonProperty("d")]
        public DateTime Date { get; set; }

        [JsonProperty("ud")]
        public DateTime UpdatedOn { get; set; }

        [JsonIgnore]
        internal int GroupId { get; set; }

        public void Dispose()
        {
        }

        /// <summary>
        /// These header values are excluded from JSON and exist only in memory.
        /// </summary>
        [JsonIgnore]
        internal bool IsMiddleHeader { get; set; }

        [JsonIgnore]
        internal string LeftHeaderText { get; set; }

        [JsonIgnore]
        internal string RightHeaderText { get; set; }
    }

}
