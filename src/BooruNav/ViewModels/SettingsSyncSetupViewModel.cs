using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Android.Runtime;
using BooruNav.Helpers;
using BooruNav.Models;
using BooruNav.Models.ApiService;
using BooruNav.Services;
using DalbeNia.Common.Models;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Services;
using System.Windows.Input;

namespace BooruNav.ViewModels
{
    /// <summary>
    /// Represents the view model used to register a device for browsing.
    /// </summary>
    /// <seealso cref="DalbeNia.Emvvm.Base.ObservableViewModel" />
    [Preserve(AllMembers = true)]
    public class SettingsSyncSetupViewModel : ObservableViewModel
    {
        private NavigationContext _navigationContext;
        private SelectDeviceCommandDefinition selectDeviceCommand;

        private bool isLoading = true;
        private string errorMessage = string.Empty;
        private ObservableCollection<DeviceInformation> items = new ObservableCollection<DeviceInformation>();

        /// <summary>
        /// Initializes a new instance of the <see cref="SettingsSyncSetupViewModel"/> class.
        /// </summary>
        public SettingsSyncSetupViewModel()
        {
            Kind = nameof(SettingsSyncSetupViewModel);
        }

        private NavigationEngine _navigationEngine => _navigationContext.Engine;

        /// <summary>
        /// Activates this instance for navigation with the passed on parameters.
        /// </summary>
        /// <typeparam name="T">The type of the view model that initiated the navigation.</typeparam>
        /// <param name="onSuccess">Navigation handler for navigating to the appropriate sub view.</param>
        /// <param name="onFailure">Optional navigation handler that handles a failed attempt to navigate to the sub-view.</param>
        /// <returns>True if the operation successed, false otherwise.</returns>
        public override bool Activate<T>(System.Func<T, bool> onSuccess, System.Action onFailure = null)
        {
            // disallow parameterless navigations back to the current page
            throw new System.NotSupportedException("This view model does not accept parameterless navigation.");
        }

        /// <summary>
        /// Activates the view model.
        /// </summary>
        /// <typeparam name="T">The type of the view model that initiated the navigation.</typeparam>
        /// <param name="onDeviceRegistration">Action to invoke when a new device is selected for registration.</param>
        /// <param name="onDeviceSelection">Action to invoke once a device has been selected for usage.</param>
        /// <param name="onCancellation">Action to invoke in case the user cancels device registration.</param>
        /// <param name="onSuccess">Navigation handler for navigating to the appropriate sub view.</param>
        /// <param name="onFailure">Optional navigation handler that handles a failed attempt to navigate to the sub-view.</param>
        /// <returns>True if the operation successed, false otherwise.</returns>
        internal bool Activate<T>(System.Action<DeviceInformation, List<DeviceInformation>> onDeviceRegistration, System.Action onDeviceSelection, System.Action onCancellation, Func<T, bool> onSuccess, Action onFailure = null) where T : ObservableViewModel
        {
            // When the user is not logged in, activation fails before the command is created or
            // loading starts.
            if (!State.ApiService.UserInfo.IsLoggedIn)
            {
                return false;
            }

            // The three navigation callbacks live in the command and are released when it is
            // disposed.
            selectDeviceCommand = new SelectDeviceCommandDefinition(this, onDeviceRegistration, onDeviceSelection, onCancellation);

            InitializeAsync().ConfigureAwait(false);

            return base.Activate(onSuccess, onFailure);
        }

        /// <summary>
        /// Gets the select device command.
        /// </summary>
        public ICommand SelectDeviceCommand => selectDeviceCommand;

        /// <summary>
        /// Incompatible devices are excluded from the query.
        /// </summary>
        private async Task InitializeAsync()
        {
            (RestResponse<List<DeviceInformation>> devicesResponse, IEnumerable<DeviceInformation> devices) devicesResponseTuple = await State.ApiService.GetDevicesInformationAsync(false, true).ConfigureAwait(false);

            Marshaller.MarshalTask(() =>
            {
                if (IsDisposed)
                {
                    return;
                }

                IsLoading = false;
                // Items is not cleared first, so fetched devices are appended to whatever the
                // collection already holds.
                foreach (DeviceInformation device in devicesResponseTuple.devices)
                {
                    Items.Add(device);
                }
            });
        }

        internal bool IsLoading
        {
            get => isLoading;
            set => SetProperty(ref isLoading, value);
        }

        internal string ErrorMessage
        {
            get => errorMessage;
            set => SetProperty(ref errorMessage, value);
        }

        internal ObservableCollection<DeviceInformation> Items => items;

        /// <summary>
        /// Clean up resources used during lifetime.
        /// </summary>
        /// <param name="disposing"><see langword="true"/>, if the method is being disposed via <see cref="ObservableViewModel.Dispose()"/>. <see langword="false"/> otherwise.</param>
        protected override void Dispose(bool disposing)
        {
            if (IsDisposed)
            {
                return;
            }

            // local managed instances
            GCHelper.ClearAndSetNull(ref items);
            GCHelper.DisposeAndSetNull(ref selectDeviceCommand);

            base.Dispose(disposing);
        }

        /// <summary>
        /// Command definition with parameter for selecting a device.
        /// </summary>
        /// <seealso cref="DalbeNia.Emvvm.Base.Command{TViewModel, TParameter}" />
        private class SelectDeviceCommandDefinition : Command<SettingsSyncSetupViewModel, DeviceInformation>
        {
            private System.Action<DeviceInformation, List<DeviceInformation>> _onDeviceRegistration;
            private System.Action _onDeviceSelection;
            private System.Action _onCancellation;

            /// <summary>
            /// Initializes a new instance of the <see cref="SelectDeviceCommandDefinition"/> class.
            /// </summary>
            /// <param name="forViewModel">The view model this command belongs to.</param>
            /// <param name="onDeviceRegistration">Action to invoke when a new device is selected for registration.</param>
            /// <param name="onDeviceSelection">Action to invoke once a device has been selected for usage.</param>
            /// <param name="onCancellation">Action to invoke in case the user cancels device registration.</param>
            public SelectDeviceCommandDefinition(SettingsSyncSetupViewModel forViewModel, System.Action<DeviceInformation, List<DeviceInformation>> onDeviceRegistration, System.Action onDeviceSelection, System.Action onCancellation) : base(forViewModel)
            {
                // Parameters
                _onDeviceRegistration = onDeviceRegistration;
                _onDeviceSelection = onDeviceSelection;
                _onCancellation = onCancellation;
            }

            /// <summary>
            /// Clean up resources used during lifetime.
            /// </summary>
            /// <param name="disposing"><see langword="true"/>, if the method is being disposed via <see cref="Command.Dispose()"/>. <see langword="false"/> otherwise.</param>
            protected override void Dispose(bool disposing)
            {
                // Parameters
                _onDeviceRegistration = null;
                _onDeviceSelection = null;
                _onCancellation = null;

                base.Dispose(disposing);
            }

            /// <summary>
            /// Defines the method that will be called whenever this command is invoked/
            /// </summary>
            /// <param name="parameter">The selected device.</param>
            protected override void Execute(DeviceInformation parameter)
            {
                NotifyAsyncExecutionStarted();
                ExecuteAsync(parameter).ContinueWith(t =>
                {
                    _ = t.Exception;
                    Marshaller.MarshalTask(() => ViewModel.ErrorMessage = "Unexpected error ocurred while trying to use the selected device.");
                    NotifyAsyncExecutionCompleted();
                }, TaskContinuationOptions.OnlyOnFaulted);
            }

            /// <summary>
            /// Only entries with no server id branch on MatchKind. Devices that already have an id
            /// go straight to the login.
            /// </summary>
            private async Task ExecuteAsync(DeviceInformation parameter)
            {
                // Device is new, get device ID first...
                if (parameter.DeviceId == 0)
                {
                    switch (parameter.MatchKind)
                    {
                        // Just cancel...
                        case DeviceMatchKind.None:
                            // None means the user backed out. Nothing is sent to the server.
                            Marshaller.MarshalTask(() => _onCancellation.Invoke());
                            NotifyAsyncExecutionCompleted();
                            return;

                        // Register this new device with current settings and go...
                        case DeviceMatchKind.New:
                            // New hands off to the registration flow with a snapshot copy of
                            // Items, so later changes to Items do not affect the list passed on.
                            Marshaller.MarshalTask(() => _onDeviceRegistration.Invoke(parameter, ViewModel.Items.ToList()));
                            NotifyAsyncExecutionCompleted();
                            return;

                        // Register this anonymous device and go...
                        case DeviceMatchKind.Anonymous:
                            {
                                // Anonymous devices are registered here and then continue to the
                                // login below. A failed registration shows an error and stops.
                                IRestResponse<DeviceInformationId> response = await State.ApiService.RegisterDeviceAsync(parameter).ConfigureAwait(false);
                                if (response.IsSuccessStatusCode)
                                {
                                    parameter.DeviceId = response.Result.DeviceId;
                                }
                                else
                                {
                                    ViewModel.ErrorMessage = "Unexpected error ocurred while trying to use as anonymous device.";
                                    NotifyAsyncExecutionCompleted();
                                    return;
                                }
                            };
                            break;

                        // Unswitched match kind! Maybe a future update will add codes that are not handled currently...
                        default:
                            // Any other kind without an id returns without doing anything.
                            NotifyAsyncExecutionCompleted();
                            return;
                    }
                }

                // Try to login with device ID
                if (await State.AuthManager.TryLoggingInWithDeviceAsync(parameter.DeviceId).ConfigureAwait(false))
                {
                    // Then post settings...
                    State.ApiService.UserInfo.IsSyncEnabled = true;
                    // This sequence runs only after the device login succeeds: sync is marked
                    // enabled, the device's reduced settings are saved, and then sync is
                    // initialised.
                    await State.ApiService.SaveSyncSettings(new Models.Settings.SyncSettings(parameter.SyncSettingsReduced)).ConfigureAwait(false);
                    await State.ApiService.InitializeSync().ConfigureAwait(false);

                    // Tell the user this device has been registered and/or settings updated...
                    Marshaller.MarshalTask(() => _onDeviceSelection.Invoke());
                }
                else
                {
                    // On a failed login, nothing is saved and the error is shown on the UI thread.
                    Marshaller.MarshalTask(() => ViewModel.ErrorMessage = "Unexpected error ocurred while trying to use the selected device.");
                }

                NotifyAsyncExecutionCompleted();
            }
        }
    }
}
