/*
 * Drives the form that adds or edits a booru profile. Activate starts a blank working profile, or
 * a JSON clone of an existing one, and the bound properties edit that working copy. A background
 * compatibility check picks and prepares an API handler for the entered host, and Save writes the
 * copy into the settings set and queues a settings save. Status tracks the check and drives the
 * status text, the colour and whether Save is enabled. Changing the host during or after a passing
 * check cancels the shared token source and replaces it. Activate must run before the commands or
 * the Name, FQDN and Protocol properties are used, since they dereference the fields it fills.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Android.Graphics;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using DalbeNia.BooruClient.Models;
using DalbeNia.BooruClient.Models.Settings;
using DalbeNia.BooruClient.Services;
using DalbeNia.Common.Helpers;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Services;
using Newtonsoft.Json;
using SettingsSet = BooruNav.Models.Settings.SettingsSet;

namespace BooruNav.ViewModels
{
    /// <summary>
    /// Keeps the edited working copy apart from the stored profile, so edits reach the settings
    /// only when Save runs.
    /// </summary>
    public class BooruProfileViewModel : ObservableViewModel
    {
        private SettingsSet settingsSet;
        /// <summary>
        /// The profile as it sits in the settings list; null in add mode. Save uses it to find the
        /// slot to replace.
        /// </summary>
        private BooruProfile existingBooruProfile;
        /// <summary>
        /// Working copy that the bound properties read and write; in edit mode a serialised clone
        /// of the existing profile.
        /// </summary>
        private BooruProfile booruProfile;
        private CompatibilityTestStatus status;
        private bool hasErrorMessage;
        private string errorMessage;

        /// <summary>
        /// True when Activate received an existing profile; it also keeps Save enabled without a
        /// passing check.
        /// </summary>
        public bool IsEditMode
        {
            get;
            set;
        }

        public SettingsSet SettingsSet
        {
            get => settingsSet;
            set => SetProperty(ref settingsSet, value);
        }

        public BooruProfile ExistingBooruProfile
        {
            get => existingBooruProfile;
            set => SetProperty(ref existingBooruProfile, value);
        }

        public BooruProfile BooruProfile
        {
            get => booruProfile;
            set => SetProperty(ref booruProfile, value);
        }

        /// <summary>
        /// The handler lives on the working profile; the setter re-notifies the bound properties
        /// that may change with it. The setter assumes a working profile exists.
        /// </summary>
        private BooruAPIHandler BooruAPIHandler
        {
            get => booruProfile?.BooruAPIHandler;
            set
            {
                booruProfile.BooruAPIHandler = value;
                OnPropertyChanged(nameof(HasFavIco));
                OnPropertyChanged(nameof(FavIcoUri));
                OnPropertyChanged(nameof(Protocol));
                OnPropertyChanged(nameof(AllowsAuthentication));
                OnPropertyChanged(nameof(Username));
                OnPropertyChanged(nameof(Password));
            }
        }

        public bool HasFavIco
        {
            get => booruProfile?.HasFavIco ?? false;
        }

        public Uri FavIcoUri
        {
            get => booruProfile?.FavIcoUri;
        }

        /// <summary>
        /// True only when the current handler takes credentials, which tells the view whether the
        /// username and password fields apply.
        /// </summary>
        public bool AllowsAuthentication
        {
            get => booruProfile?.BooruAPIHandler is IAuthenticableAPIHandler;
        }

        /// <summary>
        /// Reads as empty when there is no handler or it takes no credentials. The setter casts
        /// directly, so it may be used only while AllowsAuthentication is true; otherwise the cast
        /// throws.
        /// </summary>
        public string Username
        {
            get => (booruProfile?.BooruAPIHandler as IAuthenticableAPIHandler)?.Username ?? string.Empty;
            set
            {
                ((IAuthenticableAPIHandler)booruProfile.BooruAPIHandler).Username = value;

                OnPropertyChanged(nameof(Username));
            }
        }

        /// <summary>
        /// Same pattern as Username: empty when unavailable, and the setter requires an
        /// authenticable handler.
        /// </summary>
        public string Password
        {
            get => (booruProfile?.BooruAPIHandler as IAuthenticableAPIHandler)?.Password ?? string.Empty;
            set
            {
                ((IAuthenticableAPIHandler)booruProfile.BooruAPIHandler).Password = value;

                OnPropertyChanged(nameof(Password));
            }
        }

        /// <summary>
        /// Token source shared with the running compatibility check. The check reads its token when
        /// it starts, and the FQDN setter cancels and replaces it when the host changes.
        /// </summary>
        CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        public BooruProfileViewModel() : base()
        {
            Kind = "";
        }

        /// <summary>
        /// Drops the references and disposes the token source and the three commands; the
        /// IsDisposed guard turns a second call into a no-op.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (IsDisposed)
                return;

            this.settingsSet = null;
            this.booruProfile = null;
            this.existingBooruProfile = null;

            Helpers.GCHelper.DisposeAndSetNull(ref this.cancellationTokenSource);
            Helpers.GCHelper.DisposeAndSetNull(ref this.checkCompatibilityCommand);
            Helpers.GCHelper.DisposeAndSetNull(ref this.saveProfileCommand);
            Helpers.GCHelper.DisposeAndSetNull(ref this.cancelCommand);

            base.Dispose(disposing);
        }

        /// <summary>
        /// Finaliser path: runs the same cleanup with disposing set to false.
        /// </summary>
        ~BooruProfileViewModel()
        {
            Dispose(false);
        }

        /// <summary>
        /// Blocks the generic activation path, because this screen needs a settings set and an
        /// optional profile; callers use the internal overload.
        /// </summary>
        public override bool Activate<T>(Func<T, bool> activationSuccessful, Action? activationFailed = null)
        {
            throw new NotSupportedException("This view model does not accept parameterless navigation.");
        }

        /// <summary>
        /// Commands are created before the CanExecute check below. In edit mode the fresh working
        /// profile is then replaced by a clone, so edits leave the existing profile untouched until
        /// Save swaps the clone in.
        /// </summary>
        internal bool Activate<T>(SettingsSet settingsSet, BooruProfile existingBooruProfile, Func<T, bool> navigateAction)
            where T : ObservableViewModel
        {
            this.settingsSet = settingsSet;

            this.booruProfile = new BooruProfile();

            this.existingBooruProfile = existingBooruProfile;

            this.IsEditMode = existingBooruProfile != null;

            Title = this.IsEditMode ? "Edit profile" : "Add new profile";

            checkCompatibilityCommand = new CheckCompatibilityCommandDefinition(this);
            saveProfileCommand = new SaveProfileCommandDefinition(this);
            cancelCommand = new CancelCommandDefinition(this);

            if (existingBooruProfile != null)
            {
                // The serialise and deserialise round trip yields a separate object graph; only
                // members that Json.NET serialises carry over.
                this.booruProfile = JsonConvert.DeserializeObject<BooruProfile>(JsonConvert.SerializeObject(existingBooruProfile));

                this.Status = CompatibilityTestStatus.Idle;
            }
            else
            {
                // In add mode the status is set to Idle only if a check could start now.
                if (this.CheckCompatibilityCommand.CanExecute(null))
                {
                    this.Status = CompatibilityTestStatus.Idle;
                }
            }

            return base.Activate(navigateAction);
        }

        public string Name
        {
            get => booruProfile.Name;
            set
            {
                booruProfile.Name = value;

                OnPropertyChanged(nameof(Name));
            }
        }

        /// <summary>
        /// Drops the first label of the host: "img.example.org" gives "example.org", "example.org"
        /// gives "org", a host with no dot comes back unchanged, and a null FQDN gives an empty
        /// string. The check uses it as a second hint key.
        /// </summary>
        private string ParentFqdn
        {
            get
            {
                var fqdn = this.FQDN ?? string.Empty;

                if (fqdn.IndexOf('.') != -1)
                {
                    return fqdn.Substring(fqdn.IndexOf('.') + 1);
                }

                return fqdn;
            }
        }

        public string FQDN
        {
            get => booruProfile.FQDN;
            set
            {
                value = value?.ToLower()?.Replace("https://", "")?.Replace("http://", "")?.Trim() ?? string.Empty;

                // Compared after normalisation, so retyping the same host in different case keeps
                // the status.
                var statusReset = !value.Equals(booruProfile.FQDN);

                booruProfile.FQDN = value;

                OnPropertyChanged(nameof(FQDN));

                // A different host invalidates a running or passed check. The status becomes
                // Cancelled, and the old token is cancelled so the running check skips its final
                // status update. A new source is then made for the next check. Because OK is
                // caught by this first branch, the else branch acts only on Failed, which returns
                // to Idle.
                if ((Status == CompatibilityTestStatus.Working || Status == CompatibilityTestStatus.OK) && statusReset)
                {
                    Status = CompatibilityTestStatus.Cancelled;

                    // Errors from cancelling are swallowed so the replacement source is always
                    // created.
                    try
                    {
                        this.cancellationTokenSource?.Cancel(false);
                    }
                    catch (ObjectDisposedException)
                    {

                    }
                    catch (Exception)
                    {

                    }

                    this.cancellationTokenSource = new CancellationTokenSource();
                }
                else if ((Status == CompatibilityTestStatus.Failed || Status == CompatibilityTestStatus.OK) && statusReset)
                {
                    Status = CompatibilityTestStatus.Idle;
                }
            }
        }

        public string Protocol
        {
            get => booruProfile.Protocols.Count > 0 ? booruProfile.Protocols[0] + "://" : "http://";
            // Replaces the whole protocol list with a single entry.
            private set
            {
                booruProfile.Protocols = new List<string> { value };

                OnPropertyChanged(nameof(Protocol));
            }
        }

        /// <summary>
        /// Save is allowed after a passing check, or at any time in edit mode.
        /// </summary>
        public bool SaveButtonIsEnabled
        {
            get => status == CompatibilityTestStatus.OK || IsEditMode;
        }

        /// <summary>
        /// A real change re-notifies StatusBrush, StatusText and SaveButtonIsEnabled, since all
        /// three are computed from the status. Setting the same value raises nothing.
        /// </summary>
        CompatibilityTestStatus Status
        {
            get => status;
            set
            {
                if (SetProperty(ref status, value))
                {
                    OnPropertyChanged(nameof(this.StatusBrush));
                    OnPropertyChanged(nameof(this.StatusText));
                    OnPropertyChanged(nameof(this.SaveButtonIsEnabled));
                }
            }
        }

        public bool HasErrorMessage
        {
            get => hasErrorMessage;
            set => SetProperty(ref hasErrorMessage, value);
        }

        public string ErrorMessage
        {
            get => errorMessage;
            set => SetProperty(ref errorMessage, value);
        }

        /// <summary>
        /// One label per status; a value outside the enum yields "???".
        /// </summary>
        public string StatusText
        {
            get
            {
                switch (Status)
                {
                    case CompatibilityTestStatus.Idle:
                        return "IDLE";
                    case CompatibilityTestStatus.Working:
                        return "PLEASE WAIT";
                    case CompatibilityTestStatus.OK:
                        return "OK";
                    case CompatibilityTestStatus.Failed:
                        return $@"FAILED";
                    case CompatibilityTestStatus.Cancelled:
                        return "CANCELLED";
                    default:
                        break;
                }

                return "???";
            }
        }

        /// <summary>
        /// White for Idle and Cancelled, Khaki while working, LightGreen for OK, Salmon for Failed,
        /// and grey 160,160,160 at alpha 160 for any other value. The components are copied out and
        /// rebuilt; the constructor takes red, green, blue, then alpha.
        /// </summary>
        public global::Android.Graphics.Color StatusBrush
        {
            get
            {
                byte a = 160;
                byte r = 160;
                byte g = 160;
                byte b = 160;

                switch (Status)
                {
                    case CompatibilityTestStatus.Idle:
                        a = r = g = b = 255;
                        break;

                    case CompatibilityTestStatus.Working:
                        {
                            var color = global::Android.Graphics.Color.Khaki;
                            a = color.A;
                            r = color.R;
                            g = color.G;
                            b = color.B;
                        }
                        break;

                    case CompatibilityTestStatus.OK:
                        {
                            var color = global::Android.Graphics.Color.LightGreen;
                            a = color.A;
                            r = color.R;
                            g = color.G;
                            b = color.B;
                        }
                        break;

                    case CompatibilityTestStatus.Failed:
                        {
                            var color = global::Android.Graphics.Color.Salmon;
                            a = color.A;
                            r = color.R;
                            g = color.G;
                            b = color.B;
                        }
                        break;

                    case CompatibilityTestStatus.Cancelled:
                        a = r = g = b = 255;
                        break;
                }

                return new global::Android.Graphics.Color(r, g, b, a);
            }
        }

        /// <summary>
        /// Created in Activate, so the command properties are null before it runs.
        /// </summary>
        private CheckCompatibilityCommandDefinition checkCompatibilityCommand;
        private SaveProfileCommandDefinition saveProfileCommand;
        private CancelCommandDefinition cancelCommand;

        public System.Windows.Input.ICommand CheckCompatibilityCommand
        {
            get => checkCompatibilityCommand;
        }

        public System.Windows.Input.ICommand SaveProfileCommand
        {
            get => saveProfileCommand;
        }

        public System.Windows.Input.ICommand CancelCommand
        {
            get => cancelCommand;
        }

        /// <summary>
        /// Runs the check on a thread-pool task. Only one runs at a time, because CanExecute stays
        /// false until the stored task has completed.
        /// </summary>
        private class CheckCompatibilityCommandDefinition : Command<BooruProfileViewModel>
        {
            private System.Threading.Tasks.Task? checkingTask = null;

            public CheckCompatibilityCommandDefinition(BooruProfileViewModel forViewModel) : base(forViewModel)
            {
            }

            protected override void Dispose(bool disposing)
            {
                if (IsDisposed)
                    return;

                checkingTask = null;

                base.Dispose(disposing);
            }

            ~CheckCompatibilityCommandDefinition()
            {
                Dispose(false);
            }

            protected override bool CanExecute()
            {
                return (checkingTask == null || checkingTask.IsCompleted) && base.CanExecute();
            }

            /// <summary>
            /// Trims name and host on the working profile directly, bypassing the FQDN setter, so
            /// no status reset or lower-casing happens. The handler search then tries, in order:
            /// the handler type already assigned, a hint for the full host, a hint for the parent
            /// host, the manager's direct lookup, and finally a test not restricted to a handler
            /// name.
            /// </summary>
            protected override void Execute()
            {
                ViewModel.HasErrorMessage = false;

                ViewModel.BooruProfile.Name = ViewModel.BooruProfile.Name?.Trim();
                ViewModel.BooruProfile.FQDN = ViewModel.BooruProfile.FQDN?.Trim();

                this.checkingTask = System.Threading.Tasks.Task.Run(async () =>
                {
                    BooruAPIHandler? apiHandler = null;
                    // The token is captured at start, so a host change that swaps the source still
                    // reaches this run through the old token.
                    var cancellationToken = ViewModel.cancellationTokenSource.Token;

                    try
                    {
                        ViewModel.Status = CompatibilityTestStatus.Working;

                        try
                        {
                            // First retests the handler type already on the profile, by its name.
                            if (ViewModel.BooruAPIHandler != null)
                                apiHandler = await BooruAPIHandlersManager.TestBooruAPIHandlersForFQDN(ViewModel.booruProfile.FQDN, ViewModel.booruProfile, cancellationToken, BooruAPIHandlersManager.GetBooruAPIHandlerNameFor(ViewModel.BooruAPIHandler));

                            // The hint key is the host's checksum converted from hex to Base64.
                            // The hint table may be null, and a hint is used only when it maps to
                            // a handler name.
                            if (apiHandler == null && (State.NewsManager.ApiHints?.TryGetValue(ChecksumHelper.HexToBase64(ChecksumHelper.GetChecksumFor(ViewModel.FQDN)), out var hint) ?? false))
                            {
                                var handlerName = BooruAPIHandlersManager.GetBooruAPIHandlerNameFromHint(hint);

                                if (handlerName != null)
                                    apiHandler = await BooruAPIHandlersManager.TestBooruAPIHandlersForFQDN(ViewModel.booruProfile.FQDN, ViewModel.booruProfile, cancellationToken, handlerName);
                            }

                            // Same lookup for the parent host, reusing the hint variable from the
                            // previous test.
                            if (apiHandler == null && (State.NewsManager.ApiHints?.TryGetValue(ChecksumHelper.HexToBase64(ChecksumHelper.GetChecksumFor(ViewModel.ParentFqdn)), out hint) ?? false))
                            {
                                var handlerName = BooruAPIHandlersManager.GetBooruAPIHandlerNameFromHint(hint);

                                if (handlerName != null)
                                    apiHandler = await BooruAPIHandlersManager.TestBooruAPIHandlersForFQDN(ViewModel.booruProfile.FQDN, ViewModel.booruProfile, cancellationToken, handlerName);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure in these targeted steps is shown as an error message on
                            // the UI thread and rethrown to the outer catch. Each step runs only
                            // while apiHandler is null, so it stays null and the status ends as
                            // Failed unless cancelled.
                            Marshaller.MarshalTask(() =>
                            {
                                if (ViewModel != null)
                                {
                                    ViewModel.ErrorMessage = ex.Message.ToString();
                                    ViewModel.HasErrorMessage = true;
                                }
                            });

                            throw ex;
                        }

                        if (apiHandler == null)
                        {
                            // Fallbacks used only when no targeted test found a handler.
                            apiHandler = BooruAPIHandlersManager.GetBooruAPIHandlerForFQDN(ViewModel.booruProfile.FQDN, ViewModel.booruProfile);
                        }

                        if (apiHandler == null)
                        {
                            apiHandler = await BooruAPIHandlersManager.TestBooruAPIHandlersForFQDN(ViewModel.booruProfile.FQDN, ViewModel.booruProfile, cancellationToken);
                        }

                        if (apiHandler != null)
                        {
                            // Initialises the chosen handler with the previewing settings set and
                            // the working profile.
                            apiHandler.Initialize(State.PreviewingSettingsSet, ViewModel.booruProfile);
                        }

                        // If the new handler has the same name as the one already on the profile,
                        // the existing instance is kept, so its state, such as entered
                        // credentials, survives the check.
                        if (apiHandler != null && ViewModel.BooruAPIHandler != null)
                        {
                            if (BooruAPIHandlersManager.GetBooruAPIHandlerNameFor(apiHandler) == BooruAPIHandlersManager.GetBooruAPIHandlerNameFor(ViewModel.BooruAPIHandler))
                            {
                                apiHandler = ViewModel.BooruAPIHandler;
                            }
                        }

                        if (apiHandler != null)
                        {
                            try
                            {
                                await apiHandler.PrepareIfNeeded();

                                await apiHandler.UpdateParametersAsync();
                            }
                            catch (Exception ex)
                            {
                                // Preparation failures are reported the same way; apiHandler is
                                // cleared before rethrowing, so the status ends as Failed.
                                Marshaller.MarshalTask(() =>
                                {
                                    if (ViewModel != null)
                                    {
                                        ViewModel.ErrorMessage = ex.Message.ToString();
                                        ViewModel.HasErrorMessage = true;
                                    }
                                });

                                apiHandler = null;
                                throw;
                            }
                        }

                        // Links the handler to the profile it holds, then tries to fetch the site
                        // icon.
                        if (apiHandler?.BooruProfile != null)
                        {
                            apiHandler.BooruProfile.BooruAPIHandler = apiHandler;
                            await apiHandler.BooruProfile.TryFetchFavIco();
                        }

                        // The result is applied only while the view model is still active. In edit
                        // mode a failed check leaves the existing handler in place; in add mode a
                        // failure sets it to null.
                        if (ViewModel?.IsActivated ?? false)
                        {
                            if ((!ViewModel.IsEditMode) || apiHandler != null)
                                ViewModel.BooruAPIHandler = apiHandler;
                        }
                    }
                    catch (Exception)
                    {

                    }

                    // Unless cancelled, the status reflects only whether a handler was found. An
                    // exception after preparation, for example while fetching the favicon, still
                    // ends as OK.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        // A host change already set the status to Cancelled.
                    }
                    else if (apiHandler == null)
                    {
                        ViewModel.Status = CompatibilityTestStatus.Failed;
                    }
                    else
                    {
                        ViewModel.Status = CompatibilityTestStatus.OK;
                    }
                });
            }
        }

        /// <summary>
        /// Enabled only while SaveButtonIsEnabled holds and the base command allows it.
        /// </summary>
        private class SaveProfileCommandDefinition : Command<BooruProfileViewModel>
        {
            public SaveProfileCommandDefinition(BooruProfileViewModel forViewModel) : base(forViewModel)
            {
            }

            protected override bool CanExecute()
            {
                if (!ViewModel.SaveButtonIsEnabled)
                    return false;

                return base.CanExecute();
            }

            /// <summary>
            /// Normalises name and host, drops partial credentials, and places the working copy
            /// into the profile list. It replaces the existing profile at its index, or appends in
            /// add mode. Then it publishes the settings set to the global state and queues an
            /// asynchronous save.
            /// </summary>
            protected override void Execute()
            {
                ViewModel.BooruProfile.Name = ViewModel.BooruProfile.Name?.Trim();
                ViewModel.BooruProfile.FQDN = ViewModel.BooruProfile.FQDN?.ToLower().Trim();

                if (ViewModel.BooruProfile.BooruAPIHandler is IAuthenticableAPIHandler authenticableAPIHandler)
                {
                    // An empty or null username or password clears both to null.
                    if ((authenticableAPIHandler.Username ?? string.Empty).Equals(string.Empty) || (authenticableAPIHandler.Password ?? string.Empty).Equals(string.Empty))
                    {
                        authenticableAPIHandler.Username = null;
                        authenticableAPIHandler.Password = null;
                    }
                }

                if (ViewModel.ExistingBooruProfile != null)
                {
                    ViewModel.SettingsSet.CloudSettings.BooruProfiles[ViewModel.SettingsSet.CloudSettings.BooruProfiles.IndexOf(ViewModel.ExistingBooruProfile)] = ViewModel.BooruProfile;
                }
                else
                {
                    ViewModel.SettingsSet.CloudSettings.BooruProfiles.Add(ViewModel.BooruProfile);
                }

                State.SettingsSet = ViewModel.SettingsSet;

                // The write to storage runs later through the operations queue, so Execute returns
                // before it completes.
                Services.OperationsManager.AddQueuedPendingOperation(this, null, async (sender, parameter) =>
                {
                    await Helpers.SettingsHelper.SaveSettings(State.SettingsSet);
                });
            }
        }

        private class CancelCommandDefinition : Command<BooruProfileViewModel>
        {
            public CancelCommandDefinition(BooruProfileViewModel forViewModel) : base(forViewModel)
            {
            }

            /// <summary>
            /// Has no work of its own.
            /// </summary>
            protected override void Execute()
            {
            }
        }

        /// <summary>
        /// Idle is 0, so a new view model's status is already Idle before Activate.
        /// </summary>
        private enum CompatibilityTestStatus
        {
            Idle = 0,
            Working = 1,
            OK = 2,
            Failed = 3,
            Cancelled = 4,
        }
    }
}
