namespace BooruNav.Android.Binders
{
    using global::Android.Animation;
    using global::Android.Content;
    using global::Android.Views;
    using global::Android.Views.Animations;
    using global::Android.Widget;
    using DalbeNia.Emvvm.Binders;
    using DalbeNia.Emvvm.Services;
    using PlatformUtils;
    using DalbeNia.Common.Models;
    using System;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Linq;
    using AndroidX.Core.App;
    using AndroidX.Core.Content;
    using BooruNav.Helpers;
    using BooruNav.Models;
    using AndroidResource = Resource;
    using BooruNav.Services;
    using DalbeNia.Emvvm.Base;
    using ViewModels;
    using ObservableObject = DalbeNia.Emvvm.Base.ObservableObject;

    /// <summary>
    /// View model binder for splash view models.
    /// </summary>
    internal class SplashViewModelBinder : SimpleViewModelBinder<SplashViewModel>
    {
        /// <summary>
        /// String Array for checking dashboard properties.
        /// </summary>
        private static readonly string[] listeningViewModelProperties = new[]
        {
            nameof(SplashViewModel.ErrorMessage),
            nameof(SplashViewModel.ErrorDetails),
            nameof(SplashViewModel.LoadingText),
            nameof(SplashViewModel.TaskActions),
        };

        /// <summary>
        /// Read/Write Permissions.
        /// </summary>
        private readonly string[] permissions = new[]
        {
            global::Android.Manifest.Permission.ReadExternalStorage,
            global::Android.Manifest.Permission.WriteExternalStorage,
            global::Android.Manifest.Permission.WriteMediaStorage,
        };

        /// <summary>
        /// IV Splash Icon.
        /// </summary>
        private ImageView? ivSplashIcon;

        /// <summary>
        /// LL Loading.
        /// </summary>
        private LinearLayout? llLoading;

        /// <summary>
        /// TV Loading Text.
        /// </summary>
        private TextView? tvLoadingText;

        /// <summary>
        /// LL Prompt.
        /// </summary>
        private LinearLayout? llPrompt;

        /// <summary>
        /// TV Prompt Message.
        /// </summary>
        private TextView? tvPromptMessage;

        /// <summary>
        /// TV Prompt Details.
        /// </summary>
        private TextView? tvPromptDetails;

        /// <summary>
        /// LL Prompt Option.
        /// </summary>
        private LinearLayout? llPromptOptions;

        /// <summary>
        /// CB Prompt Option 1.
        /// </summary>
        private CheckBox? cbPromptOption1;

        /// <summary>
        /// BTN Prompt Action 1.
        /// </summary>
        private Button? btnPromptAction1;

        /// <summary>
        /// BTN Prompt Action 2.
        /// </summary>
        private Button? btnPromptAction2;

        /// <summary>
        /// Flag for tracking whether the activity has finished.
        /// </summary>
        private bool _finishedActivity = false;

        /// <summary>
        /// Perform actual binding of ViewModel to view.
        /// </summary>
        protected override void DoBind()
        {
            // Every view lookup happens before the ViewModel null check, so DoUnbind always has a
            // set of fields to dispose, even when no ViewModel was bound.
            ivSplashIcon = Activity?.FindViewById<ImageView>(Resource.Id.ivSplashIcon);
            llLoading = Activity?.FindViewById<LinearLayout>(Resource.Id.llLoading);
            tvLoadingText = Activity?.FindViewById<TextView>(Resource.Id.tvLoadingText);

            llPrompt = Activity?.FindViewById<LinearLayout>(Resource.Id.llPrompt);
            tvPromptMessage = Activity?.FindViewById<TextView>(Resource.Id.tvPromptMessage);
            tvPromptDetails = Activity?.FindViewById<TextView>(Resource.Id.tvPromptDetails);
            llPromptOptions = Activity?.FindViewById<LinearLayout>(Resource.Id.llPromptOptions);
            cbPromptOption1 = Activity?.FindViewById<CheckBox>(Resource.Id.cbPromptOption1);
            btnPromptAction1 = Activity?.FindViewById<Button>(Resource.Id.btnPromptAction1);
            btnPromptAction2 = Activity?.FindViewById<Button>(Resource.Id.btnPromptAction2);

            if (ViewModel is null)
            {
                return;
            }

            // Load the default state. (If not loading; we'll need the message)
            foreach (var propertyToUpdate in listeningViewModelProperties)
            {
                // The handlers are called once by hand so the view shows the current loading or
                // error state before any change event arrives. Only the names in
                // listeningViewModelProperties are pushed here; TaskCheckboxes is not among them,
                // so the checkbox text stays unset until that collection raises a change.
                ViewModel_PropertyChanged(ViewModel, new PropertyChangedEventArgs(propertyToUpdate));
            }

            // - Now to listen. This is done for the property, and then a full update takes place by the initial PropertyChanged call.
            ViewModel.PropertyChanged += ViewModel_PropertyChanged;

            // These null-forgiving lookups assume the splash layout always holds these ids. If a
            // view is missing, binding throws here, after PropertyChanged has already been
            // subscribed.
            cbPromptOption1!.CheckedChange += CbPromptOption1_CheckedChange;
            btnPromptAction1!.Click += BtnPromptAction1_Click;
            btnPromptAction2!.Click += BtnPromptAction2_Click;

            ViewModel.LoadStarted += SplashViewModel_LoadStarted;
            ViewModel.LoadCompleted += SplashViewModel_LoadCompleted;
            ViewModel.LoadFailed += SplashViewModel_LoadFailed;
            ViewModel.PermissionsRequested += SplashViewModel_PermissionsRequested;
            ViewModel.TaskActions.CollectionChanged += TaskActions_CollectionChanged;
            ViewModel.TaskCheckboxes.CollectionChanged += TaskCheckboxes_CollectionChanged;
        }

        /// <summary>
        /// Task Checkbox event Collection Changed.
        /// </summary>
        /// <param name="sender">Sender Object.</param>
        /// <param name="e">Event Args.</param>
        private void TaskCheckboxes_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Collection events can be raised off the UI thread, so the refresh is marshalled
            // before it touches any view.
            Marshaller.MarshalTask(() =>
            {
                // The private DoViewModel_PropertyChanged is called directly, so the ViewModel
                // null guard inside it still applies.
                DoViewModel_PropertyChanged(sender, new PropertyChangedEventArgs(nameof(SplashViewModel.TaskCheckboxes)));
            });
        }

        /// <summary>
        /// Task Action event Collection Changed.
        /// </summary>
        /// <param name="sender">Sender Object.</param>
        /// <param name="e">Event Args.</param>
        private void TaskActions_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            Marshaller.MarshalTask(() =>
            {
                DoViewModel_PropertyChanged(sender, new PropertyChangedEventArgs(nameof(SplashViewModel.TaskActions)));
            });
        }

        /// <summary>
        /// Event for prompt option 1 check toggled.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event Args.</param>
        private void CbPromptOption1_CheckedChange(object? sender, CompoundButton.CheckedChangeEventArgs e)
        {
            // Only the first task checkbox has a view. ElementAt(0) throws on an empty collection,
            // so the checkbox must only be interactive while TaskCheckboxes has at least one item.
            ViewModel?.TaskCheckboxes?.ElementAt(0)?.SetChecked(e.IsChecked);
        }

        /// <summary>
        /// Event for prompt action 1 click.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event Args.</param>
        private void BtnPromptAction1_Click(object? sender, EventArgs e)
        {
            // The full checkbox collection is passed so the action can read whatever the user
            // toggled. ElementAt(0) throws if TaskActions is empty.
            ViewModel?.TaskActions?.ElementAt(0)?.Clicked(ViewModel?.TaskCheckboxes);
        }

        /// <summary>
        /// Event for prompt action 2 click.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event Args.</param>
        private void BtnPromptAction2_Click(object? sender, EventArgs e)
        {
            // The second button maps to index 1. It is hidden whenever fewer than two actions
            // exist, so this path expects Count to be greater than 1.
            ViewModel?.TaskActions?.ElementAt(1)?.Clicked(ViewModel?.TaskCheckboxes);
        }

        /// <summary>
        /// Perform Unbinding of ViewModel from view.
        /// </summary>
        protected override void DoUnbind()
        {
            // Base unbinding runs first, while ViewModel is still set; below this point ViewModel
            // is cleared.
            base.DoUnbind();

            if (ViewModel is null)
            {
                return;
            }

            ViewModel.LoadStarted -= SplashViewModel_LoadStarted;
            ViewModel.LoadCompleted -= SplashViewModel_LoadCompleted;
            ViewModel.LoadFailed -= SplashViewModel_LoadFailed;
            ViewModel.PermissionsRequested -= SplashViewModel_PermissionsRequested;
            ViewModel.TaskActions.CollectionChanged -= TaskActions_CollectionChanged;
            ViewModel.TaskCheckboxes.CollectionChanged -= TaskCheckboxes_CollectionChanged;

            // This keeps this binder class alive in memory. This stops garbage collection from occurring.
            if (cbPromptOption1 is not null)
            {
                cbPromptOption1.CheckedChange -= CbPromptOption1_CheckedChange;
            }

            if (btnPromptAction1 is not null)
            {
                btnPromptAction1.Click -= BtnPromptAction1_Click;
            }

            if (btnPromptAction1 is not null)
            {
                btnPromptAction2!.Click -= BtnPromptAction2_Click;
            }

            if (ViewModel is not null)
            {
                ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            }

            // Clearing ViewModel makes every later handler call return early, because each handler
            // checks for null or uses the null-conditional operator.
            ViewModel = null; // As this is only ever recreated on activity creation; We want to remove/null references! Otherwise the ViewModel stays in Memory.

            // The views are disposed only after every handler has been detached, so no event can
            // reach a disposed view.
            GCHelper.DisposeAndSetNull(ref ivSplashIcon);
            GCHelper.DisposeAndSetNull(ref llLoading);
            GCHelper.DisposeAndSetNull(ref tvLoadingText);
            GCHelper.DisposeAndSetNull(ref llPrompt);
            GCHelper.DisposeAndSetNull(ref tvPromptMessage);
            GCHelper.DisposeAndSetNull(ref tvPromptDetails);
            GCHelper.DisposeAndSetNull(ref llPromptOptions);
            GCHelper.DisposeAndSetNull(ref cbPromptOption1);
            GCHelper.DisposeAndSetNull(ref btnPromptAction1);
            GCHelper.DisposeAndSetNull(ref btnPromptAction2);
        }

        /// <summary>
        /// Performs Update of ViewModel Properties to the view.
        /// </summary>
        protected override void DoEnforceUpdate()
        {
            // - We do this for all properties to set the current state of the view.
            base.DoEnforceUpdate();

            // This replays the same property list as DoBind. Any property added to
            // listeningViewModelProperties is refreshed in both places.
            InvokeUpdate(DoViewModel_PropertyChanged, listeningViewModelProperties);
        }

        /// <summary>
        /// Subscribed SplashViewModel Property Changed private void.
        /// </summary>
        /// <param name="sender">Sender instance of which ViewModel changed properties in one of the subscribed.</param>
        /// <param name="e">Event Args for the property changed instance.</param>
        protected override void DoViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (ViewModel is null)
            {
                return;
            }

            switch (e.PropertyName)
            {
                case nameof(SplashViewModel.ErrorMessage):
                case nameof(SplashViewModel.ErrorDetails):
                case nameof(SplashViewModel.LoadingText):
                {
                    // IsError decides which panel is shown, so all three properties share one
                    // branch. A change to any one of them re-evaluates the whole panel choice.
                    var isError = ViewModel.IsError;

                    // The loading panel and the prompt panel are mutually exclusive; exactly one
                    // of them is visible.
                    llLoading!.Visibility = isError ? ViewStates.Gone : ViewStates.Visible;
                    llPrompt!.Visibility = !isError ? ViewStates.Gone : ViewStates.Visible;

                    if (isError)
                    {
                        tvPromptMessage!.Text = ViewModel.ErrorMessage;
                        tvPromptDetails!.Text = ViewModel.ErrorDetails;
                    }
                    else
                    {
                        tvLoadingText!.Text = ViewModel.LoadingText;
                    }

                    break;
                }
                case nameof(SplashViewModel.TaskCheckboxes):
                {
                    // Checkbox and action updates are ignored while not in error. They only take
                    // effect once a later error-property change shows the prompt and these
                    // collections raise a change again.
                    if (!ViewModel!.IsError)
                    {
                        return;
                    }

                    // An empty checkbox list hides the options row. That row then keeps whatever
                    // text and state it last had.
                    llPromptOptions!.Visibility = ViewModel.TaskCheckboxes!.Count > 0 ? ViewStates.Visible : ViewStates.Gone;

                    if (ViewModel.TaskCheckboxes!.Count > 0)
                    {
                        cbPromptOption1!.Text = ViewModel.TaskCheckboxes[0].Label;
                        cbPromptOption1!.Checked = ViewModel.TaskCheckboxes[0].Checked;
                    }

                    break;
                }
                case nameof(SplashViewModel.TaskActions):
                {
                    // When there are no actions, the buttons keep their previous labels and
                    // visibility; nothing is reset here.
                    if (!ViewModel.IsError || ViewModel.TaskActions!.Count == 0)
                    {
                        return;
                    }

                    btnPromptAction1!.Text = ViewModel.TaskActions![0].Label;

                    // One action shows a single button. Two or more show both buttons, and any
                    // action past index 1 has no button.
                    btnPromptAction2!.Visibility = ViewModel.TaskActions.Count > 1 ? ViewStates.Visible : ViewStates.Gone;

                    if (ViewModel.TaskActions.Count > 1)
                    {
                        btnPromptAction2!.Text = ViewModel.TaskActions[1].Label;
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// Event for Load Started.
        /// </summary>
        private void SplashViewModel_LoadStarted()
        {
            Marshaller.MarshalTask(() =>
            {
                // The icon grows to 2.7x and moves up 16dp after a 300ms delay, over 500ms. The
                // failure animation uses 1.7x and moves down 16dp instead.
                ivSplashIcon!
                    .Animate()!
                    .SetStartDelay(300)
                    .ScaleX(2.7f)
                    .ScaleY(2.7f)
                    .SetInterpolator(new DecelerateInterpolator())
                    .TranslationY((float)ComplexUnitTypeHelper.DpToPx(Activity, -16)!)
                    .SetDuration(500);
            });
        }

        /// <summary>
        /// Event for Load Failed.
        /// </summary>
        private void SplashViewModel_LoadFailed()
        {
            Marshaller.MarshalTask(() =>
            {
                ivSplashIcon!
                    .Animate()!
                    .SetStartDelay(300)
                    .ScaleX(1.7f)
                    .ScaleY(1.7f)
                    .SetInterpolator(new DecelerateInterpolator())
                    .TranslationY((float)ComplexUnitTypeHelper.DpToPx(Activity, 16)!)
                    .SetDuration(500);
            });
        }

        /// <summary>
        /// Removes the splash from the stack.
        /// </summary>
        private void RemoveSplashFromStack()
        {
            DalbeNia.Emvvm.State.RemoveFromStack(ViewModel);

            // The _finishedActivity flag keeps FinishAfterTransition from being called twice when
            // both the restore callback and the launch lambda try to finish this activity.
            if (!_finishedActivity)
            {
                Activity?.FinishAfterTransition();
                _finishedActivity = true;
            }
        }

        /// <summary>
        /// Event for Load Completed.
        /// </summary>
        private void SplashViewModel_LoadCompleted()
        {
            // Theme post-initialisation runs before either branch, so both the restored screens
            // and the fresh main screen use it.
            ThemeManager.PostInitialize();

            // A restore is attempted only once per engine, and only when the user opted to save
            // state. Otherwise the code falls through to a fresh main screen.
            if (!State.ApplicationEngine!.AttemptedRestore && State.SettingsSet?.DeviceSettings?.ShouldSaveState == true)
            {
                DalbeNia.Emvvm.State.NotifyRestorationStart();

                // ReSharper disable AsyncVoidLambda
                State.ApplicationEngine!.RestoreState(Activity!, () =>
                {
                    Marshaller.MarshalTask(() =>
                    {
                        RemoveSplashFromStack();
                        DalbeNia.Emvvm.State.NotifyRestorationCompleted(true);
                    });
                    return true;
                }, () =>
                {
                     Marshaller.MarshalTask(() =>
                    {
                        // On failure the saved state is cleared before a fresh main screen is
                        // opened, and it is cleared again after the marshalled block is queued.
                        State.ApplicationEngine!.ClearState().ConfigureAwait(false);

                        DalbeNia.Emvvm.State.TryActivateAndAddToStack<MainViewModel>(
                            _ =>
                            {
                                var intent = new Intent(Context, typeof(MainActivity));
                                // ClearTop, NewTask and SingleTop make MainActivity the root of
                                // the task instead of stacking it on the splash.
                                intent.AddFlags(ActivityFlags.ClearTop);
                                intent.AddFlags(ActivityFlags.NewTask);
                                intent.AddFlags(ActivityFlags.SingleTop);
                                // The "__vmr" extra carries the activated ViewModel into
                                // MainActivity, which picks it up under that key.
                                intent.PutExtra("__vmr", DalbeNia.Emvvm.State.MakeExtra((ObservableViewModel)_));
                                Activity!.StartActivity(intent);

                                // We can now finish for new initialization.
                                if (!_finishedActivity)
                                {
                                    Activity?.FinishAfterTransition();
                                    _finishedActivity = true;
                                }
                                return true;
                            },
                            null,
                            (_, __, ___) => _.Activate<MainViewModel>(new NavigationContext()
                            {
                                Engine = new NavigationEngine(_, true, true, true, false, true)
                            }, false, false, __, ___));
                        // The splash is removed from the stack after the main screen is queued, so
                        // the stack is never empty in between.
                        RemoveSplashFromStack();
                        DalbeNia.Emvvm.State.NotifyRestorationCompleted(false);
                    });
                    State.ApplicationEngine!.ClearState().ConfigureAwait(false);
                    return true;
                }).ConfigureAwait(false);
                // ReSharper enable AsyncVoidLambda

                return;
            }

            // This runs only when restoring is switched off, so the engine is told that saving is
            // disabled, and only on its first pass.
            if (!State.ApplicationEngine!.AttemptedRestore)
            {
                State.ApplicationEngine!.NotifyStateSavingDisabled();
            }

            DalbeNia.Emvvm.State.TryActivateAndAddToStack<MainViewModel>(
                _ =>
                {
                    var intent = new Intent(Context, typeof(MainActivity));
                    intent.AddFlags(ActivityFlags.ClearTop);
                    intent.AddFlags(ActivityFlags.NewTask);
                    intent.AddFlags(ActivityFlags.SingleTop);
                    intent.PutExtra("__vmr", DalbeNia.Emvvm.State.MakeExtra((ObservableViewModel)_));
                    Activity!.StartActivity(intent);

                    // We can now finish for new initialization.
                    if (!_finishedActivity)
                    {
                        Activity?.FinishAfterTransition();
                        _finishedActivity = true;
                    }
                    return true;
                },
                null,
                (_, __, ___) => _.Activate<MainViewModel>(new NavigationContext()
                {
                    Engine = new NavigationEngine(_, true, true, true, false, true)
                }, false, false, __, ___));
            RemoveSplashFromStack();
        }

        /// <summary>
        /// Event for Permissions Requested.
        /// </summary>
        private void SplashViewModel_PermissionsRequested()
        {
            // Request code 0 is used here. The result comes back through NotifyPermissionsUpdated.
            ActivityCompat.RequestPermissions(Activity!, permissions, 0);
        }

        /// <summary>
        /// Checks whether or not the application has valid permissions.
        /// </summary>
        /// <returns>Whether or not valid permissions have been granted.</returns>
        internal bool CheckIfHasValidPermissions()
        {
            // This counts as valid if any one of the listed permissions is granted; it does not
            // require all of them.
            if (permissions.Any(permission => ContextCompat.CheckSelfPermission(global::Android.App.Application.Context, permission) == global::Android.Content.PM.Permission.Granted))
            {
                return true;
            }    

            return false;
        }

        /// <summary>
        /// Notifies that the file permissions have been granted.
        /// </summary>
        /// <param name="granted">The permissions granted.</param>
        internal void NotifyPermissionsUpdated(bool granted)
        {
            // The granted argument is ignored; the current permission state is read again instead.
            // The pending task is skipped whether or not permission was granted.
            if (CheckIfHasValidPermissions())
            {
                State.NotifyFilePermissionsGranted();
            }

            // Skipping the task lets loading continue even after the user denied the permissions.
            ViewModel!.SkipTask();
        }
    }
}
