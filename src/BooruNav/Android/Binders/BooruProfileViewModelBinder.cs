/*
 * Keeps the profile editing screen and a BooruProfileViewModel in step in both directions. DoBind
 * looks up the widgets, subscribes to the view model and replays every listened property so the
 * widgets show current values. It then wires widget events that write typed text back into the
 * view model. DoViewModel_PropertyChanged pushes each view model change to its widget, skipping
 * text that already matches. The save menu item arrives separately through ActionSave and is
 * refreshed as soon as it is assigned, while DoUnbind removes the subscriptions and disposes every
 * held widget.
 */
using System.ComponentModel;

using DalbeNia.Emvvm.Binders;

using BooruNav.ViewModels;
using BooruNav.Helpers;

namespace BooruNav.Android.Binders
{
    internal class BooruProfileViewModelBinder : SimpleViewModelBinder<BooruProfileViewModel>
    {
        #region V A R I A B L E S

        /// <summary>
        /// Every property name DoViewModel_PropertyChanged reacts to. DoBind and DoEnforceUpdate
        /// replay this list so the screen is filled without waiting for change events. A property
        /// handled in the switch but missing here stays blank until the view model raises it.
        /// </summary>
        private static readonly string[] listeningBooruProfileViewModelProperties =
            [
             nameof(BooruProfileViewModel.FavIcoUri),
             nameof(BooruProfileViewModel.Name),
             nameof(BooruProfileViewModel.Protocol),
             nameof(BooruProfileViewModel.FQDN),
             nameof(BooruProfileViewModel.StatusText),
             nameof(BooruProfileViewModel.StatusBrush),
             nameof(BooruProfileViewModel.SaveButtonIsEnabled),
             nameof(BooruProfileViewModel.HasErrorMessage),
             nameof(BooruProfileViewModel.ErrorMessage),
             nameof(BooruProfileViewModel.AllowsAuthentication),
             nameof(BooruProfileViewModel.Username),
             nameof(BooruProfileViewModel.Password),
            ];

        #region Control Vars.

        /// <summary>
        /// Null until ActionSave is assigned; the SaveButtonIsEnabled case skips its work while
        /// this is null.
        /// </summary>
        private global::Android.Views.IMenuItem? actionSave;
        /// <summary>
        /// Filled by DoBind from the activity layout and disposed and set to null by DoUnbind, so
        /// they are usable only between those two calls.
        /// </summary>
        private global::Android.Widget.ImageView ivSiteFavico;
        private global::Android.Widget.EditText etSiteName;
        private global::Android.Widget.TextView tvProtocol;
        private global::Android.Widget.EditText etUseURL;
        private global::Android.Widget.Button btnCompatibilityCheck;
        private global::Android.Widget.TextView tvStatus;
        private global::Android.Widget.LinearLayout llError;
        private global::Android.Widget.TextView tvErrorLabel;
        private global::Android.Widget.TextView tvErrorMessage;
        private global::Android.Widget.LinearLayout llAuthentication;
        private global::Android.Widget.EditText etUsername;
        private global::Android.Widget.EditText etPassword;

        #endregion

        #endregion

        #region P R O P E R T I E S

        /// <summary>
        /// Assigning mutates the item's icon so the alpha changes made in the SaveButtonIsEnabled
        /// case touch only this item's icon and not other users of the same drawable. It then
        /// replays SaveButtonIsEnabled so the item matches the view model at once. The value must
        /// be non-null, since the setter dereferences it and its icon immediately.
        /// </summary>
        public global::Android.Views.IMenuItem? ActionSave
        {
            get
            {
                return this.actionSave;
            }
            set
            {
                this.actionSave = value;
                this.actionSave!.Icon!.Mutate();
                ViewModel_PropertyChanged(this, new PropertyChangedEventArgs(nameof(BooruProfileViewModel.SaveButtonIsEnabled)));
            }
        }

        #endregion

        #region M E T H O D S

        /// <summary>
        /// Passes the three image view ids, the four edit boxes and the compatibility button to
        /// ThemeHelper, leaving the other slots null. It reads the widget fields, so it must run
        /// after DoBind has looked them up.
        /// </summary>
        private void OverrideTheme()
        {
            ThemeHelper.ApplyThemeTo(Activity, new int[] { Resource.Id.imageView249,
                                                           Resource.Id.ivSiteFavico,
                                                           Resource.Id.imageView218 },
                                     null,
                                     null,
                                     null,
                                     null,
                                     null,
                                     new global::Android.Widget.EditText[] { this.etPassword,
                                                                             this.etSiteName,
                                                                             this.etUsername,
                                                                             this.etUseURL,
                                                                           },
                                     null,
                                     new global::Android.Widget.Button[] { this.btnCompatibilityCheck },
                                     false);
        }

        #region Life-Time Events

        protected override void DoBind()
        {
            // Every widget must be found before the subscription and the replay below, because the
            // property handlers write into these fields.
            this.ivSiteFavico = Activity.FindViewById<global::Android.Widget.ImageView>(Resource.Id.ivSiteFavico);
            this.etSiteName = Activity.FindViewById<global::Android.Widget.EditText>(Resource.Id.etSiteName);
            this.tvProtocol = Activity.FindViewById<global::Android.Widget.TextView>(Resource.Id.tvProtocol);
            this.etUseURL = Activity.FindViewById<global::Android.Widget.EditText>(Resource.Id.etUseURL);
            this.btnCompatibilityCheck = Activity.FindViewById<global::Android.Widget.Button>(Resource.Id.btnCompatibilityCheck);
            this.tvStatus = Activity.FindViewById<global::Android.Widget.TextView>(Resource.Id.tvStatus);
            this.llError = Activity.FindViewById<global::Android.Widget.LinearLayout>(Resource.Id.llError);
            this.tvErrorLabel = Activity.FindViewById<global::Android.Widget.TextView>(Resource.Id.tvErrorLabel);
            this.tvErrorMessage = Activity.FindViewById<global::Android.Widget.TextView>(Resource.Id.tvErrorMessage);
            this.llAuthentication = Activity.FindViewById<global::Android.Widget.LinearLayout>(Resource.Id.llAuthentication);
            this.etUsername = Activity.FindViewById<global::Android.Widget.EditText>(Resource.Id.etUsername);
            this.etPassword = Activity.FindViewById<global::Android.Widget.EditText>(Resource.Id.etPassword);

            ViewModel.PropertyChanged += base.ViewModel_PropertyChanged;

            // Replays each listened property through the same handler the view model event uses,
            // so every widget starts from the view model's current state.
            foreach (string property in listeningBooruProfileViewModelProperties)
            {
                ViewModel_PropertyChanged(ViewModel,
                                          new PropertyChangedEventArgs(property));
            }

            // Next on the name box moves focus to the URL box through EtSiteName_EditorAction, and
            // Done on the URL box starts the compatibility check. ImeFlagNoExtractUi keeps the
            // keyboard from switching to its full-screen editor.
            this.etSiteName.ImeOptions = global::Android.Views.InputMethods.ImeAction.Next | global::Android.Views.InputMethods.ImeAction.ImeFlagNoExtractUi;
            this.etUseURL.ImeOptions = global::Android.Views.InputMethods.ImeAction.Done | global::Android.Views.InputMethods.ImeAction.ImeFlagNoExtractUi;
            // In edit mode the address cannot be changed, so the URL box is disabled and drawn at
            // half opacity; otherwise it is enabled and fully opaque.
            if (ViewModel.IsEditMode)
            {
                this.etUseURL.Enabled = false;
                this.etUseURL.Alpha = 0.5f;
            }
            else
            {
                this.etUseURL.Enabled = true;
                this.etUseURL.Alpha = 1f;
            }

            // Attached only after the replay: the replay sets the edit texts, which fires
            // TextChanged, and with these handlers not yet attached those initial assignments do
            // not echo back into the view model.
            this.etSiteName.EditorAction += EtSiteName_EditorAction;
            this.etSiteName.TextChanged += EtSiteName_TextChanged;
            this.etUseURL.EditorAction += EtUseURL_EditorAction;
            this.etUseURL.TextChanged += EtUseURL_TextChanged;
            this.btnCompatibilityCheck.Click += BtnCompatibilityCheck_Click;
            this.etUsername.TextChanged += EtUsername_TextChanged;
            this.etPassword.TextChanged += EtPassword_TextChanged;

            // Runs last so the theme is applied to widgets that are already found and filled.
            OverrideTheme();
        }

        protected override void DoUnbind()
        {
            base.DoUnbind();

            // Detaches every handler DoBind attached before the widgets are disposed, so no event
            // reaches a disposed widget.
            this.etSiteName.EditorAction -= EtSiteName_EditorAction;
            this.etSiteName.TextChanged -= EtSiteName_TextChanged;
            this.etUseURL.EditorAction -= EtUseURL_EditorAction;
            this.etUseURL.TextChanged -= EtUseURL_TextChanged;
            this.btnCompatibilityCheck.Click -= BtnCompatibilityCheck_Click;
            this.etUsername.TextChanged -= EtUsername_TextChanged;
            this.etPassword.TextChanged -= EtPassword_TextChanged;

            // Removes the same handler DoBind added, so view model changes stop reaching fields
            // that are about to become null.
            ViewModel.PropertyChanged -= base.ViewModel_PropertyChanged;

            // Each field is disposed and set to null. actionSave is included here even though
            // ActionSave assigned it and DoBind did not.
            GCHelper.DisposeAndSetNull(ref this.ivSiteFavico);
            GCHelper.DisposeAndSetNull(ref this.etSiteName);
            GCHelper.DisposeAndSetNull(ref this.tvProtocol);
            GCHelper.DisposeAndSetNull(ref this.etUseURL);
            GCHelper.DisposeAndSetNull(ref this.btnCompatibilityCheck);
            GCHelper.DisposeAndSetNull(ref this.tvStatus);
            GCHelper.DisposeAndSetNull(ref this.llError);
            GCHelper.DisposeAndSetNull(ref this.tvErrorLabel);
            GCHelper.DisposeAndSetNull(ref this.tvErrorMessage);
            GCHelper.DisposeAndSetNull(ref this.llAuthentication);
            GCHelper.DisposeAndSetNull(ref this.etUsername);
            GCHelper.DisposeAndSetNull(ref this.etPassword);
            GCHelper.DisposeAndSetNull(ref this.actionSave);
        }

        #endregion

        #region Widget Events

        private void EtSiteName_EditorAction(object? sender, global::Android.Widget.TextView.EditorActionEventArgs e)
        {
            // Only Next is acted on, and Handled is left unset, so any other action keeps its
            // default handling.
            if (e.ActionId == global::Android.Views.InputMethods.ImeAction.Next)
            {
                this.etUseURL!.RequestFocus();
            }
        }

        private void EtSiteName_TextChanged(object? sender, global::Android.Text.TextChangedEventArgs e)
        {
            // Copies the text on every keystroke. The Name case in DoViewModel_PropertyChanged
            // then finds the text already equal and does not set it again.
            ViewModel.Name = this.etSiteName!.Text;
        }

        private void EtUseURL_EditorAction(object? sender, global::Android.Widget.TextView.EditorActionEventArgs e)
        {
            // On Done the event is marked handled and the soft keyboard, open while typing, is
            // toggled away. The check is started through the button's own click handler, so it
            // passes the same CanExecute test as a tap, and focus then moves to the button.
            if (e.ActionId == global::Android.Views.InputMethods.ImeAction.Done)
            {
                e.Handled = true;
                ((global::Android.Views.InputMethods.InputMethodManager)Context.GetSystemService(global::Android.Content.Context.InputMethodService)!)
                    .ToggleSoftInput(0, 0);
                this.btnCompatibilityCheck!.CallOnClick();
                this.btnCompatibilityCheck!.RequestFocus();
            }
        }

        private void EtUseURL_TextChanged(object? sender, global::Android.Text.TextChangedEventArgs e)
        {
            // Feeds the typed address into FQDN; the FQDN case compares before writing, which
            // stops this from looping.
            ViewModel.FQDN = this.etUseURL!.Text!;
        }

        private void BtnCompatibilityCheck_Click(object? sender, EventArgs e)
        {
            // A tap while the command cannot run does nothing.
            if (ViewModel.CheckCompatibilityCommand.CanExecute(null))
            {
                ViewModel.CheckCompatibilityCommand.Execute(null);
            }
        }

        private void EtUsername_TextChanged(object? sender, global::Android.Text.TextChangedEventArgs e)
        {
            // Username and password are copied on every change; the view model side writes them
            // back to the boxes only while authentication is allowed.
            ViewModel.Username = this.etUsername!.Text!;
        }

        private void EtPassword_TextChanged(object? sender, global::Android.Text.TextChangedEventArgs e)
        {
            ViewModel.Password = this.etPassword!.Text!;
        }

        #endregion

        #region View Model Events

        protected override void DoEnforceUpdate()
        {
            base.DoEnforceUpdate();

            // Hands DoViewModel_PropertyChanged and the full listened list to the base
            // InvokeUpdate after the base's own update, so a forced refresh covers every widget
            // this binder drives.
            base.InvokeUpdate(DoViewModel_PropertyChanged,
                              listeningBooruProfileViewModelProperties);
        }

        protected override void DoViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Maps each property name to its widget; names not in the switch are ignored.
            switch (e.PropertyName)
            {
                case nameof(BooruProfileViewModel.FavIcoUri):
                    // The pattern match skips all the work when the image view field is null, for
                    // example after DoUnbind has cleared it.
                    if (this.ivSiteFavico is global::Android.Widget.ImageView ivSiteFavico)
                    {
                        // With an icon, this removes any colour filter so the icon shows its own
                        // colours and paints the profile's background colour behind it. It loads
                        // the icon file with Glide only if the file exists on disk. Without an
                        // icon, Glide clears whatever it loaded before.
                        if (ViewModel.HasFavIco)
                        {
                            ivSiteFavico.ClearColorFilter();
                            ivSiteFavico.SetBackgroundColor(ViewModel.BooruProfile!.FavIcoBackgroundColor);
                            var file = new Java.IO.File(ViewModel.BooruProfile!.FavIcoUri!.AbsolutePath);
                            if (file.Exists())
                            {
                                Bumptech.Glide.Glide.With(ivSiteFavico)
                                                    .Load(file)
                                                    .Into(ivSiteFavico);
                            }
                        }
                        else
                        {
                            Bumptech.Glide.Glide.With(ivSiteFavico)
                                                .Clear(ivSiteFavico);
                        }
                    }
                    break;
                case nameof(BooruProfileViewModel.Name):
                    // Writes only when the text differs. Setting Text fires TextChanged, which
                    // would write the same value back into Name and reset the cursor while the
                    // user types.
                    if (this.etSiteName!.Text != ViewModel.Name)
                    {
                        this.etSiteName.Text = ViewModel.Name;
                    }
                    break;
                case nameof(BooruProfileViewModel.Protocol):
                    this.tvProtocol!.Text = ViewModel.Protocol;
                    break;
                case nameof(BooruProfileViewModel.FQDN):
                    // Uses the same compare-before-write as Name, so EtUseURL_TextChanged does not
                    // echo.
                    if (this.etUseURL!.Text != ViewModel.FQDN)
                    {
                        this.etUseURL.Text = ViewModel.FQDN;
                    }
                    break;
                case nameof(BooruProfileViewModel.StatusBrush):
                    this.tvStatus!.SetTextColor(ViewModel.StatusBrush);
                    break;
                case nameof(BooruProfileViewModel.StatusText):
                    this.tvStatus!.Text = ViewModel.StatusText;
                    break;
                case nameof(BooruProfileViewModel.SaveButtonIsEnabled):
                    // Enables or disables the menu item and sets its icon alpha to 255 or 127,
                    // about half, so a disabled save looks dimmed.
                    if (ActionSave is not null)
                    {
                        ActionSave.SetEnabled(ViewModel.SaveButtonIsEnabled);
                        ActionSave.Icon!.Alpha = (ViewModel.SaveButtonIsEnabled ? 255 : 127);
                    }
                    break;
                case nameof(BooruProfileViewModel.AllowsAuthentication):
                    // Gone removes the credential section from the layout entirely rather than
                    // leaving an empty gap.
                    this.llAuthentication!.Visibility = (ViewModel.AllowsAuthentication ? global::Android.Views.ViewStates.Visible : global::Android.Views.ViewStates.Gone);
                    break;
                case nameof(BooruProfileViewModel.Username):
                    // Credentials are pushed to the boxes only while authentication is allowed. A
                    // null box text counts as empty, and a null view model value never equals it,
                    // so a null Username writes an empty string.
                    if (ViewModel.AllowsAuthentication)
                    {
                        if ((this.etUsername!.Text ?? string.Empty).Equals(ViewModel.Username) is false)
                        {
                            this.etUsername.Text = ViewModel.Username ?? string.Empty;
                        }
                    }
                    break;
                case nameof(BooruProfileViewModel.Password):
                    // Applies the same rule as Username to the password box.
                    if (ViewModel.AllowsAuthentication)
                    {
                        if ((this.etPassword!.Text ?? string.Empty).Equals(ViewModel.Password) is false)
                        {
                            this.etPassword.Text = ViewModel.Password ?? string.Empty;
                        }
                    }
                    break;
                case nameof(BooruProfileViewModel.HasErrorMessage):
                    // Shows or removes the error section as HasErrorMessage changes; its text
                    // arrives separately through the ErrorMessage case.
                    this.llError!.Visibility = (ViewModel.HasErrorMessage ? global::Android.Views.ViewStates.Visible : global::Android.Views.ViewStates.Gone);
                    break;
                case nameof(BooruProfileViewModel.ErrorMessage):
                    this.tvErrorMessage!.Text = ViewModel.ErrorMessage;
                    break;
            }
        }
        #endregion

        #endregion
    }
}
