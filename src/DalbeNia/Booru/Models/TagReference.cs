/*
 * Models one search tag whose JSON form is its composite text, where a leading minus marks a
 * blacklisted tag, plus its TagType flags. Setting CompositeText splits off the minus into
 * IsBlacklisted and Text, and equality and hashing use the composite text with ordinal comparison.
 * DeterminantTagType reduces the Type flags to one category, checked against the tag types the
 * current API handler supports, and caches the result until Type or the supported set changes. The
 * color and thickness properties derive from that category and from selection, and UpdateData
 * re-raises their notifications when either changes.
 */
using System;
using DalbeNia.Booru.Enums;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;
using DalbeNia.Emvvm.Base;
using Android.Graphics.Drawables;

namespace DalbeNia.Booru.Models
{
    /// <summary>
    /// A tag reference.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class TagReference : ObservableObject, IEquatable<TagReference>, IDisposable
    {
        #region Lifetime

        /// <summary>
        /// Creates an instance of the class
        /// </summary>
        public TagReference()
        {

        }

        /// <summary>
        /// Disposes the object
        /// </summary>
        public void Dispose()
        {
            // SuppressFinalize stops the finalizer from running Dispose(false) again after an
            // explicit dispose.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool disposed = false;
        /// <summary>
        /// Only records that disposal happened; a second call returns at once, whether it comes
        /// from Dispose or the finalizer.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (this.disposed)
                return;

            this.disposed = true;
        }
        ~TagReference()
        {
            Dispose(false);
        }
        #endregion

        #region Methods
        /// <summary>
        /// Cache pair for DeterminantTagType: the computed category and the supported-type set it
        /// was computed against, so a change of API handler or of its supported types forces a
        /// recompute.
        /// </summary>
        private TagType determinantExpectedTagTypes;
        private TagType determinantTagType;
        internal TagType DeterminantTagType
        {
            get
            {
                // Early exit that ignores the Selected bit: a tag typed Unknown or UnknownI, or an
                // API handler that is missing or whose SupportedTagTypes is Unknown, yields
                // Unknown without touching the cache.
                if (((Type & ~TagType.Selected) == TagType.Unknown || ((Type & ~TagType.Selected) == TagType.UnknownI)) || (BooruNav.State.BooruAPIHandler?.SupportedTagTypes is null or TagType.Unknown))
                    return TagType.Unknown;

                TagType supportedTagTypes = BooruNav.State.BooruAPIHandler?.SupportedTagTypes ?? TagType.Unknown;

                if (Type != TagType.Unknown)
                {
                    // Recompute when nothing is cached yet or the supported set differs from the
                    // cached one; otherwise the cached value is returned. If no branch below
                    // matches, determinantTagType keeps its previous value.
                    if (determinantTagType == TagType.Unknown || determinantExpectedTagTypes != supportedTagTypes)
                    {
                        determinantExpectedTagTypes = supportedTagTypes;

                        if ((Type & supportedTagTypes & TagType.Species) != 0)
                            determinantTagType = TagType.Species;
                        else if ((Type & supportedTagTypes & TagType.Character) != 0)
                            determinantTagType = TagType.Character;
                        else if ((Type & supportedTagTypes & TagType.Copyright) != 0)
                            determinantTagType = TagType.Copyright;
                        else if ((Type & supportedTagTypes & TagType.Artist) != 0)
                            determinantTagType = TagType.Artist;
                        else if ((Type & supportedTagTypes & TagType.General) != 0)
                            determinantTagType = TagType.General;
                        else if ((Type & TagType.Metadata) != 0)
                            determinantTagType = TagType.Metadata;
                        else if ((Type & TagType.Rating) != 0)
                            determinantTagType = TagType.Rating;
                    }
                }
                return determinantTagType;
            }
        }

        /// <summary>
        /// The Selected flag overrides the computed category.
        /// </summary>
        internal TagType SelectedOrDeterminantTagType
        {
            get
            {
                if ((this.Type & TagType.Selected) != 0)
                {
                    return TagType.Selected;
                }

                return DeterminantTagType;
            }
        }

        /// <summary>
        /// Gets the text of the reference.
        /// </summary>
        /// <returns>The composite text of the reference.</returns>
        public override string ToString()
        {
            // Returns the composite text of the tag.
            return this.CompositeText;
        }

        /// <summary>
        /// Hash and equality both use CompositeText, so tags with the same text but different
        /// blacklist state (foo and -foo) differ, while tags with different Type flags but the same
        /// text are equal. A null CompositeText hashes to 0.
        /// </summary>
        public override int GetHashCode()
        {
            return this.CompositeText?.GetHashCode() ?? 0;
        }

        /// <summary>
        /// Ordinal, case-sensitive comparison; other must not be null, since its CompositeText is
        /// read without a check.
        /// </summary>
        public bool Equals(TagReference other)
        {
            return string.Equals(this.CompositeText, other.CompositeText, StringComparison.Ordinal);
        }
        #endregion

        /// <summary>
        /// A tag counts as a separator purely by its TagHighlight value.
        /// </summary>
        internal bool IsTagSeparator
        {
            get
            {
                return this.TagHighlight == TagHighlight.Separator;
            }
        }

        /// <summary>
        /// Starts at -1 until a count is assigned.
        /// </summary>
        private int postsCount = -1;
        internal int PostsCount
        {
            get
            {
                return postsCount;
            }
            set
            {
                SetProperty(ref postsCount, value);
            }
        }

        private TagHighlight tagHighlight;
        public TagHighlight TagHighlight
        {
            get
            {
                return tagHighlight;
            }
            set
            {
                SetProperty(ref tagHighlight, value);
            }
        }

        private bool isReadOnly;
        public bool IsReadOnly
        {
            get
            {
                return isReadOnly;
            }
            set
            {
                SetProperty(ref isReadOnly, value);
            }
        }

        private bool isBlacklisted;
        public bool IsBlacklisted
        {
            get
            {
                return isBlacklisted;
            }
            set
            {
                // CompositeText depends on this flag, so its notification is raised too, but only
                // when the value actually changed.
                if (SetProperty(ref isBlacklisted, value))
                {
                    OnPropertyChanged(nameof(CompositeText));
                }
            }
        }

        private bool isSelected;
        public bool IsSelected
        {
            get
            {
                return isSelected;
            }
            set
            {
                // Selection changes the brushes and thicknesses, so UpdateData re-raises them.
                if (SetProperty(ref isSelected, value))
                {
                    UpdateData();
                }
            }
        }

        public bool IsHighlighted { get; set; }

        public bool IsDeleteHighlighted { get; set; }

        public bool IsBlacklistHighlighted { get; set; }

        private string text;
        public string Text
        {
            get
            {
                return text;
            }
            set
            {
                SetProperty(ref text, value);
            }
        }

        /// <summary>
        /// Raised together after a Type or selection change. Color-valued properties such as
        /// BackgroundColor, TextColor and BorderColor are not in this list, so bindings to them are
        /// not notified here.
        /// </summary>
        internal void UpdateData()
        {
            OnPropertyChanged(nameof(Type));
            OnPropertyChanged(nameof(BlacklistBrush));
            OnPropertyChanged(nameof(TextBrush));
            OnPropertyChanged(nameof(DeleteBrush));
            OnPropertyChanged(nameof(BorderBrush));
            OnPropertyChanged(nameof(BorderThickness));
            OnPropertyChanged(nameof(LeftInnerBorderThickness));
            OnPropertyChanged(nameof(RightInnerBorderThickness));
            OnPropertyChanged(nameof(NewTagBackgroundBrush));
            OnPropertyChanged(nameof(NewTextBackgroundBrush));
        }

        private TagType type;
        /// <summary>
        /// Serialized as y; DefaultValueHandling.Ignore omits it when it equals the enum's default
        /// value.
        /// </summary>
        [JsonProperty("y", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public TagType Type
        {
            get { return this.type; }
            set
            {
                if (SetProperty(ref type, value))
                {
                    // Clearing the cache makes the next DeterminantTagType read recompute the
                    // category from the new flags.
                    determinantTagType = TagType.Unknown;
                    UpdateData();
                }
            }
        }

        /// <summary>
        /// The JSON form of the tag under t, with the blacklist state folded into a leading minus.
        /// </summary>
        [JsonProperty("t")]
        public string CompositeText
        {
            get
            {
                if (this.IsBlacklisted)
                    return "-" + this.Text;
                else
                    return this.Text;
            }
            set
            {
                // Only one leading minus is stripped: -foo gives IsBlacklisted true and Text foo,
                // --foo gives Text -foo, and null gives IsBlacklisted false and Text null.
                // IsBlacklisted is set first, so its CompositeText notification fires before Text
                // changes.
                if (value?.StartsWith('-') == true)
                {
                    this.IsBlacklisted = true;
                    this.Text = value.Substring(1);
                }
                else
                {
                    this.IsBlacklisted = false;
                    this.Text = value;
                }
            }
        }

        private bool buttonsAreVisible;
        public bool ButtonsAreVisible
        {
            get
            {
                // Hidden whenever the tag is read-only, whatever was stored; the stored flag
                // itself is kept and still drives FontWeight.
                return !IsReadOnly && buttonsAreVisible;
            }
            set
            {
                if (SetProperty(ref buttonsAreVisible, value))
                {
                    // Only FontWeight is notified; a change of IsReadOnly raises no notification
                    // for ButtonsAreVisible.
                    OnPropertyChanged(nameof(FontWeight));
                }
            }
        }

        #region Colors

        /// <summary>
        /// Gets the color this item is supposed to show up in.
        /// </summary>
        private Android.Graphics.Color backgroundColor
        {
            get
            {
                // Maps DeterminantTagType to a fixed opaque color; Unknown, Rating and any
                // unlisted value share the first color. The category is recomputed or read from
                // cache on each access.
                switch (this.DeterminantTagType)
                {
                    case TagType.Unknown:
                    default:
                        return Android.Graphics.Color.Argb(255, 170, 170, 170);
                    case TagType.Metadata:
                        return Android.Graphics.Color.Argb(255, 180, 148, 24);
                    case TagType.General:
                        return Android.Graphics.Color.Argb(255, 0, 111, 250);
                    case TagType.Artist:
                        return Android.Graphics.Color.Argb(255, 170, 0, 0);
                    case TagType.Copyright:
                        return Android.Graphics.Color.Argb(255, 170, 0, 170);
                    case TagType.Character:
                        return Android.Graphics.Color.Argb(255, 0, 170, 0);
                    case TagType.Species:
                        return Android.Graphics.Color.Argb(255, 237, 93, 31);
                }
            }
        }

        public Android.Graphics.Color BackgroundColor
        {
            get
            {
                return backgroundColor;
            }
        }

        /// <summary>
        /// Blacklist, delete and border colors all equal the category color.
        /// </summary>
        public Android.Graphics.Color BlacklistColor
        {
            get
            {
                return backgroundColor;
            }
        }

        public Drawable BlacklistBrush
        {
            get
            {
                // Each read builds a new ColorDrawable, so callers get a fresh instance every
                // time.
                return new Android.Graphics.Drawables.ColorDrawable(backgroundColor);
            }
        }

        public Android.Graphics.Color TextColor
        {
            get
            {
                // Selected tags get the category color passed through ColorHelper.MultiplyAlpha
                // with factor 0.66; unselected tags are transparent. TextBrush,
                // NewTagBackgroundBrush and NewTextBackgroundBrush follow the same rule as
                // drawables.
                if (isSelected)
                {
                    return DalbeNia.Common.Helpers.ColorHelper.MultiplyAlpha(backgroundColor, 0.66);
                }
                else
                {
                    return Android.Graphics.Color.Transparent;
                }
            }
        }

        public Drawable TextBrush
        {
            get
            {
                if (isSelected)
                {
                    return new Android.Graphics.Drawables.ColorDrawable(DalbeNia.Common.Helpers.ColorHelper.MultiplyAlpha(backgroundColor, 0.66));
                }
                else
                {
                    return new Android.Graphics.Drawables.ColorDrawable(Android.Graphics.Color.Transparent);
                }
            }
        }

        public Drawable NewTagBackgroundBrush
        {
            get
            {
                if (isSelected)
                    return new Android.Graphics.Drawables.ColorDrawable(DalbeNia.Common.Helpers.ColorHelper.MultiplyAlpha(backgroundColor, 0.66));
                else
                    return new Android.Graphics.Drawables.ColorDrawable(Android.Graphics.Color.Transparent);
            }
        }

        public Drawable NewTextBackgroundBrush
        {
            get
            {
                if (isSelected)
                    return new Android.Graphics.Drawables.ColorDrawable(DalbeNia.Common.Helpers.ColorHelper.MultiplyAlpha(backgroundColor, 0.66));
                else
                    return new Android.Graphics.Drawables.ColorDrawable(Android.Graphics.Color.Transparent);
            }
        }

        public Android.Graphics.Color DeleteColor
        {
            get
            {
                return backgroundColor;
            }
        }

        public Drawable DeleteBrush
        {
            get
            {
                return new Android.Graphics.Drawables.ColorDrawable(backgroundColor);
            }
        }

        public Android.Graphics.Color BorderColor
        {
            get
            {
                return backgroundColor;
            }
        }

        public Drawable BorderBrush
        {
            get
            {
                return new Android.Graphics.Drawables.ColorDrawable(backgroundColor);
            }
        }


        public int BorderThickness
        {
            get
            {
                // Both branches return 2, so selection does not change the outer border.
                if (!isSelected)
                    return 2;
                else
                    return 2;
            }
        }


        public int LeftInnerBorderThickness
        {
            get
            {
                // Inner borders grow from 1 to 2 when selected, on both the left and the right.
                if (!isSelected)
                    return 1;
                else
                    return 2;
            }
        }


        public int RightInnerBorderThickness
        {
            get
            {
                if (!isSelected)
                    return 1;
                else
                    return 2;
            }
        }


        public int FontWeight
        {
            get
            {
                // Reads the stored field, not ButtonsAreVisible, so a read-only tag with buttons
                // set still gets weight 2.
                if (buttonsAreVisible)
                    return 2;
                else
                    return 1;
            }
        }
        #endregion
    }
}
