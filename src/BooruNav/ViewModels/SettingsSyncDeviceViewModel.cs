using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Android.Runtime;
using BooruNav.Helpers;
using BooruNav.Models;
using BooruNav.Models.ApiService;
using BooruNav.Models.Settings;
using BooruNav.Services;
using DalbeNia.Common.Models;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Services;
using System.Windows.Input;
using System.Linq;

namespace BooruNav.ViewModels
{
    /// <summary>
    /// Represents the view model used to register a device for browsing.
    /// </summary>
    /// <seealso cref="DalbeNia.Emvvm.Base.ObservableViewModel" />
    [Preserve(AllMembers = true)]
    public class SettingsSyncDeviceViewModel : ObservableViewModel
    {
        private NavigationContext _navigationContext;
        private RegisterDeviceCommandDefinition registerDeviceCommand;

        private bool isLoading = true;
        private string errorMessage = string.Empty;
        private ObservableCollection<DeviceInformation> items = new ObservableCollection<DeviceInformation>();
        private int selectedIndex = default;
        private DeviceInformation deviceRegistrationRequest;

        /// <summary>
        /// Initializes a new instance of the <see cref="SettingsSyncDeviceViewModel"/> class.
        /// </summary>
        public SettingsSyncDeviceViewModel()
        {
            Kind = nameof(SettingsSyncDeviceViewModel);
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
        /// <param name="deviceRegistrationRequest">Device information to register.</param>
        /// <param name="existingDeviceInformations">List of existing device information to show. If null or empty, will query the server.</param>
        /// <param name="afterDeviceRegistration">Action to invoke after device registration and while using said device is going on.</param>
        /// <param name="onCancellation">Action to invoke in case the user cancels device registration.</param>
        /// <param name="onSuccess">Navigation handler for navigating to the appropriate sub view.</param>
        /// <param name="onFailure">Optional navigation handler that handles a failed attempt to navigate to the sub-view.</param>
        /// <returns>True if the operation successed, false otherwise.</returns>
        internal bool Activate<T>(DeviceInformation deviceRegistrationRequest, List<DeviceInformation> existingDeviceInformations, System.Action afterDeviceRegistration, System.Action onCancellation, Func<T, bool> onSuccess, Action onFailure = null) where T : ObservableViewModel
        {
            // When the user is not logged in, activation fails before any command is created or
            // loading starts.
            if (!State.ApiService.UserInfo.IsLoggedIn)
            {
                return false;
            }

            // MatchKind is changed on the result of Clone, not on the instance the caller passed.
            this.deviceRegistrationRequest = deviceRegistrationRequest.Clone();
            this.deviceRegistrationRequest.MatchKind = DeviceMatchKind.NewSettings;

            // The first existing entry is replaced by the registration request. For example, [A,
            // B, C] becomes [request, B, C], and an empty list becomes [request]. A supplied list
            // is therefore never empty, so InitializeAsync skips the server query on this path.
            if (existingDeviceInformations != null)
            {
                existingDeviceInformations = new DeviceInformation[] { this.deviceRegistrationRequest }.Concat(existingDeviceInformations.Skip(1)).ToList();
            }

            // The callbacks are bound to a new command on every activation.
            registerDeviceCommand = new RegisterDeviceCommandDefinition(this, afterDeviceRegistration, onCancellation);

            // Not awaited. The page shows its loading state until the marshalled update below
            // runs.
            InitializeAsync(existingDeviceInformations).ConfigureAwait(false);

            return base.Activate(onSuccess, onFailure);
        }

        /// <summary>
        /// Gets the register device command.
        /// </summary>
        public ICommand RegisterDeviceCommand => registerDeviceCommand;

        /// <summary>
        /// The server is queried only when no device list is supplied or the list is empty.
        /// Otherwise a blank response stands in, and its devices part is null.
        /// </summary>
        private async Task InitializeAsync(List<DeviceInformation> existingDeviceInformations)
        {
            (RestResponse<List<DeviceInformation>> devicesResponse, IEnumerable<DeviceInformation> devices) devicesResponseTuple = 
                (existingDeviceInformations != null && existingDeviceInformations.Any()) ? 
                (RestResponse<List<DeviceInformation>>.BlankResponse, null) : 
                await State.ApiService.GetDevicesInformationAsync(false, true).ConfigureAwait(false);

            // Items is bound to the view, so the list is filled on the UI thread. A supplied list
            // is filtered to the listed match kinds, which drops entries such as None or
            // Anonymous. The first remaining device is then forced to NewSettings.
            Marshaller.MarshalTask(() =>
            {
                IsLoading = false;

                // By pass call to server if we already have device informations!
                var devices = (existingDeviceInformations == null || !existingDeviceInformations.Any()) ?
                    devicesResponseTuple.devices :
                    existingDeviceInformations
                        .Where(x => new[]
                        {
                            DeviceMatchKind.New,
                            DeviceMatchKind.NewSettings,
                            DeviceMatchKind.Match,
                            DeviceMatchKind.Similar,
                            DeviceMatchKind.Compatible,
                            DeviceMatchKind.NotMatching
                        }.Contains(x.MatchKind));

                // When registering a new device, expected match kind is New.
                // However, when updating settings from a device, expected match kind is NewSettings
                devices.First().MatchKind = DeviceMatchKind.NewSettings;

                foreach (DeviceInformation device in devices)
                {
                    Items.Add(device);
                }
                // Index 0 is the entry just forced to NewSettings, so it starts selected.
                SelectedIndex = 0;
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

        internal int SelectedIndex
        {
            get => selectedIndex;
            set => SetProperty(ref selectedIndex, value);
        }

        internal DeviceInformation DeviceRegistrationRequest
        {
            get => deviceRegistrationRequest;
            private set => SetProperty(ref deviceRegistrationRequest, value);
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

            deviceRegistrationRequest = null;

            // local managed instances
            GCHelper.ClearAndSetNull(ref items);
            GCHelper.DisposeAndSetNull(ref registerDeviceCommand);

            base.Dispose(disposing);
        }

        /// <summary>
        /// Command definition for registering a device.
        /// </summary>
        /// <seealso cref="DalbeNia.Emvvm.Base.Command{TViewModel, TParameter}" />
        private class RegisterDeviceCommandDefinition : Command<SettingsSyncDeviceViewModel, DeviceInformation>
        {
            private System.Action _afterDeviceRegistration;
            private System.Action _onCancellation;

            /// <summary>
            /// Initializes a new instance of the <see cref="RegisterDeviceCommandDefinition"/> class.
            /// </summary>
            /// <param name="forViewModel">The view model this command belongs to.</param>
            /// <param name="afterDeviceRegistration">Action to invoke after device registration and while using said device is going on.</param>
            /// <param name="onCancellation">Action to invoke in case the user cancels device registration.</param>
            public RegisterDeviceCommandDefinition(SettingsSyncDeviceViewModel forViewModel, System.Action afterDeviceRegistration, System.Action onCancellation) : base(forViewModel)
            {
                // Parameters
                _afterDeviceRegistration = afterDeviceRegistration;
                _onCancellation = onCancellation;
            }

            /// <summary>
            /// Clean up resources used during lifetime.
            /// </summary>
            /// <param name="disposing"><see langword="true"/>, if the method is being disposed via <see cref="Command.Dispose()"/>. <see langword="false"/> otherwise.</param>
            protected override void Dispose(bool disposing)
            {
                // Parameters
                _afterDeviceRegistration = null;
                _onCancellation = null;

                base.Dispose(disposing);
            }

            /// <summary>
            /// A device is registered only under a name.
            /// </summary>
            protected override bool CanExecute(DeviceInformation parameter) => parameter?.CanSave == true && base.CanExecute(parameter);

            /// <summary>
            /// Defines the method that will be called whenever this command is invoked/
            /// </summary>
            /// <param name="parameter">The selected device.</param>
            protected override void Execute(DeviceInformation parameter)
            {
                // Execution is reported as started before the background work begins. Completion
                // is reported at the end of ExecuteAsync on both the success and failure paths.
                NotifyAsyncExecutionStarted();
                ExecuteAsync(parameter).ContinueWith(t =>
                {
                    _ = t.Exception;
                    Marshaller.MarshalTask(() => ViewModel.ErrorMessage = "Unexpected error ocurred while trying to use the selected device.");
                    NotifyAsyncExecutionCompleted();
                }, TaskContinuationOptions.OnlyOnFaulted);
            }

            /// <summary>
            /// A DeviceId of 0 marks a device with no server id yet, so it is registered before the
            /// login.
            /// </summary>
            private async Task ExecuteAsync(DeviceInformation parameter)
            {
                // Device is new, get device ID first...
                if (parameter.DeviceId == 0)
                {
                    IRestResponse<DeviceInformationId> response = await State.ApiService.RegisterDeviceAsync(parameter).ConfigureAwait(false);
                    // If registration fails, DeviceId stays 0 and the login below is still
                    // attempted with it.
                    if (response.IsSuccessStatusCode)
                    {
                        parameter.DeviceId = response.Result.DeviceId;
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
                    await State.ApiService.SaveSyncSettings(new SyncSettings(parameter.SyncSettingsReduced)).ConfigureAwait(false);
                    await State.ApiService.InitializeSync().ConfigureAwait(false);

                    // Tell the user the device has been registered and settings updated...
                    Marshaller.MarshalTask(() => _afterDeviceRegistration.Invoke());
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
