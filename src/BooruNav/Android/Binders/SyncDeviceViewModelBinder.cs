namespace BooruNav.Android.Binders
{
    using global::Android.Views;
    using global::Android.Widget;
    using DalbeNia.Emvvm.Binders;
    using System;
    using System.ComponentModel;
    using BooruNav.Helpers;
    using BooruNav.Services;
    using BooruNav.ViewModels;
    using AndroidResource = Resource;

    /// <summary>
    /// Binder for tracking the view and viewmodel for device sync.
    /// </summary>
    internal class SyncDeviceViewModelBinder : SimpleViewModelBinder<SettingsSyncDeviceViewModel>
    {
        /// <summary>
        /// String Array for checking settings body properties.
        /// </summary>
        private static readonly string[] listeningDeviceRegistrationRequestProperties = new[]
        {
            nameof(SettingsSyncDeviceViewModel.DeviceRegistrationRequest.Name),
            nameof(SettingsSyncDeviceViewModel.DeviceRegistrationRequest.Key),
            nameof(SettingsSyncDeviceViewModel.DeviceRegistrationRequest.ManufacturerAndModel),
            nameof(SettingsSyncDeviceViewModel.DeviceRegistrationRequest.OperatingSystemAndVersion),
        };

        /// <summary>
        /// Backing field for IMenuItem ActionSave.
        /// </summary>
        private IMenuItem? actionSave;

        /// <summary>
        /// The EtName.
        /// </summary>
        private EditText? etName;

        /// <summary>
        /// The tvKey.
        /// </summary>
        private TextView? tvKey;

        /// <summary>
        /// The tvManufacturerAndModel.
        /// </summary>
        private TextView? tvManufacturerAndModel;

        /// <summary>
        /// The tvOperatingSystemAndVersion.
        /// </summary>
        private TextView? tvOperatingSystemAndVersion;

        /// <summary>
        /// Gets or sets the ActionSave IMenuItem used to update save confirmation.
        /// </summary>
        public IMenuItem? ActionSave
        {
            get => actionSave;

            set
            {
                // Setting the menu item triggers a CanSave refresh right away, so the save icon
                // reflects the current state as soon as the menu exists.
                actionSave = value;

                // Mutate gives this icon its own drawable state, so tinting it does not change
                // other users of the same drawable. The setter assumes the value and its icon are
                // never null.
                actionSave!.Icon!.Mutate();

                ViewModel_PropertyChanged(this, new PropertyChangedEventArgs(nameof(SettingsSyncDeviceViewModel.DeviceRegistrationRequest.CanSave)));
            }
        }

        /// <summary>
        /// This overrides the theme based on the current application settings.
        /// It is to be used by the base class.
        /// </summary>
        private void OverrideTheme()
        {
            // OverrideTheme must run after etName is found, because the field is passed in the
            // themed-views array.
            ThemeHelper.ApplyThemeTo(
                Activity!,
                new[] { AndroidResource.Id.imageView241 },
                null,
                null,
                null,
                null,
                null,
                new[]
                {
                    etName!,
                },
                null,
                null,
                false);
        }

        /// <summary>
        /// Performs actual binding of ViewModel to view.
        /// </summary>
        protected override void DoBind()
        {
            etName = Activity?.FindViewById<EditText>(AndroidResource.Id.etName);
            tvKey = Activity?.FindViewById<TextView>(AndroidResource.Id.tvKey);
            tvManufacturerAndModel = Activity?.FindViewById<TextView>(AndroidResource.Id.tvManufacturerAndModel);
            tvOperatingSystemAndVersion = Activity?.FindViewById<TextView>(AndroidResource.Id.tvOperatingSystemAndVersion);

            // The handler is subscribed before the initial replay here, in the opposite order from
            // the splash binder; both orders end with the view in sync.
            ViewModel!.PropertyChanged += ViewModel_PropertyChanged;

            // The initial replay fills every field from the registration request, including the
            // name box.
            foreach (var property in listeningDeviceRegistrationRequestProperties)
            {
                ViewModel_PropertyChanged(ViewModel, new PropertyChangedEventArgs(property));
            }

            etName!.EditorAction += EtName_EditorAction;
            etName!.TextChanged += EtName_TextChanged;

            OverrideTheme();
        }

    /// <summary>
    /// Performs Unbinding of ViewModel from view.
    /// </summary>
    protected override void DoUnbind()
        {
            base.DoUnbind();

            // DoUnbind assumes DoBind ran, because etName is dereferenced without a null check.
            etName!.EditorAction -= EtName_EditorAction;
            etName!.TextChanged -= EtName_TextChanged;

            if (ViewModel is not null)
            {
                ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            }

            GCHelper.DisposeAndSetNull(ref etName);
            GCHelper.DisposeAndSetNull(ref tvKey);
            GCHelper.DisposeAndSetNull(ref tvManufacturerAndModel);
            GCHelper.DisposeAndSetNull(ref tvOperatingSystemAndVersion);
            // actionSave is disposed with the views, so the menu item has to be set again after a
            // rebind.
            GCHelper.DisposeAndSetNull(ref actionSave);
        }

        /// <summary>
        /// Performs Update of ViewModel Properties to the view.
        /// </summary>
        protected override void DoEnforceUpdate()
        {
            base.DoEnforceUpdate();

            InvokeUpdate(DoViewModel_PropertyChanged, listeningDeviceRegistrationRequestProperties);
        }

        /// <summary>
        /// Subscribed SettingsSyncDeviceViewModel Property Changed private void.
        /// </summary>
        /// <param name="sender">Sender instance of which ViewModel changed properties in one of the subscribed.</param>
        /// <param name="e">Event Args for the property changed instance.</param>
        protected override void DoViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(SettingsSyncDeviceViewModel.DeviceRegistrationRequest.Name):
                {
                    // Setting the text raises TextChanged, which writes the same value back to the
                    // request. A model that raises Name again on every write could loop.
                    etName!.Text = ViewModel!.DeviceRegistrationRequest.Name;
                    break;
                }
                case nameof(SettingsSyncDeviceViewModel.DeviceRegistrationRequest.Key):
                {
                    tvKey!.Text = ViewModel!.DeviceRegistrationRequest.Key;
                    break;
                }
                case nameof(SettingsSyncDeviceViewModel.DeviceRegistrationRequest.ManufacturerAndModel):
                {
                    tvManufacturerAndModel!.Text = ViewModel!.DeviceRegistrationRequest.ManufacturerAndModel;
                    break;
                }
                case nameof(SettingsSyncDeviceViewModel.DeviceRegistrationRequest.OperatingSystemAndVersion):
                {
                    // The color is set before the text, so the new text is never drawn in the old
                    // color.
                    tvOperatingSystemAndVersion!.SetTextColor(ViewModel!.DeviceRegistrationRequest.OperatingSystemKindColor);
                    tvOperatingSystemAndVersion!.Text = ViewModel!.DeviceRegistrationRequest.OperatingSystemAndVersion;
                    break;
                }
                case nameof(SettingsSyncDeviceViewModel.DeviceRegistrationRequest.CanSave):
                {
                    if (actionSave is not null)
                    {
                        var canSave = ViewModel?.DeviceRegistrationRequest.CanSave == true;
                        actionSave.SetEnabled(canSave);
                        actionSave.Icon!.Alpha = canSave ? 255 : 127;
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// Event for when the name updates.
        /// </summary>
        private void EtName_EditorAction(object? sender, TextView.EditorActionEventArgs e)
        {
            // Unspecified is included so keyboards that send no specific action still trigger
            // registration.
            if (e.ActionId == global::Android.Views.InputMethods.ImeAction.Done ||
                e.ActionId == global::Android.Views.InputMethods.ImeAction.Next ||
                e.ActionId == global::Android.Views.InputMethods.ImeAction.Unspecified)
            {
                // CanExecute is checked first, so an invalid request is ignored instead of being
                // executed.
                if (ViewModel!.RegisterDeviceCommand.CanExecute(ViewModel.DeviceRegistrationRequest))
                {
                    ViewModel.RegisterDeviceCommand.Execute(ViewModel.DeviceRegistrationRequest);
                }
            }
        }

        /// <summary>
        /// Event for Text Changed in the field.
        /// </summary>
        private void EtName_TextChanged(object? sender, global::Android.Text.TextChangedEventArgs e)
        {
            // Every keystroke writes the name back to the request, keeping it current for
            // registration.
            ViewModel!.DeviceRegistrationRequest!.Name = etName!.Text;
        }
    }
}
