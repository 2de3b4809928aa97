/*
 * Binds a news screen's views to a NewsViewModel, showing a news list and a support panel with a
 * funding progress bar, thanks text and message text. DoBind looks up the views, wires the
 * RecyclerView to a NewsItemAdapter, replays the watched properties once so the views match the
 * current state, and then subscribes to property changes. Both watched properties run the same
 * refresh, which changes the views only once news has been fetched. The retry button asks the news
 * manager to fetch again, and the result comes back through those same property changes. DoUnbind
 * detaches the handlers and disposes the held views.
 */
using System.ComponentModel;
using Android.Content.Res;
using BooruNav.Android.Adapters;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using DalbeNia.Common.Helpers;
using DalbeNia.Emvvm.Binders;
using BooruNav.Android.PlatformUtils;
using BooruNav.Helpers;
using BooruNav.ViewModels;
using DalbeNia.Common.Models.Enums;
using DalbeNia.Emvvm.Commands;
using static BooruNav.Helpers.TinyLocator;
using Android.Graphics.Drawables.Shapes;
using DalbeNia.Common.Models;
using System.Runtime.CompilerServices;
using AndroidX.Core.Content;
using AndroidX.Core.Content.Resources;
using DalbeNia.Common.Models.BooruApi.NormalizedRepresentations;
using AndroidBitmap = Android.Graphics.Bitmap;
using ColorHelper = DalbeNia.Common.Helpers.ColorHelper;
using DalbeNia.Common.Models.BooruApi;
using Android.Runtime;
using ExoPlayerLogger = Com.Google.Android.Exoplayer2.Util.Log;
using Google.Android.Material.BottomSheet;
using Microsoft.Maui.ApplicationModel;
using Android.Content;

namespace BooruNav.Android.Binders
{
	internal class NewsViewModelBinder : SimpleViewModelBinder<NewsViewModel>
	{
		private RelativeLayout rlSupportRequest;
		private LinearLayout llPatreon;
		private TextView tvPatreonPleaseHelpUs;
		private TextView tvPatreonSpecialMessage;
		private TextView tvPatreonSpecialThanks;
		private TextView tvPatreonProgressText;
		private TextView tvCurrentVersion;
		private TextView tvPatreonProgressPercentageText;
		private TextView tvPlayStoreHelpUs;
		private TextView tvPlayStore;
		private ProgressBar pbPatreonProgressBar;
		/// <summary>
		/// Internal rather than private, so other code in the assembly can reach the adapter; the
		/// adapter is given this binder when it is bound.
		/// </summary>
		internal NewsItemAdapter newsItemsAdapter;
		private LinearLayoutManager linearLayoutManager;
		private AndroidX.Core.Widget.NestedScrollView nsvContent;
		internal RecyclerView rvNewsItems;
		private Button btnBecomeAPatron;
		private Button btnRetryConnect;

		private void OverrideTheme()
		{
			// Only the two image ids and the patron button are themed; every other view the helper
			// can take is passed as null.
			ThemeHelper.ApplyThemeTo(Activity, new[] { Resource.Id.imageView214, Resource.Id.imageView205 },
					null, null, null, null, null, null, null, new[] { btnBecomeAPatron }, false);
		}

		protected override void DoBind()
		{
			rlSupportRequest = Activity.FindViewById<RelativeLayout>(Resource.Id.rlSupportRequest);
			llPatreon = Activity.FindViewById<LinearLayout>(Resource.Id.llPatreon);
			tvPatreonPleaseHelpUs = Activity.FindViewById<TextView>(Resource.Id.tvPatreonPleaseHelpUs);
			tvPatreonSpecialMessage = Activity.FindViewById<TextView>(Resource.Id.tvPatreonSpecialMessage);
			tvPatreonSpecialThanks = Activity.FindViewById<TextView>(Resource.Id.tvPatreonSpecialThanks);
			tvPatreonProgressText = Activity.FindViewById<TextView>(Resource.Id.tvPatreonProgressText);
			tvPatreonProgressPercentageText = Activity.FindViewById<TextView>(Resource.Id.tvPatreonProgressPercentageText);
			tvPlayStoreHelpUs = Activity.FindViewById<TextView>(Resource.Id.tvPlayStoreHelpUs);
			tvPlayStore = Activity.FindViewById<TextView>(Resource.Id.tvPlayStore);
			pbPatreonProgressBar = Activity.FindViewById<ProgressBar>(Resource.Id.pbPatreonProgressBar);
			tvCurrentVersion = Activity.FindViewById<TextView>(Resource.Id.tvCurrentVersion);
			rvNewsItems = Activity.FindViewById<RecyclerView>(Resource.Id.rvNewsItems);
			btnBecomeAPatron = Activity.FindViewById<Button>(Resource.Id.btnBecomeAPatron);
			btnRetryConnect = Activity.FindViewById<Button>(Resource.Id.btnRetry);

			// Auto-measure is on and the size is not fixed, because the list's own size depends
			// on its items. Nested scrolling is off so the enclosing scroll view handles
			// scrolling.
			linearLayoutManager = new LinearLayoutManager(Activity, LinearLayoutManager.Vertical, false)
			{
				AutoMeasureEnabled = true
			};
			rvNewsItems.SetLayoutManager(linearLayoutManager);
			rvNewsItems.HasFixedSize = false;
			newsItemsAdapter = new NewsItemAdapter()
			{
				HasStableIds = false
			};
			// The adapter is bound before it is attached to the RecyclerView, so it already has
			// its view model when the list first asks it for items.
			newsItemsAdapter.BindTo(Activity, Context, ViewModel, this);
			rvNewsItems.SetAdapter(newsItemsAdapter);
			rvNewsItems.NestedScrollingEnabled = false;

			// Replaying each watched property before subscribing brings the views up to date with
			// state that was set before this binder existed.
			foreach (string vmPropertyName in listeningViewModelProperties)
				ViewModel_PropertyChanged(ViewModel, new PropertyChangedEventArgs(vmPropertyName));
			ViewModel.PropertyChanged += ViewModel_PropertyChanged;

			// The layout's own text is the format string, so it needs a {0} placeholder for the
			// version to appear.
			tvCurrentVersion.Text = string.Format(tvCurrentVersion.Text, State.AppInfo.AppVersion);

			btnBecomeAPatron.Click += LlPatreon_Click;
			llPatreon.Click += LlPatreon_Click;
			btnRetryConnect.Click += BtnRetryConnect_Click;

			OverrideTheme();
		}

		protected override void DoUnbind()
		{
			// The base unbind runs before the handlers are removed and the views are disposed
			// here.
			base.DoUnbind();
			btnBecomeAPatron.Click -= LlPatreon_Click;
			llPatreon.Click -= LlPatreon_Click;
			btnRetryConnect.Click -= BtnRetryConnect_Click;
			ViewModel.PropertyChanged -= ViewModel_PropertyChanged;

			GCHelper.DisposeAndSetNull(ref rlSupportRequest);
			GCHelper.DisposeAndSetNull(ref llPatreon);
			GCHelper.DisposeAndSetNull(ref tvPatreonPleaseHelpUs);
			GCHelper.DisposeAndSetNull(ref tvPatreonSpecialMessage);
			GCHelper.DisposeAndSetNull(ref tvPatreonSpecialThanks);
			GCHelper.DisposeAndSetNull(ref tvPatreonProgressText);
			GCHelper.DisposeAndSetNull(ref tvPatreonProgressPercentageText);
			GCHelper.DisposeAndSetNull(ref tvPlayStoreHelpUs);
			GCHelper.DisposeAndSetNull(ref tvPlayStore);
			GCHelper.DisposeAndSetNull(ref pbPatreonProgressBar);
			GCHelper.DisposeAndSetNull(ref tvCurrentVersion);
			GCHelper.DisposeAndSetNull(ref nsvContent);
			GCHelper.DisposeAndSetNull(ref rvNewsItems);
			GCHelper.DisposeAndSetNull(ref btnBecomeAPatron);
			GCHelper.DisposeAndSetNull(ref newsItemsAdapter);
			GCHelper.DisposeAndSetNull(ref linearLayoutManager);
		}

		private void LlPatreon_Click(object sender, EventArgs e)
		{
			// The returned task is not awaited, so the click handler returns at once while the
			// browser opens.
			Browser.OpenAsync("https://patreon.com/examplecreator").ConfigureAwait(false);
		}

		private void BtnRetryConnect_Click(object sender, EventArgs e)
		{
			// Nothing is updated here; the outcome reaches the screen through NewsFetched or
			// FailedToFetchNews changing on the view model.
			State.NewsManager.FetchNews();
		}

		protected override void DoEnforceUpdate()
		{
			base.DoEnforceUpdate();
			// Runs the property handler once for each watched name, so a forced update redraws the
			// same state that a property change would.
			InvokeUpdate(DoViewModel_PropertyChanged, listeningViewModelProperties);
		}

		protected override void DoViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				// Both names share one branch, and it reads NewsFetched itself, so a failure
				// notice changes nothing on screen while news is still not fetched.
				case nameof(NewsViewModel.NewsFetched):
				case nameof(NewsViewModel.FailedToFetchNews):
					if (ViewModel.NewsFetched)
					{
						if (ViewModel.PatreonProgressAvailable)
						{
							// The bar is restyled only when a colour is supplied; without one it
							// keeps its existing drawable, and only its value and text change.
							if (ViewModel.PatreonProgressBarColor.HasValue)
							{
								tvPatreonProgressPercentageText.Text = ViewModel.PatreonProgressPercentageText;
								tvPatreonProgressPercentageText.SetTextColor(ColorHelper.GetPlatformColor(ViewModel.PatreonProgressBarColor.Value));
								LinearLayout.LayoutParams pcbLayoutParams = (LinearLayout.LayoutParams)pbPatreonProgressBar.LayoutParameters;
								// 4 dp is converted to pixels for the current display; at a
								// density of 2.0 this gives a height of 8 px and a bottom margin
								// of 8 px.
								pcbLayoutParams.Height = (int)TypedValue.ApplyDimension(ComplexUnitType.Dip, 4, Activity.Resources.DisplayMetrics);
								pcbLayoutParams.BottomMargin = pcbLayoutParams.Height;
								pbPatreonProgressBar.LayoutParameters = pcbLayoutParams;
								// Mutate gives this bar its own drawable state, so recolouring its
								// layers does not alter other users of the same resource.
								LayerDrawable drawable = (LayerDrawable)ResourcesCompat.GetDrawable(Activity.Resources, Resource.Drawable.progress_background_full_perc, null).Mutate();
								UI.SetDrawableColor(drawable.FindDrawableByLayerId(global::Android.Resource.Id.Progress), ColorHelper.GetPlatformColor(ViewModel.PatreonProgressBarColor.Value));
								// The secondary layer is dark grey mixed with fully transparent
								// black at 0.5, and the background is the bar colour mixed the
								// same way, giving a lighter track under the progress.
								UI.SetDrawableColor(drawable.FindDrawableByLayerId(global::Android.Resource.Id.SecondaryProgress), ColorHelper.BlendColors(Color.Argb(255, 48, 48, 48), Color.Argb(0, 0, 0, 0), 0.5));
								UI.SetDrawableColor(drawable.FindDrawableByLayerId(global::Android.Resource.Id.Background),
									ColorHelper.BlendColors(ColorHelper.GetPlatformColor(ViewModel.PatreonProgressBarColor.Value), Color.Argb(0, 0, 0, 0), 0.5));
								pbPatreonProgressBar.ProgressDrawable = drawable;
							}
							pbPatreonProgressBar.Max = 100;
							// The overload that takes an animate flag exists only from API 24; it
							// animates unless the bar is full, so a 100 value is set without
							// animation.
							if ((int)Build.VERSION.SdkInt >= 24)
								pbPatreonProgressBar.SetProgress(ViewModel.PatreonProgressPercentage, ViewModel.PatreonProgressPercentage < 100);
							else
								pbPatreonProgressBar.Progress = ViewModel.PatreonProgressPercentage;
							tvPatreonProgressText.Text = ViewModel.PatreonProgressText;
						}
						// Texts are replaced only when non-null, and the visibility lines below
						// hide any label whose value is null.
						if (ViewModel.PatreonSpecialThanks != null)
							tvPatreonSpecialThanks.Text = ViewModel.PatreonSpecialThanks;
						if (ViewModel.PatreonSpecialThanksColor.HasValue)
							tvPatreonSpecialThanks.SetTextColor(ColorHelper.GetPlatformColor(ViewModel.PatreonSpecialThanksColor.Value));
						if (ViewModel.PatreonSpecialMessage != null)
							tvPatreonSpecialMessage.Text = ViewModel.PatreonSpecialMessage;
						if (ViewModel.PatreonSpecialMessageColor.HasValue)
							tvPatreonSpecialMessage.SetTextColor(ColorHelper.GetPlatformColor(ViewModel.PatreonSpecialMessageColor.Value));

						// The support panel shows only when progress data is available; the plea
						// text and patron button are always hidden once news has arrived.
						rlSupportRequest.Visibility = ViewModel.PatreonProgressAvailable ? ViewStates.Visible : ViewStates.Gone;
						llPatreon.Visibility = ViewModel.PatreonProgressAvailable ? ViewStates.Visible : ViewStates.Gone;
						tvPatreonPleaseHelpUs.Visibility = ViewStates.Gone;
						btnBecomeAPatron.Visibility = ViewStates.Gone;
						tvPlayStoreHelpUs.Visibility = ViewStates.Visible;
						// The store text is shown only when there is no thanks text, so at most
						// one of the two appears.
						tvPlayStore.Visibility = ViewModel.PatreonSpecialThanks == null ? ViewStates.Visible : ViewStates.Gone;
						tvPatreonSpecialMessage.Visibility = ViewModel.PatreonSpecialMessage != null ? ViewStates.Visible : ViewStates.Gone;
						tvPatreonSpecialThanks.Visibility = ViewModel.PatreonSpecialThanks != null ? ViewStates.Visible : ViewStates.Gone;
					}
					break;
			}
		}

		/// <summary>
		/// The names this binder reacts to, used by DoBind for the initial replay and by
		/// DoEnforceUpdate.
		/// </summary>
		private static readonly string[] listeningViewModelProperties = { nameof(NewsViewModel.NewsFetched), nameof(NewsViewModel.FailedToFetchNews), };
	}
}
