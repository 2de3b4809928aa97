/*
 * Feeds a spinner with the BooruProfile list of a SettingsViewModel, drawing each profile as an
 * icon beside its name. The constructor subscribes to the collection and replays it as one Add, so
 * BindingHelper can fill the per-profile Binding list; GetDropDownView builds each binding's views
 * once and reuses them afterwards. The closed spinner instead reuses one shared displayBinding,
 * which is pointed at whichever position is requested. A static table maps BooruProfile property
 * names to repaint actions, and BooruProfile_PropertyChanged runs the matching action on the UI
 * thread through the Activity. EnforceUpdate and the finalizer replay the collection as a Remove
 * to release the bindings.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Bumptech.Glide;
using BooruNav.Android.PlatformUtils;
using BooruNav.Services;
using BooruNav.ViewModels;
using DalbeNia.BooruClient.Models.Settings;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Helpers;
using DalbeNia.Emvvm.Interfaces;
using DalbeNia.Emvvm.Services;

namespace BooruNav.Android.Adapters;

/// <summary>
///     The Adapter used for Profiles.
/// </summary>
[Register("com.dalbenia.BooruNav.Android.Adapters.ProfileSpinnerAdapter")]
internal class ProfileSpinnerAdapter : ArrayAdapter
{
    /// <summary>
    ///     The method to run when a given BooruProfile changes.
    /// </summary>
    private static readonly Dictionary<string, Action<Binding>> listeningBooruProfileProperties = new();

    /// <summary>
    ///     The Context this Adapter is in.
    /// </summary>
    private readonly Context context;
    
    /// <summary>
    ///     The list of Bindings between a BooruProfile and it's View.
    /// </summary>
    private readonly List<Binding> bindings = new();

    /// <summary>
    ///     The Activity this Adapter is in.
    /// </summary>
    private readonly Activity activity;

    /// <summary>
    ///     The items shown in this <see cref="SpinnerAdapter" />
    /// </summary>
    private ObservableCollection<BooruProfile>? items;

    /// <summary>
    ///     The ViewModel of the Settings page.
    /// </summary>
    private SettingsViewModel viewModel;

    /// <summary>
    ///     The required Constructor, passes the job to <see cref="ArrayAdapter" />
    /// </summary>
    /// <param name="a"></param>
    /// <param name="b"></param>
    public ProfileSpinnerAdapter(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
    {
    }

    /// <summary>
    ///     Creates a new instance of <see cref="ProfileSpinnerAdapter" />
    /// </summary>
    /// <param name="activity"></param>
    /// <param name="context"></param>
    /// <param name="viewModel"></param>
    public ProfileSpinnerAdapter(Activity? activity, Context context, SettingsViewModel viewModel) :
        base(context, global::Android.Resource.Layout.SimpleSpinnerDropDownItem)
    {
        this.activity = activity; 
        this.context = context;
        this.viewModel = viewModel;
        
        // Must be set before the replay below, because Items_CollectionChanged reads the items
        // field rather than the event sender.
        items = viewModel.BooruProfiles;
        items.CollectionChanged += Items_CollectionChanged;
        
        // Replays every existing profile as one Add so bindings exist for them before the
        // drop-down is first opened; the NotifyDataSetChanged call inside also refreshes the
        // spinner.
        Items_CollectionChanged(null, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, items));
            
        // Fills the shared repaint table only on the first construction; later adapters find it
        // already populated.
        RegisterBooruProfileBindingsActions();
    }

    /// <summary>
    ///     Releases the bindings and stops listening to the items.
    /// </summary>
    ~ProfileSpinnerAdapter()
    {
        // Only the JNI constructor leaves items null; such an instance never subscribed, so there
        // is nothing to release.
        if (items == null)
        {
            return;
        }

        // Captured into a local so the queued closure keeps the collection this adapter actually
        // subscribed to.
        var oldItems = items;

        // Replaying the items as a Remove lets the binding helper drop and dispose the bindings
        // on the UI thread.
        Marshaller.MarshalTask(() => { Items_CollectionChanged(null, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, oldItems)); }, activity);
        
        // Detaches from the collection so later changes no longer reach this adapter.
        oldItems.CollectionChanged -= Items_CollectionChanged;
    }

    /// <summary>
    ///     Update every visible item.
    /// </summary>
    public void EnforceUpdate()
    {
        // The Remove replay must run while items still holds the old collection, because
        // Items_CollectionChanged hands the items field to the binding helper. The method assumes
        // the view-model constructor was used, since items is dereferenced with !.
        Items_CollectionChanged(null, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, items));
        
        items!.CollectionChanged -= Items_CollectionChanged;
        // Re-reads the property, which may now return a different collection instance than the one
        // subscribed before.
        items = viewModel.BooruProfiles;
        items.CollectionChanged += Items_CollectionChanged;
        
        // Replaying the current list as an Add lets bindings be created for today's profiles and
        // refreshes the spinner.
        Items_CollectionChanged(null, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, items));
    }

    /// <summary>
    ///     Upon Items changing.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Items_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // The helper receives the collection, the change, the shared bindings list and
        // BooruProfile_PropertyChanged as the handler for profile property changes.
        BindingHelper.UpdateBindingsFor(items!, e, bindings, BooruProfile_PropertyChanged);

        try
        {
            // Any exception from the refresh is swallowed, so a collection change never fails
            // inside this handler.
            NotifyDataSetChanged();
        }
        catch (Exception) { }
        
    }

    /// <summary>
    ///     The method to register what method is to be called upon a certain property of a BooruProfile changing.
    /// </summary>
    private static void RegisterBooruProfileBindingsActions()
    {
        // The table is static and Dictionary.Add throws on a duplicate key, so it is filled only
        // by the first adapter constructed; every later instance shares the same actions.
        if (!listeningBooruProfileProperties.Any())
        {
            // Each action updates only the views of the Binding it receives, so the same action
            // serves the shared displayBinding and every drop-down binding alike.
            listeningBooruProfileProperties.Add(nameof(BooruProfile.Name),
                binding => { binding.TextView.Text = binding.BooruProfile.Name; });

            listeningBooruProfileProperties.Add(nameof(BooruProfile.FavIcoUri), binding =>
            {
                // Blank profiles only get a transparent icon background: no image load, no filter
                // change and no favicon fetch.
                if (binding.BooruProfile.IsBlank)
                { 
                    binding.ImageView.SetBackgroundColor(Color.Transparent);
                    return;
                }
                
                // Command entries are told apart only by FavIcoBackgroundColor, which also tints
                // the icon through the SrcIn filter.
                if (binding.BooruProfile.IsCommand)
                {
                    binding.ImageView.SetColorFilter(binding.BooruProfile.FavIcoBackgroundColor,
                        PorterDuff.Mode.SrcIn);

                    // Colors are compared as packed ARGB integers: LightBlue loads the add-profile
                    // drawable, Goldenrod the copy drawable and DarkSalmon the delete drawable.
                    if (binding.BooruProfile.FavIcoBackgroundColor.ToArgb() == Color.LightBlue.ToArgb())
                    {
                        Glide.With(binding.ImageView)
                            .Load(Resource.Drawable.Icon_ProfileAdd_Color)
                            .Into(binding.ImageView);
                        
                        return;
                    }
                    
                    if (binding.BooruProfile.FavIcoBackgroundColor.ToArgb() == Color.Goldenrod.ToArgb())
                    {
                        Glide.With(binding.ImageView)
                            .Load(Resource.Drawable.Icon_ProfileCopy_Color)
                            .Into(binding.ImageView);
                        
                        return;
                    } 
                    
                    if (binding.BooruProfile.FavIcoBackgroundColor.ToArgb() == Color.DarkSalmon.ToArgb())
                    {
                        Glide.With(binding.ImageView)
                            .Load(Resource.Drawable.Icon_ProfileDelete_Color)
                            .Into(binding.ImageView);
                        
                        return;
                    }

                    // A command in any other color only gets that color as its background and
                    // loads no drawable.
                    binding.ImageView.SetBackgroundColor(binding.BooruProfile.FavIcoBackgroundColor);
                    
                    return;
                }
                
                // The filter is cleared because the shared displayBinding may still carry the tint
                // of a command profile shown earlier in the same ImageView.
                binding.ImageView.ClearColorFilter();
                
                if (binding.BooruProfile.HasFavIco)
                {
                    // The stored background color sits behind the favicon image.
                    binding.ImageView.SetBackgroundColor(binding.BooruProfile.FavIcoBackgroundColor);
                    
                    var favIcoFile = new Java.IO.File(binding.BooruProfile.FavIcoUri.AbsolutePath);
                 
                    // A missing file falls through to the fetch attempt below, with the background
                    // set but the previous image left in place.
                    if (favIcoFile.Exists())
                    {
                        Glide.With(binding.ImageView)
                            .Load(favIcoFile)
                            .Into(binding.ImageView);
                        return;
                    }
                }
                else
                {
                    // Without a favicon, the icon becomes a plain accent-colored square, and any
                    // image Glide had placed there is cleared.
                    binding.ImageView.SetBackgroundColor(ThemeManager.CurrentTheme.WitheredAccentColor);

                    Glide.With(binding.ImageView).Clear(binding.ImageView);
                }

                // The fetch starts only once per profile. Its task is not awaited, so this action
                // returns at once; if the fetch raises a FavIcoUri change while this adapter is
                // listening, the action runs again through BooruProfile_PropertyChanged.
                if (!binding.BooruProfile.TriedFetchingFavico)
                {
                    binding.BooruProfile.TryFetchFavIco().ConfigureAwait(false);
                }
            });
        }
    }
    
    /// <summary>
    ///     Calls the proper method to update a visible BooruProfile.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void BooruProfile_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Properties without an entry in the table are ignored.
        if (listeningBooruProfileProperties.TryGetValue(e.PropertyName, out var value))
        {
            // Matches by reference. displayBinding is not in this list, so only drop-down views
            // are updated here, and the closed spinner catches up on its next GetView.
            var binding = bindings.Find(x => x.BooruProfile == sender);
            
            // CanBeUsed stays false until GetDropDownView has built that binding's views, so
            // profiles never shown in the drop-down are skipped.
            if (binding != null && binding.CanBeUsed())
            {
                // Views must be touched on the UI thread, so the repaint is marshalled through the
                // activity.
                Marshaller.MarshalTask(() => { value.Invoke(binding); }, activity);
            }
        }
    }
    
    /// <summary>
    ///     How many Items are in this Adapter.
    /// </summary>
    public override int Count => items!.Count;
    
    
    /// <summary>
    ///     The Item at a given position.
    /// </summary>
    /// <param name="position"></param>
    /// <returns></returns>
    public override Java.Lang.Object GetItem(int position)
    {
        // Returns the position itself, converted to a Java object, so callers get the index rather
        // than a BooruProfile.
        return position;
    }

    /// <summary>
    ///     The given Position.
    /// </summary>
    /// <param name="position"></param>
    /// <returns></returns>
    public override long GetItemId(int position)
    {
        // The position doubles as the ID, so a profile's ID changes when profiles are inserted or
        // removed before it.
        return position;
    }

    /// <summary>
    ///     The Binding used for displaying the current item.
    /// </summary>
    private readonly Binding displayBinding = new();

    /// <summary>
    ///     The View for the given Position.
    /// </summary>
    /// <param name="position"></param>
    /// <param name="convertView"></param>
    /// <param name="parent"></param>
    /// <returns></returns>
    public override View GetView(int position, View convertView, ViewGroup parent)
    {
        // convertView is ignored; the closed spinner always draws into displayBinding's layout.
        var booruProfile = items![position];

        // The shared binding is pointed at this position's profile on every call, so it always
        // holds the profile last drawn in the closed spinner. GetDropDownView relies on that to
        // choose which row to highlight.
        displayBinding.BoundItem = booruProfile;

        // NeedsView is true only on the first call, before any view exists; every later call takes
        // the reuse branch below.
        if (displayBinding != null && displayBinding.NeedsView())
        {
            var relativeLayout = new RelativeLayout(context)
            {
                LayoutParameters = new AbsListView.LayoutParams(ViewGroup.LayoutParams.MatchParent,
                    ViewGroup.LayoutParams.WrapContent)
            };

            relativeLayout.SetPadding(0, PlatformUtils.ComplexUnitTypeHelper.SpToPx(activity, 4),0, PlatformUtils.ComplexUnitTypeHelper.SpToPx(activity, 4));

            // The icon needs a fixed Id because the text view is placed RightOf it.
            var icon = new ImageView(context)
            {
                Id = Resource.Id.ProfileSpinnerAdapter_IconId
            };

            // A 16 sp square icon at the start edge, with 8 sp between it and the text.
            var iconLayoutParameters =
                new RelativeLayout.LayoutParams(PlatformUtils.ComplexUnitTypeHelper.SpToPx(activity, 16),
                    PlatformUtils.ComplexUnitTypeHelper.SpToPx(activity, 16));

            iconLayoutParameters.AddRule(LayoutRules.AlignParentStart);
            iconLayoutParameters.AddRule(LayoutRules.CenterVertical);
            iconLayoutParameters.RightMargin = PlatformUtils.ComplexUnitTypeHelper.SpToPx(activity, 8);

            icon.LayoutParameters = iconLayoutParameters;

            relativeLayout.AddView(icon);

            var textView = new TextView(context);

            var layoutParameters =
                new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent,
                    ViewGroup.LayoutParams.WrapContent);

            // Positioning depends on the icon Id set above; without it, the rule would have no
            // anchor.
            layoutParameters.AddRule(LayoutRules.RightOf, icon.Id);
            layoutParameters.AddRule(LayoutRules.CenterVertical);

            textView.LayoutParameters = layoutParameters;

            textView.SetTextColor(Color.White);
            textView.Text = displayBinding.BooruProfile.Name;
            textView.SetTextSize(ComplexUnitType.Sp, 18);

            relativeLayout.AddView(textView);

            // Setting all four members makes CanBeUsed true and NeedsView false for this binding
            // from now on.
            displayBinding.Activity = activity;
            displayBinding.Layout = relativeLayout;
            displayBinding.TextView = textView;
            displayBinding.ImageView = icon;

            // Running every table action paints the name and icon for the current profile.
            foreach (var value in listeningBooruProfileProperties.Values)
            {
                value.Invoke(displayBinding);
            }

            return relativeLayout;
        }

        // Reuse path that repaints one RelativeLayout for the new profile. For example, after
        // position 0 was shown, GetView(2) reruns the Name and FavIcoUri actions, so that same
        // layout now shows profile 2's name and icon.
        if (displayBinding != null)
        {
            foreach (var value in listeningBooruProfileProperties.Values)
            {
                value.Invoke(displayBinding);
            }

            return displayBinding.Layout;
        }

        return null;
    }

    /// <summary>
    ///     Upon changing the Dropdown View.
    /// </summary>
    /// <param name="position"></param>
    /// <param name="convertView"></param>
    /// <param name="parent"></param>
    /// <returns></returns>
    public override View GetDropDownView(int position, View convertView, ViewGroup parent)
    {
        // convertView is ignored; each profile keeps its own layout cached in its binding.
        var booruProfile = items![position];

        // If no binding matches this profile, the method falls through to return null.
        var binding = bindings.Find(x => x.BooruProfile == booruProfile);

        // A binding's views are built the first time it appears in the drop-down and are cached
        // for later calls.
        if (binding != null && binding.NeedsView())
        {
            var relativeLayout = new RelativeLayout(context)
            {
                LayoutParameters = new AbsListView.LayoutParams(ViewGroup.LayoutParams.MatchParent,
                    ViewGroup.LayoutParams.WrapContent)
            };

            relativeLayout.SetPadding(0, PlatformUtils.ComplexUnitTypeHelper.SpToPx(activity, 4),0, PlatformUtils.ComplexUnitTypeHelper.SpToPx(activity, 4));

            var icon = new ImageView(context)
            {
                Id = Resource.Id.ProfileSpinnerAdapter_IconId
            };

            var iconLayoutParameters =
                new RelativeLayout.LayoutParams(PlatformUtils.ComplexUnitTypeHelper.SpToPx(activity, 16),
                    PlatformUtils.ComplexUnitTypeHelper.SpToPx(activity, 16));

            iconLayoutParameters.AddRule(LayoutRules.AlignParentStart);
            iconLayoutParameters.AddRule(LayoutRules.CenterVertical);
            iconLayoutParameters.RightMargin = PlatformUtils.ComplexUnitTypeHelper.SpToPx(activity, 8);

            icon.LayoutParameters = iconLayoutParameters;

            relativeLayout.AddView(icon);

            var textView = new TextView(context);

            var layoutParameters =
                new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent,
                    ViewGroup.LayoutParams.WrapContent);

            layoutParameters.AddRule(LayoutRules.RightOf, icon.Id);
            layoutParameters.AddRule(LayoutRules.CenterVertical);

            textView.LayoutParameters = layoutParameters;

            textView.SetTextColor(Color.White);
            textView.Text = binding.BooruProfile.Name;
            textView.SetTextSize(ComplexUnitType.Sp, 18);

            relativeLayout.AddView(textView);

            binding.Activity = activity;
            binding.Layout = relativeLayout;
            binding.TextView = textView;
            binding.ImageView = icon;

            foreach (var value in listeningBooruProfileProperties.Values)
            {
                value.Invoke(binding);
            }

            // The row whose profile is currently shown in the closed spinner gets the theme
            // highlight; every other row is transparent.
            binding.Layout.SetBackgroundColor(binding.BooruProfile == displayBinding?.BooruProfile ? ThemeManager.CurrentTheme.BackgroundHighlightColor : Color.Transparent);
            
            return relativeLayout;
        }

        if (binding != null)
        {
            // The highlight is reapplied on reuse because the closed spinner may now show a
            // different profile.
            binding.Layout.SetBackgroundColor(binding.BooruProfile == displayBinding?.BooruProfile ? ThemeManager.CurrentTheme.BackgroundHighlightColor : Color.Transparent);

            return binding.Layout;
        }

        return null;
    }
    
    /// <summary>
    ///     A class to contain the view and variables required for displaying a BooruProfile
    /// </summary>
    private class Binding : IUIBinding
    {
        internal Activity? Activity { get; set; }
        
        public BooruProfile? BooruProfile { get; set; }

        /// <summary>
        /// Exposes the profile as the ObservableObject the binding interface expects; assigning
        /// anything other than a BooruProfile or null throws InvalidCastException.
        /// </summary>
        public ObservableObject? BoundItem { get => BooruProfile; set => BooruProfile = (BooruProfile)value!; }
        
        public bool IsBound => BoundItem != null;
        
        public RelativeLayout? Layout;
        public TextView? TextView;
        public ImageView? ImageView;

        /// <summary>
        /// True only once the activity and all three views are set, meaning a repaint action can
        /// safely run against this binding.
        /// </summary>
        public bool CanBeUsed()
            => Activity != null &&
               BooruProfile != null &&
               Layout != null &&
               TextView != null &&
               ImageView != null;

        /// <summary>
        /// True for a bound profile whose views were never built; a binding with only some members
        /// set satisfies neither this check nor CanBeUsed.
        /// </summary>
        public bool NeedsView()
            => BooruProfile != null &&
               Activity == null &&
               Layout == null &&
               TextView == null &&
               ImageView == null;

        /// <summary>
        /// Identity comparison, so an equal but distinct profile object is not considered owned.
        /// </summary>
        public bool OwnsObject(object obj)
            => ReferenceEquals(obj, BooruProfile);

        /// <summary>
        ///     Clear all items from this binging.
        /// </summary>
        public void Dispose()
        {
            // Disposes the Java views first, then drops the references; Activity is left as it
            // was.
            Layout?.Dispose();
            TextView?.Dispose();
            ImageView?.Dispose();

            BooruProfile = null;
            Layout = null;
            TextView = null;
            ImageView = null;
        }
    }
}
