/*
 * Binds the device-sync settings screen to SettingsSyncViewModel in both directions. DoBind finds
 * the views, subscribes to the view model's PropertyChanged and replays every name in the
 * listened-for array so the screen starts from current values, then wires row clicks and switch
 * changes. DoUnbind detaches those handlers and releases each view. View model changes flow
 * through DoViewModel_PropertyChanged into text, colours, visibility and switch states, while
 * switch toggles write straight back into ViewModel.SyncSettings. When the whole SyncSettings
 * object changes, DoEnforceUpdate replays the array so every field is refreshed together.
 */
using System;
using System.ComponentModel;

using Android.Views;
using Android.Widget;

using AndroidX.Core.Content;

using BooruNav.Helpers;
using Android.Content;
using AndroidX.AppCompat.App;
using Android.Graphics.Drawables;
using AndroidX.Core.Graphics.Drawable;
using AndroidX.Core.Content;

namespace BooruNav.Android.Binders
{
    internal class SyncSettingsViewModelBinder : DalbeNia.Emvvm.Binders.SimpleViewModelBinder<ViewModels.SettingsSyncViewModel>
    {
        /// <summary>
        /// These names are replayed at bind time and by DoEnforceUpdate. nameof yields only the
        /// last identifier, so these are bare names such as "Name" or "SyncAppSettings", and
        /// DoViewModel_PropertyChanged matches on those bare strings. HasHint and MatchKind are not
        /// listed, so the hint row and its colours change only when those events are raised.
        /// </summary>
        private readonly static string[] listeningDeviceRegistrationRequestProperties = new string[]
        {
            nameof(ViewModel.SelectedItem.Name),
            nameof(ViewModel.SelectedItem.Key),
            nameof(ViewModel.SelectedItem.ManufacturerAndModel),
            nameof(ViewModel.SelectedItem.OperatingSystemAndVersion),
            nameof(ViewModel.SelectedItem.LastTimeSync),
            nameof(ViewModel.SelectedItem.HasSyncStatus),
            nameof(ViewModel.SelectedItem.SyncStatus),
            nameof(ViewModel.SyncSettings.SyncDeviceSettings),
            nameof(ViewModel.SyncSettings.SyncAppSettings),
            nameof(ViewModel.SyncSettings.SyncFavoritePosts)
        };
        /// <summary>
        /// Menu item for the screen's save action; the binder only stores it here and releases it
        /// at the end of DoUnbind.
        /// </summary>
        private IMenuItem actionSave;
        public IMenuItem ActionSave
        {
            get => actionSave;
            set
            {
                actionSave = value;
            }
        }

        /// <summary>
        /// Passes two image view ids and the three sync switches to ThemeHelper.ApplyThemeTo, with
        /// the other slots left null. It runs at the end of DoBind, after the switch fields have
        /// been looked up, because before that the switch array would contain nulls.
        /// </summary>
        private void OverrideTheme()
        {
            ThemeHelper.ApplyThemeTo(Activity,
                new int[] { Resource.Id.imageView226, Resource.Id.imageView259 },
                null, null, null, null,
                new Switch[] { swSyncAppSettings, swSyncDeviceSettings, swSyncFavoritePosts },
                null, null, null,
                false);
        }

        #region GetViews
        internal TextView tvSelect;
        internal TextView tvName;
        internal TextView tvManufacturerAndModel;
        internal TextView tvOperatingSystemAndVersion;

        internal LinearLayout llHint;
        internal ImageView ivHint;
        internal TextView tvMatchKind;
        internal TextView tvHint;
        internal TextView tvLastTimeSync;
        internal TextView tvSyncStatus;

        internal Button btnUnlinkDevice;

        /// <summary>
        /// Each rlSync row is paired with the switch of the same suffix: a click on the row flips
        /// that switch.
        /// </summary>
        internal RelativeLayout rlSyncDeviceSettings;
        internal Switch swSyncDeviceSettings;
        internal RelativeLayout rlSyncAppSettings;
        internal Switch swSyncAppSettings;
        internal RelativeLayout rlSyncFavoritePosts;
        internal Switch swSyncFavoritePosts;

        #endregion

        #region Binder Overrides
        /// <summary>
        /// Every view field is filled only by the FindViewById calls at the top of this method, so
        /// nothing that reads them may run before it.
        /// </summary>
        protected override void DoBind()
        {
            btnUnlinkDevice = Activity.FindViewById<Button>(Resource.Id.btnUnlinkDevice);
            ivHint = Activity.FindViewById<ImageView>(Resource.Id.ivHint);
            llHint = Activity.FindViewById<LinearLayout>(Resource.Id.llHint);
            rlSyncAppSettings = Activity.FindViewById<RelativeLayout>(Resource.Id.rlSyncAppSettings);
            rlSyncDeviceSettings = Activity.FindViewById<RelativeLayout>(Resource.Id.rlSyncDeviceSettings);
            rlSyncFavoritePosts = Activity.FindViewById<RelativeLayout>(Resource.Id.rlSyncFavoritePosts);
            swSyncAppSettings = Activity.FindViewById<Switch>(Resource.Id.swSyncAppSettings);
            swSyncDeviceSettings = Activity.FindViewById<Switch>(Resource.Id.swSyncDeviceSettings);
            swSyncFavoritePosts = Activity.FindViewById<Switch>(Resource.Id.swSyncFavoritePosts);
            tvHint = Activity.FindViewById<TextView>(Resource.Id.tvHint);
            tvLastTimeSync = Activity.FindViewById<TextView>(Resource.Id.tvLastTimeSync);
            tvManufacturerAndModel = Activity.FindViewById<TextView>(Resource.Id.tvManufacturerAndModel);
            tvMatchKind = Activity.FindViewById<TextView>(Resource.Id.tvMatchKind);
            tvName = Activity.FindViewById<TextView>(Resource.Id.tvName);
            tvOperatingSystemAndVersion = Activity.FindViewById<TextView>(Resource.Id.tvOperatingSystemAndVersion);
            tvSelect = Activity.FindViewById<TextView>(Resource.Id.tvSelect);
            tvSyncStatus = Activity.FindViewById<TextView>(Resource.Id.tvSyncStatus);

            // The subscription comes before the replay loop, and the replay runs before the
            // CheckedChange handlers are attached. Because of this order, setting Checked from the
            // view model here does not write the same values back into SyncSettings.
            ViewModel.PropertyChanged += ViewModel_PropertyChanged;
            foreach (var item in listeningDeviceRegistrationRequestProperties)
                ViewModel_PropertyChanged(ViewModel, new PropertyChangedEventArgs(item));

            // Both views start hidden whatever the replay did; llHint becomes visible only when a
            // later HasHint change reports true.
            tvSelect.Visibility = ViewStates.Gone;
            llHint.Visibility = ViewStates.Gone;

            btnUnlinkDevice.Click += BtnUnlinkDevice_Click;

            rlSyncDeviceSettings.Click += RlSyncDeviceSettings_Click;
            rlSyncAppSettings.Click += RlSyncAppSettings_Click;
            rlSyncFavoritePosts.Click += RlSyncFavoritePosts_Click;

            swSyncDeviceSettings.CheckedChange += SwSyncDeviceSettings_CheckedChange;
            swSyncAppSettings.CheckedChange += SwSyncAppSettings_CheckedChange;
            swSyncFavoritePosts.CheckedChange += SwSyncFavoritePosts_CheckedChange;

            OverrideTheme();
        }
        /// <summary>
        /// Detaches every handler attached in DoBind, including the view model subscription, before
        /// the view fields are released, so no late event reaches a released view.
        /// </summary>
        protected override void DoUnbind()
        {
            base.DoUnbind();

            // Release View events.
            btnUnlinkDevice.Click -= BtnUnlinkDevice_Click;

            rlSyncDeviceSettings.Click -= RlSyncDeviceSettings_Click;
            rlSyncAppSettings.Click -= RlSyncAppSettings_Click;
            rlSyncFavoritePosts.Click -= RlSyncFavoritePosts_Click;

            swSyncDeviceSettings.CheckedChange -= SwSyncDeviceSettings_CheckedChange;
            swSyncAppSettings.CheckedChange -= SwSyncAppSettings_CheckedChange;
            swSyncFavoritePosts.CheckedChange -= SwSyncFavoritePosts_CheckedChange;

            ViewModel.PropertyChanged -= ViewModel_PropertyChanged;

            // Release Views
            GCHelper.DisposeAndSetNull(ref btnUnlinkDevice);

            GCHelper.DisposeAndSetNull(ref ivHint);
            GCHelper.DisposeAndSetNull(ref llHint);

            GCHelper.DisposeAndSetNull(ref rlSyncAppSettings);
            GCHelper.DisposeAndSetNull(ref rlSyncDeviceSettings);
            GCHelper.DisposeAndSetNull(ref rlSyncFavoritePosts);

            GCHelper.DisposeAndSetNull(ref swSyncAppSettings);
            GCHelper.DisposeAndSetNull(ref swSyncDeviceSettings);
            GCHelper.DisposeAndSetNull(ref swSyncFavoritePosts);

            GCHelper.DisposeAndSetNull(ref tvHint);
            GCHelper.DisposeAndSetNull(ref tvLastTimeSync);
            GCHelper.DisposeAndSetNull(ref tvManufacturerAndModel);
            GCHelper.DisposeAndSetNull(ref tvMatchKind);
            GCHelper.DisposeAndSetNull(ref tvName);
            GCHelper.DisposeAndSetNull(ref tvOperatingSystemAndVersion);
            GCHelper.DisposeAndSetNull(ref tvSelect);
            GCHelper.DisposeAndSetNull(ref tvSyncStatus);

            // Release other.
            GCHelper.DisposeAndSetNull(ref actionSave);
        }
        /// <summary>
        /// Replays every listened-for name through DoViewModel_PropertyChanged by way of
        /// InvokeUpdate, so the whole screen, including the three switch states, is refreshed from
        /// the current view model.
        /// </summary>
        protected override void DoEnforceUpdate()
        {
            base.DoEnforceUpdate();

            base.InvokeUpdate(DoViewModel_PropertyChanged, listeningDeviceRegistrationRequestProperties);
        }
        /// <summary>
        /// Maps one changed property name to the views it feeds, and unlisted names fall through
        /// without effect. Example: a "SyncAppSettings" event sets swSyncAppSettings.Checked to
        /// ViewModel.SyncSettings.SyncAppSettings.
        /// </summary>
        protected override void DoViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // A new SyncSettings object means every switch may be stale, so the full replay
                // runs instead of a single update.
                case nameof(ViewModel.SyncSettings):
                    DoEnforceUpdate();
                    break;
                case nameof(ViewModel.SelectedItem.Name):
                    tvName.Text = ViewModel.SelectedItem.Name;
                    break;
                case nameof(ViewModel.SelectedItem.ManufacturerAndModel):
                    tvManufacturerAndModel.Text = ViewModel.SelectedItem.ManufacturerAndModel;
                    break;
                case nameof(ViewModel.SelectedItem.OperatingSystemAndVersion):
                    // The text colour comes from OperatingSystemKindColor and is refreshed only on
                    // this event, together with the text.
                    tvOperatingSystemAndVersion.SetTextColor(ViewModel.SelectedItem.OperatingSystemKindColor);
                    tvOperatingSystemAndVersion.Text = ViewModel.SelectedItem.OperatingSystemAndVersion;
                    break;
                case nameof(ViewModel.SelectedItem.HasHint):
                    llHint.Visibility = ViewModel.SelectedItem.HasHint ? ViewStates.Visible : ViewStates.Gone;
                    break;
                case nameof(ViewModel.SelectedItem.MatchKind):
                    // Mutate gives this ImageView its own drawable state, so the tint applied next
                    // does not carry over to other places that share the same drawable resource.
                    var downloadArrowRight = ivHint.Drawable.Mutate();
                    // DrawableCompat.SetTint takes a packed ARGB int, hence ToArgb, while
                    // SetTextColor below takes the colour as it is.
                    DrawableCompat.SetTint(downloadArrowRight, ViewModel.SelectedItem.HintColor.ToArgb());
                    ivHint.SetImageDrawable(downloadArrowRight);

                    tvMatchKind.SetTextColor(ViewModel.SelectedItem.HintColor);
                    tvMatchKind.Text = ViewModel.SelectedItem.MatchString;

                    tvHint.SetTextColor(ViewModel.SelectedItem.HintColor);
                    tvHint.Text = ViewModel.SelectedItem.HintString;
                    break;
                // Listens for LastTimeSync but shows the formatted LastTimeSyncString.
                case nameof(ViewModel.SelectedItem.LastTimeSync):
                    tvLastTimeSync.Text = ViewModel.SelectedItem.LastTimeSyncString;
                    break;
                case nameof(ViewModel.SelectedItem.HasSyncStatus):
                    tvSyncStatus.Visibility = ViewModel.SelectedItem.HasSyncStatus ? ViewStates.Visible : ViewStates.Gone;
                    break;
                case nameof(ViewModel.SelectedItem.SyncStatus):
                    tvSyncStatus.Text = ViewModel.SelectedItem.SyncStatusString;
                    break;

                // Setting Checked to the value the switch already has does not raise CheckedChange
                // on an Android CompoundButton, so the round trip through the handlers below stops
                // after one pass.
                case nameof(ViewModel.SyncSettings.SyncDeviceSettings):
                    swSyncDeviceSettings.Checked = ViewModel.SyncSettings.SyncDeviceSettings;
                    break;
                case nameof(ViewModel.SyncSettings.SyncAppSettings):
                    swSyncAppSettings.Checked = ViewModel.SyncSettings.SyncAppSettings;
                    break;
                case nameof(ViewModel.SyncSettings.SyncFavoritePosts):
                    swSyncFavoritePosts.Checked = ViewModel.SyncSettings.SyncFavoritePosts;
                    break;
            }
        }
        #endregion

        #region Binder Event Handler Overrides
        /// <summary>
        /// Only shows a confirmation dialog. Nothing is unlinked until the user taps OK, which
        /// routes to OnConfirmedUnlinkDevice.
        /// </summary>
        private void BtnUnlinkDevice_Click(object sender, EventArgs e)
        {
            var alert = new AndroidX.AppCompat.App.AlertDialog.Builder(Activity)
                .SetIcon(global::Android.Resource.Drawable.IcDialogAlert)
                .SetTitle("Do you want to unlink the device?")
                .SetMessage($"If you unlink the device, you'll need to set up Sync again to use it's features.\n" +
                    $"Additionally, for security reasons, this will log out your device from your account.\n\n" +
                    $"NOTE: This won't delete the device information nor any settings from your account.")
                .SetPositiveButton("OK", OnConfirmedUnlinkDevice)
                .SetNegativeButton("Cancel", OnCanceledUnlinkDevice)
                .Create();
            alert.Show();
        }

        /// <summary>
        /// Logs the account out through State.AuthManager, then leaves this screen by running the
        /// normal back action.
        /// </summary>
        private void OnConfirmedUnlinkDevice(object? sender, DialogClickEventArgs e)
        {
            State.AuthManager.TryLoggingOut();
            // Simulate back pressed.
            Activity.OnBackPressed();
        }

        /// <summary>
        /// Does nothing. The dialog closes on its own when a button is tapped, and the settings
        /// stay unchanged.
        /// </summary>
        private void OnCanceledUnlinkDevice(object? sender, DialogClickEventArgs e)
        {
        }

        /// <summary>
        /// Flips the switch instead of the setting, so the change reaches the view model through
        /// SwSyncDeviceSettings_CheckedChange, just as a direct tap on the switch would.
        /// </summary>
        private void RlSyncDeviceSettings_Click(object? sender, EventArgs e)
        {
            swSyncDeviceSettings.Checked = !swSyncDeviceSettings.Checked;
        }

        /// <summary>
        /// Same path as the device-settings row, here for app settings.
        /// </summary>
        private void RlSyncAppSettings_Click(object? sender, EventArgs e)
        {
            swSyncAppSettings.Checked = !swSyncAppSettings.Checked;
        }

        /// <summary>
        /// Same path as the device-settings row, here for favorite posts.
        /// </summary>
        private void RlSyncFavoritePosts_Click(object? sender, EventArgs e)
        {
            swSyncFavoritePosts.Checked = !swSyncFavoritePosts.Checked;
        }

        /// <summary>
        /// Copies the switch's current state into SyncSettings; this fires for taps on the switch,
        /// for row clicks and for values pushed from the view model.
        /// </summary>
        private void SwSyncDeviceSettings_CheckedChange(object? sender, CompoundButton.CheckedChangeEventArgs e)
        {
            ViewModel.SyncSettings.SyncDeviceSettings = swSyncDeviceSettings.Checked;
        }

        private void SwSyncAppSettings_CheckedChange(object? sender, CompoundButton.CheckedChangeEventArgs e)
        {
            ViewModel.SyncSettings.SyncAppSettings = swSyncAppSettings.Checked;
        }

        private void SwSyncFavoritePosts_CheckedChange(object? sender, CompoundButton.CheckedChangeEventArgs e)
        {
            ViewModel.SyncSettings.SyncFavoritePosts = swSyncFavoritePosts.Checked;
        }
        #endregion
    }
}
