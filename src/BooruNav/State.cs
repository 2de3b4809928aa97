/*
 * Holds the app's shared static state and runs its startup sequence. Initialize sets up the web
 * layer, builds the managers and the engine, then gives the splash view model an ordered list of
 * task lists. Each TaskInfo pairs splash texts with an async step and buttons that call back into
 * RetryTask, SkipTask or ShowPermissionsPrompt. Later steps read flags set by earlier steps or by
 * the user, such as SettingsSet, FilePermissionsGranted and ShouldPromptForRestore, so the order
 * of the list matters. When the splash reports completion, IsInitialized becomes true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Android.Widget;
using BooruNav.Helpers;
using BooruNav.Interfaces;
using BooruNav.Models.Settings;
using BooruNav.Models.Splash;
using BooruNav.Models.TagsHistory;
using BooruNav.Services;
using BooruNav.ViewModels;
using DalbeNia.AuthClient.Services;
using DalbeNia.BooruClient.Models;
using DalbeNia.Common.Models;
using DalbeNia.Common.Services;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Enums;
using DalbeNia.Emvvm.Helpers;
using DalbeNia.Emvvm.Interfaces;
using DalbeNia.Emvvm.Models;
using DalbeNia.Emvvm.Services;
using DalbeNia.Services.TagIdentifier;
using Application = Android.App.Application;
using BooruAPIHandler = DalbeNia.BooruClient.Models.BooruAPIHandler;

namespace BooruNav;

/// <summary>
/// All members are static and shared across the process. SplashViewModel must be assigned before
/// Initialize or ReinitializeIfRequired runs, because both dereference it without a null check.
/// </summary>
internal static class State
{
    /// <summary>
    /// Set by the static initializer when the class is first used, so it can be later than process
    /// start.
    /// </summary>
    internal static DateTime StartupTime = DateTime.Now;

    internal readonly static AppInfo AppInfo = new AppInfo();
    internal static AuthManager AuthManager { get; private set; }
    internal static ApiService ApiService { get; private set; }
    internal static bool IsInRestoreProcess { get; set; } = false;
    internal static bool AppHasSucessfullyInitialized { get; set; } = false;
    private static bool SkippedConnectionTest { get; set; }
    /// <summary>
    /// Evaluated on every read. It yields null when settings are not loaded yet or no booru profile
    /// is selected, so callers must handle null.
    /// </summary>
    internal static BooruAPIHandler BooruAPIHandler => SettingsSet?.LocalSettings?.SelectedBooruProfileItem?.BooruAPIHandler;
    internal static ApplicationEngine ApplicationEngine { get; private set; }
    /// <summary>
    /// Written by the previous-state check: true when the saved state is valid or the stored
    /// preference asks to restore.
    /// </summary>
    private static bool ShouldAttemptRestore = false;
    /// <summary>
    /// Stays false until NotifyFilePermissionsGranted runs. While it is false, the permission step
    /// in Initialize keeps waiting on the user.
    /// </summary>
    internal static bool FilePermissionsGranted { get; private set; } = false;

    /// <summary>
    /// No member sets the flag back to false, so a grant lasts for the rest of the process.
    /// </summary>
    internal static void NotifyFilePermissionsGranted()
    {
        FilePermissionsGranted = true;
    }

    internal static TagIdentifier TagIdentifier { get; private set; }

    internal static SettingsSet SettingsSet { get; set; }

    /// <summary>
    /// While the settings screen holds a set that differs from the active one, that set is
    /// returned, so storage callbacks see unsaved edits. Otherwise the active SettingsSet is
    /// returned, which is null before the settings step has run.
    /// </summary>
    internal static SettingsSet PreviewingSettingsSet
    {
        get
        {
            if (SettingsViewModel?.SettingsSet != null && SettingsViewModel.SettingsSet != SettingsSet)
            {
                return SettingsViewModel.SettingsSet;
            }

            return SettingsSet;
        }
    }
    internal static TagsHistory TagsHistory { get; set; }
    internal static IVisualAdjuster VisualAdjuster { get; set; }
    internal static bool IsInitialized { get; private set; }

    /// <summary>
    /// True only while a restore is in progress and initialization has not yet succeeded.
    /// </summary>
    internal static bool ShouldRestoreData => IsInRestoreProcess && !AppHasSucessfullyInitialized;
    internal static bool ShouldRestartApp => !AppHasSucessfullyInitialized;

    /// <summary>
    /// False when no engine exists yet or the engine is in Stop or InitialState. Every other status
    /// counts as started.
    /// </summary>
    internal static bool HasStarted => ApplicationEngine != null && (ApplicationEngine.Status != EngineStatusCode.Stop && ApplicationEngine.Status != EngineStatusCode.InitialState);
    internal static Screen Screen { get; set; }
    internal static IAPManager IAPManager { get; set; }

    internal static NewsManager NewsManager { get; set; }

    internal static SettingsViewModel SettingsViewModel { get; set; }

    internal static SplashViewModel SplashViewModel { get; set; }

    // The navigation stack lives in DalbeNia.Emvvm.State; these forward to it for the screens that
    // reach it through this class.
    internal static bool TryActivateAndAddToStack<T>(Func<T, bool> navigate, Action<T> onSuccess = null, Func<T, Func<T, bool>, Action, bool> onFailure = null) where T : ObservableViewModel, new() => DalbeNia.Emvvm.State.TryActivateAndAddToStack(navigate, onSuccess, onFailure);
    /// <summary>
    /// The id returned here is the key that GetExtra later uses to fetch the same view model.
    /// </summary>
    internal static int MakeExtra(ObservableViewModel viewModel) => DalbeNia.Emvvm.State.MakeExtra(viewModel);
    internal static T GetExtra<T>(int id) where T : ObservableViewModel => DalbeNia.Emvvm.State.GetExtra<T>(id);
    internal static IEnumerable<ObservableViewModel> NavigationStack => DalbeNia.Emvvm.State.NavigationStack;
    /// <summary>
    /// keep defaults to 1 and is passed through unchanged to the navigation library.
    /// </summary>
    internal static void ResetToRoot(int keep = 1) => DalbeNia.Emvvm.State.ResetToRoot(keep);
    internal static void NotifyNavigationCompleted() => DalbeNia.Emvvm.State.NotifyNavigationCompleted();
    internal static void RemoveFromStack(ObservableViewModel viewModel) => DalbeNia.Emvvm.State.RemoveFromStack(viewModel);

    /// <summary>
    /// Set only by the previous-state check, when no saved state is found and no restore preference
    /// is stored. It makes the Restore state step wait for the user's answer.
    /// </summary>
    private static bool ShouldPromptForRestore = false;

    /// <summary>
    /// Clears a pending restart in the navigation library first. Then, if the splash had already
    /// finished loading, it calls NotifyLoadCompleted again. The result tells the caller whether
    /// loading had completed, so a false result means startup is still running.
    /// </summary>
    internal static bool ReinitializeIfRequired()
    {
        if (DalbeNia.Emvvm.State.IsRestartInProgress)
        {
            DalbeNia.Emvvm.State.NotifyRestartCompleted();
        }

        if (SplashViewModel.IsLoadCompleted)
        {
            SplashViewModel.NotifyLoadCompleted();
        }

        return SplashViewModel.IsLoadCompleted;
    }

    /// <summary>
    /// Meant to run once. A second call would build new managers and engine, and would add a second
    /// LoadCompleted subscription.
    /// </summary>
    internal static void Initialize()
    {
        // Returns true when the platform reports no TLS errors. Otherwise, and only before a fixed
        // cutoff date, it walks the chain and accepts when an element matches both the pinned
        // thumbprint and the pinned public key. Anything else ends in rejection.
        Web.Initialize(AppInfo, (message, cert, chain, errors) =>
        {
            if (errors == System.Net.Security.SslPolicyErrors.None)
            {
                return true; //Is valid
            }

            string publicKeyString = cert.GetPublicKeyString();

            if (DateTime.Now < new DateTime(2025, 2, 1))
            {
                foreach (var elem in chain.ChainElements)
                {
                    if (elem.Certificate.Thumbprint == "DAC9024F54D8F6DF94935FB1732638CA6AD77C13"
                            && elem.Certificate.GetPublicKeyString() == "3082010A0282010100DFAFE99750088357B4CC6265F69082ECC7D32C6B30CA5BECD9C37DC740C118148BE0E83376492AE33F214993AC4E0EAF3E48CB65EEFCD3210F65D22AD9328F8CE5F777B0127BB595C089A3A9BAED732E7A0C063283A27E8A1430CD11A0E12A38B9790A31FD50BD8065DFB7516383C8E28861EA4B6181EC526BB9A2E24B1A289F48A39E0CDA098E3E172E1EDD20DF5BC62A8AAB2EBD70ADC50B1A25907472C57B6AAB34D63089FFE568137B540BC8D6AEEC5A9C921E3D64B38CC6DFBFC94170EC1672D526EC38553943D0FCFD185C40F197EBD59A9B8D1DBADA25B9C6D8DFC115023AABDA6EF13E2EF55C089C3CD68369E4109B192AB62957E3E53D9B9FF0025D0203010001")
                    {
                        return true;
                    }

                    // The expiry string is tried with the current culture, then the invariant
                    // culture, then an exact month/day/year pattern. The walk stops at the first
                    // element whose expiry parses and lies in the past. An element whose expiry
                    // does not parse is skipped, and the walk goes on.
                    if ((DateTime.TryParse(elem.Certificate.GetExpirationDateString(), out DateTime parsedDate)
                            || DateTime.TryParse(elem.Certificate.GetExpirationDateString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate)
                            || DateTime.TryParseExact(elem.Certificate.GetExpirationDateString(), "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate))
                        && DateTime.Now > parsedDate)
                        break;
                }
            }

            return false; //Is not valid
        });

        // Built in dependency order: ApiService takes AuthManager, and IAPManager takes
        // ApiService.
        AuthManager = new AuthManager(AppInfo, false);

        ApiService = new ApiService(AppInfo, AuthManager);
        IAPManager = new IAPManager(ApiService);

        OperationsManager.Initialize();

        AppDomain.CurrentDomain.UnhandledException += (o, e) =>
        {
        };

        NewsManager = new NewsManager();

        SuperSafeFilterManager.Initialize();

        // ??= keeps a Screen that was assigned before Initialize.
        Screen ??= new Screen();
        TagIdentifier = new TagIdentifier(AppInfo);
        ApplicationEngine = new ApplicationEngine();
        // An engine failure leads to a restart through the handler below.
        ApplicationEngine.OnExecutionFailed += ApplicationEngine_OnExecutionFailed;
        VisualAdjuster = new PhoneVisualAdjuster();

        // Task lists are added in order. The closing stages rely on results from the earlier ones,
        // such as a loaded SettingsSet and the restore flags.
        List<TaskList> tasklists = new List<TaskList>();

        tasklists.Add(new TaskList(new TaskInfo("Internet connection", "Checking for internet connection...", "Failed to connect to the internet", async () =>
        {
            // Gives Marshaller its activity getter before any later step marshals work, such as
            // the storage toasts below.
            Marshaller.Preinitialize(new MarshallerOptions
            {
                GetCurrentActivityFn = () => Microsoft.Maui.ApplicationModel.Platform.CurrentActivity,
            });
            await Task.Delay(100);
        }, null, new TaskAction[]
        {
            new TaskAction("Retry", RetryTask)
        })));
        tasklists.Add(new TaskList(new TaskInfo("Internet connection", "Checking for internet connection...", "Failed to connect to the internet", async () =>
        {
            // Endpoint revalidation offers only Retry, because the network-dependent steps that
            // follow cannot be skipped past it.
            await AppInfo.RevalidateEndpoints();
        }, null, new TaskAction[]
        {
            new TaskAction("Retry", RetryTask)
        })));
        tasklists.Add(new TaskList(new TaskInfo("Storage check", "Checking available space...", "Failed to check available space in the device", async () =>
        {
            // These delegates are read lazily whenever FileManager calls them, so they follow
            // PreviewingSettingsSet as settings load or are edited. CheckIfIsDefaultStorageFn
            // matches when the configured path equals either the device's main path or its
            // fallback path.
            await FileManager.Preinitialize(AppInfo.AppNameOnly, new FileManagerOptions
            {
                SettingsLoadedSuccessfullyFn = () => PreviewingSettingsSet != null,
                NotifyStorageEventFn = (message) =>
                {
                    // The toast is shown only when an activity exists, and it is marshalled
                    // because Android toasts must be shown from the UI thread.
                    if (Microsoft.Maui.ApplicationModel.Platform.CurrentActivity != null)
                        Marshaller.MarshalTask(() => Toast.MakeText(Microsoft.Maui.ApplicationModel.Platform.CurrentActivity, message, ToastLength.Long).Show());
                },
                ChangeToFallbackStorageFn = (fallbackPath) => { PreviewingSettingsSet.DeviceSettings.StoragePath = fallbackPath; },
                GetNextStoragePathFn = () => PreviewingSettingsSet.DeviceSettings.StoragePath,
                NotifyStorageDeviceInfosUpdatedFn = StorageHelper.UpdateListWith,
                SaveMediaToDownloadsFolderFn = () => PreviewingSettingsSet.DeviceSettings.SaveMediaToDownloadsFolder,
                CheckIfIsDefaultStorageFn = (storageDeviceInfo) =>
                    PreviewingSettingsSet.DeviceSettings.StoragePath == storageDeviceInfo.Path
                    || PreviewingSettingsSet.DeviceSettings.StoragePath != null
                        && storageDeviceInfo.Path != null
                        && PreviewingSettingsSet.DeviceSettings.StoragePath.Equals(storageDeviceInfo.Path)

                    || PreviewingSettingsSet.DeviceSettings.StoragePath == storageDeviceInfo.FallbackPath
                    || PreviewingSettingsSet.DeviceSettings.StoragePath != null
                        && storageDeviceInfo.FallbackPath != null
                        && PreviewingSettingsSet.DeviceSettings.StoragePath.Equals(storageDeviceInfo.FallbackPath),
                GetCurrentActivityFn = () => Microsoft.Maui.ApplicationModel.Platform.CurrentActivity,
                GetCurrentContextFn = () => Microsoft.Maui.ApplicationModel.Platform.AppContext
            });
        }, null, new TaskAction[]
        {
            new TaskAction("Continue", SkipTask),
        })));
        tasklists.Add(new TaskList(new TaskInfo("Load cache", "Loading cache...", "Failed to load cache", async () =>
        {
            await IAPManager.Initialize();
        }, null, new TaskAction[]
        {
            new TaskAction("Continue", SkipTask),
        })));
        tasklists.Add(new TaskList(new TaskInfo("Load cache", "Loading cache...", "Failed to load cache", async () =>
        {
            // News loading needs the network, so it returns early once the connection test has
            // been marked skipped.
            if (SkippedConnectionTest)
                return;

            await NewsManager.Initialize();
        }, null, new TaskAction[]
        {
            new TaskAction("Continue", SkipTask),
        })));
        tasklists.Add(new TaskList(new TaskInfo("Load settings", "Loading settings...", "Failed to load settings", async () =>
        {
            if (SkippedConnectionTest)
                return;

            await AuthManager.LoadCredentials();
        }, null, new TaskAction[]
        {
            new TaskAction("Continue", SkipTask),
        })));
        tasklists.Add(new TaskList(new TaskInfo("Load settings", "Loading settings...", "Failed to load settings", async () =>
        {
            // Settings offer only Retry. This step replaces SettingsSet, which every later step
            // reads. MuteOnStartup forces IsMuted on at each launch, whatever the last session
            // left.
            State.SettingsSet = await SettingsHelper.LoadSettings();

            if (State.SettingsSet?.DeviceSettings?.MuteOnStartup == true)
            {
                State.SettingsSet.DeviceSettings.IsMuted = true;
            }
        }, null, new TaskAction[]
        {
            new TaskAction("Retry", RetryTask),
        })));
        tasklists.Add(new TaskList(new TaskInfo("Check file system permissions", "Checking file system permissions...", "Booru Nav needs permissions to download pictures", () =>
        {
            // Returns null instead of a Task while permission is missing. The step then waits for
            // Grant or Ignore rather than completing by itself.
            if (!FilePermissionsGranted)
            {
                //It needs to be the last task since it depends on user inputs
                return null;
            }
            else
            {
                return Task.CompletedTask;
            }
        }, null, new TaskAction[]
        {
            new TaskAction("Ignore", SkipTask),
            new TaskAction("Grant", ShowPermissionsPrompt),
        })));
        // This list groups four steps into one stage: news, sync, downloads folder initialization
        // and the previous-state check.
        tasklists.Add(new TaskList(new TaskInfo("Get news", "Getting news...", "Failed to get news", async () =>
        {
            if (SkippedConnectionTest)
                return;

            await NewsManager.FetchNews();
        }, null, new TaskAction[]
        {
            new TaskAction("Retry", RetryTask),
        }), new TaskInfo("Load settings", "Loading settings...", "Failed to load settings", async () =>
        {
            // The `!= true` check also covers a null UserInfo, so sync runs only for a known
            // logged-in user.
            if (SkippedConnectionTest || ApiService.UserInfo?.IsLoggedIn != true)
                return;

            await ApiService.InitializeSync();
        }, null, new TaskAction[]
        {
            new TaskAction("Continue", SkipTask),
        }), new TaskInfo("Check file system permissions", "Checking file system permissions...", "Downloads folder permissions check failed", async () =>
        {
            await FileManager.Initialize(null, null, false);
        }, null, new TaskAction[]
        {
            new TaskAction("Continue", SkipTask),
            new TaskAction("Retry", RetryTask),
        }), new TaskInfo("Check for previous state", "Checking for previous state...", "Failed to check for previous state", async () =>
        {
            // A null settings set or ShouldSaveState being false skips the check, leaving both
            // restore flags false.
            if (SettingsSet?.DeviceSettings?.ShouldSaveState != true)
                return;

            // With ConfigureAwait(false) the code after this await may run off the UI thread. The
            // switch below only sets flags and notifies the engine.
            StateRestoreStatus stateRestoreStatus = await State.ApplicationEngine.CheckIfThereIsAnStateToRestore().ConfigureAwait(false);

            switch (stateRestoreStatus)
            {
                // A fresh state has nothing to restore, so the engine is told its state is
                // invalid.
                case StateRestoreStatus.NewState:
                    ApplicationEngine.NotifyInvalidState();
                    ShouldAttemptRestore = false;
                    break;
                case StateRestoreStatus.Valid:
                    ShouldAttemptRestore = true;
                    break;
                case StateRestoreStatus.NotFound:
                // Without a usable saved state, the stored preference decides. false starts anew,
                // true attempts a restore, and no stored value (null) defers the choice to the
                // user prompt.
                default:
                    if (SettingsSet?.DeviceSettings?.ShouldRestoreStatePreference == false)
                    {
                        ApplicationEngine.NotifyInvalidState();
                        ShouldAttemptRestore = false;
                    }
                    else if (SettingsSet?.DeviceSettings?.ShouldRestoreStatePreference == true)
                    {
                        ShouldAttemptRestore = true;
                    }
                    else
                    {
                        ShouldPromptForRestore = true;
                    }
                    break;
            }
        }, null, new TaskAction[]
        {
            new TaskAction("Continue", SkipTask),
        })));
        tasklists.Add(new TaskList(new TaskInfo("Resume downloads", "Checking for pending downloads...", "Failed to resume downloads", async () =>
        {
            await DownloadManager.Initialize();
        }, null, new TaskAction[]
        {
            new TaskAction("Continue", SkipTask),
        }), new TaskInfo("Restore state", "Restoring state...", "The app was closed recently, should it attempt to restore or start anew?", () =>
        {
            // Waits by returning null only when the previous check deferred to the user. Otherwise
            // it completes at once.
            if (ShouldPromptForRestore)
            {
                return null;
            }
            else
            {
                return Task.CompletedTask;
            }
        }, new TaskCheckbox[]
        {
            new TaskCheckbox("Remember my choice")
        }, new TaskAction[]
        {
            new TaskAction("Restore", (taskCheckboxes) =>
            {
                // Index 0 is the "Remember my choice" checkbox, the only one defined. When it is
                // checked, the preference is saved without awaiting the write, so the splash moves
                // on immediately.
                if (taskCheckboxes.ElementAt(0).Checked)
                {
                    SettingsSet.DeviceSettings.ShouldRestoreStatePreference = true;
                    SettingsHelper.SaveSettings(SettingsSet).ConfigureAwait(false);
                }

                SkipTask(taskCheckboxes);
            }),
            new TaskAction("New", (taskCheckboxes) =>
            {
                if (taskCheckboxes.ElementAt(0).Checked)
                {
                    SettingsSet.DeviceSettings.ShouldRestoreStatePreference = false;
                    SettingsHelper.SaveSettings(SettingsSet).ConfigureAwait(false);
                }

                ApplicationEngine.NotifyInvalidState();

                SkipTask(taskCheckboxes);
            }),
        }), new TaskInfo("Load cache", "Loading cache...", "Failed to load cache", async () =>
        {
            await TagsHistoryManager.Initialize();
        }, null, null, true), new TaskInfo("Load cache", "Loading cache...", "Failed to load cache", async () =>
        {
            // Ad-free users who chose reduced speed restrictions wait 3000 ms before the tag
            // identifier starts. Everyone else waits 7000 ms.
            if (IAPManager.IsAdFree && SettingsSet.DeviceSettings.ReduceSpeedRestrictions)
            {
                await Task.Delay(3000);
            }
            else
            {
                await Task.Delay(7000);
            }

            TagIdentifier.Initialize();
        }, null, null, true)));

        var tasklistsArray = tasklists;
        // The subscription is made before NotifyLoadStart, so a completion raised during start is
        // not missed.
        SplashViewModel.LoadCompleted += SplashViewModel_LoadCompleted;
        SplashViewModel.NotifyLoadStart(tasklistsArray);
    }

    /// <summary>
    /// Runs once loading completes. IsInitialized stays false until then.
    /// </summary>
    private static void SplashViewModel_LoadCompleted()
    {
        IsInitialized = true;
    }

    /// <summary>
    /// Each button handler ignores its checkboxes. Only the restore buttons read them.
    /// </summary>
    private static void RetryTask(IEnumerable<TaskCheckbox> checkboxes)
    {
        SplashViewModel.RetryTask();
    }

    private static void SkipTask(IEnumerable<TaskCheckbox> checkboxes)
    {
        SplashViewModel.SkipTask();
    }

    /// <summary>
    /// Requests permissions, then reruns the step. The rerun completes only if
    /// NotifyFilePermissionsGranted has been called by that time; otherwise the step waits again.
    /// </summary>
    private static void ShowPermissionsPrompt(IEnumerable<TaskCheckbox> checkboxes)
    {
        SplashViewModel.PerformPermissionsRequest();

        SplashViewModel.RetryTask();
    }

    /// <summary>
    /// The restart is not awaited, and the arguments are ignored, so any execution failure leads to
    /// a restart.
    /// </summary>
    private static void ApplicationEngine_OnExecutionFailed(IEngine<EngineStatusCode> arg1, EngineStatusCode arg2)
    {
        ApplicationEngine.RestartAsync().ConfigureAwait(false);
    }
}
