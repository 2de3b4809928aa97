using System;
using System.Threading.Tasks;
using Android.Runtime;
using BooruNav.Models;
using BooruNav.Models.ApiService;
using BooruNav.Models.Settings;
using BooruNav.Services;
using DalbeNia.Common.Models;
using DalbeNia.Emvvm.Base;
using System.Windows.Input;
using BooruNav.Helpers;
using DalbeNia.Emvvm.Services;

namespace BooruNav.ViewModels
{
    /// <summary>
    /// Represents the view model used to view and save the sync settings.
    /// </summary>
    /// <seealso cref="DalbeNia.Emvvm.Base.ObservableViewModel" />
    [Preserve(AllMembers = true)]
    public class SettingsSyncViewModel : ObservableViewModel
    {
        private NavigationContext _navigationContext;
        private SaveSyncSettingsCommandDefinition saveSyncSettingsCommand;

        private bool isLoading = true;
        private string errorMessage = string.Empty;
        /// <summary>
        /// Non-null defaults give bindings objects to read before InitializeAsync finishes.
        /// </summary>
        private DeviceInformation selectedItem = new DeviceInformation();
        private SyncSettings syncSettings = new SyncSettings();

        /// <summary>
        /// Initializes a new instance of the <see cref="SettingsSyncViewModel"/> class.
        /// </summary>
        public SettingsSyncViewModel()
        {
            Kind = nameof(SettingsSyncViewModel);
        }

        private NavigationEngine _navigationEngine => _navigationContext.Engine;

        /// <summary>
        /// Activates the view model.
        /// </summary>
        /// <typeparam name="T">The type of the view model that initiated the navigation.</typeparam>
        /// <param name="onSuccess">Navigation handler for navigating to the appropriate sub view.</param>
        /// <param name="onFailure">Optional navigation handler that handles a failed attempt to navigate to the sub-view.</param>
        /// <returns>True if the operation successed, false otherwise.</returns>
        public override bool Activate<T>(System.Func<T, bool> onSuccess, System.Action onFailure = null)
        {
            // When the user is not logged in, activation fails before the command is created or
            // loading starts.
            if (!State.ApiService.UserInfo.IsLoggedIn)
            {
                return false;
            }

            saveSyncSettingsCommand = new SaveSyncSettingsCommandDefinition(this);
            
            // Not awaited. The page shows its loading state until the first marshalled update
            // runs.
            InitializeAsync().ContinueWith(t => ReportError(t.Exception.GetBaseException()), TaskContinuationOptions.OnlyOnFaulted);

            return base.Activate(onSuccess, onFailure);
        }

        /// <summary>
        /// Gets the save sync settings command.
        /// </summary>
        public ICommand SaveSyncSettingsCommand => saveSyncSettingsCommand;

        private void ReportError(Exception ex)
        {
            Marshaller.MarshalTask(() =>
            {
                ErrorMessage = ex.Message;
                IsLoading = false;
            });
        }

        private async Task InitializeAsync()
        {
            // The device and the settings arrive in two separate UI updates. IsLoading is cleared
            // after the first one, so the default SyncSettings stays shown until the second update
            // lands.
            RestResponse<DeviceInformation> deviceResponse = await State.ApiService.GetCurrentDeviceInformationAsync().ConfigureAwait(false);

            Marshaller.MarshalTask(() =>
            {
                // When there is no device result, the default empty DeviceInformation stays
                // selected.
                if (deviceResponse.Result != null)
                {
                    // This is required to avoid the notification of sync status twice at exact same time
                    deviceResponse.Result.CanSelect = false;

                    // Dispose undoes this by passing null.
                    State.ApiService.NotifySyncStatusAt(deviceResponse.Result);
                    SelectedItem = deviceResponse.Result;
                }

                IsLoading = false;
            });

            SyncSettings syncSettings = await State.ApiService.FetchSyncSettings().ConfigureAwait(false);
            // The bound object is the Clone result rather than the fetched instance.
            Marshaller.MarshalTask(() => SyncSettings = syncSettings.Clone());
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

        internal DeviceInformation SelectedItem
        {
            get => selectedItem;
            set => SetProperty(ref selectedItem, value);
        }

        internal SyncSettings SyncSettings
        {
            get => syncSettings;
            set => SetProperty(ref syncSettings, value);
        }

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

            // Reverses the NotifySyncStatusAt call made in InitializeAsync.
            State.ApiService.NotifySyncStatusAt(null);

            selectedItem = null;
            syncSettings = null;

            // local managed instances
            GCHelper.DisposeAndSetNull(ref saveSyncSettingsCommand);

            base.Dispose(disposing);
        }

        /// <summary>
        /// Command definition for saving the sync settings.
        /// </summary>
        /// <seealso cref="DalbeNia.Emvvm.Base.Command{TViewModel, TParameter}" />
        private class SaveSyncSettingsCommandDefinition : Command<SettingsSyncViewModel, SyncSettings>
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="SaveSyncSettingsCommandDefinition"/> class.
            /// </summary>
            /// <param name="forViewModel">The view model this command belongs to.</param>
            public SaveSyncSettingsCommandDefinition(SettingsSyncViewModel forViewModel) : base(forViewModel)
            {
            }

            /// <summary>
            /// Clean up resources used during lifetime.
            /// </summary>
            /// <param name="disposing"><see langword="true"/>, if the method is being disposed via <see cref="Command.Dispose()"/>. <see langword="false"/> otherwise.</param>
            protected override void Dispose(bool disposing)
            {
                base.Dispose(disposing);
            }

            /// <summary>
            /// Defines the method that will be called whenever this command is invoked/
            /// </summary>
            /// <param name="parameter">Sync settings to save.</param>
            protected override void Execute(SyncSettings parameter)
            {
                NotifyAsyncExecutionStarted();
                ExecuteAsync(parameter).ConfigureAwait(false);
            }

            private async Task ExecuteAsync(SyncSettings parameter)
            {
                // Saving is awaited before pushing, and completion is reported after both
                // finish or one of them fails.
                try
                {
                    await State.ApiService.SaveSyncSettings(parameter).ConfigureAwait(false);
                    await State.ApiService.PushSyncSettings(parameter).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    ViewModel.ReportError(ex);
                }
                finally
                {
                    NotifyAsyncExecutionCompleted();
                }
            }
        }
    }
}
