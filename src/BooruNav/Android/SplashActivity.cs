/*
 * Launcher activity that starts the application. On a resume with no stored splash view model, it
 * activates a SplashViewModel through the navigation state, stores it in State.SplashViewModel,
 * binds it, initializes State and starts the application engine on a background thread. Later
 * resumes reuse the stored view model and bind only what is unbound. While
 * DalbeNia.Emvvm.State.IsStartInProgress is set, pause keeps the binding and destroy leaves the
 * view model on the stack. A storage-permission result is reduced to one flag for the binder, and
 * State is told when the binder reports valid permissions.
 */
using Android;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics.Drawables;
using Android.Graphics.Drawables.Shapes;
using Android.OS;
using Android.Runtime;
using Android.Telecom;
using Android.Widget;
using AndroidX.AppCompat.App;
using Microsoft.Maui.Storage;
using BooruNav.Android.Binders;
using BooruNav.Android.PlatformEvents;
using BooruNav.Android.PlatformUtils;
using BooruNav.Helpers;
using BooruNav.Models.Settings;
using BooruNav.Services;
using BooruNav.ViewModels;
using Java.Security;

namespace BooruNav.Android
{
    [Activity(Theme = "@style/Splash", MainLauncher = true, NoHistory = false, ConfigurationChanges = ConfigChanges.KeyboardHidden | ConfigChanges.Orientation | ConfigChanges.ScreenLayout | ConfigChanges.ScreenSize | ConfigChanges.SmallestScreenSize, ResizeableActivity = true)]
    [Register("com.example.BooruNav.Android.SplashActivity")]
    public class SplashActivity : AppCompatActivity
    {
        private readonly string[] permissions = new string[]
        {
            Manifest.Permission.WriteExternalStorage
        };

        SplashViewModel ViewModel;
        SplashViewModelBinder ViewModelBinder;

        ImageView ivSplashIcon;

        /// <summary>
        /// Yields true only when WriteExternalStorage is in the returned list and its grantResults
        /// entry at the same index is Granted. For example, [WriteExternalStorage] with [Granted]
        /// gives true, while a null list, an empty list or a denied entry gives false.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            bool fileWritePermissionGranted = false;

            if (permissions != null)
            {

                for (int i = 0; i < permissions.Length; ++i)
                {
                    if (permissions[i] == Manifest.Permission.WriteExternalStorage)
                    {
                        if (grantResults.Length > 0 && grantResults[i] == Permission.Granted)
                        {
                            fileWritePermissionGranted = true;
                        }
                    }
                }
            }

            ViewModelBinder.NotifyPermissionsUpdated(fileWritePermissionGranted);
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Initializes the MAUI platform APIs with this activity and its saved state.
            Microsoft.Maui.ApplicationModel.Platform.Init(this, savedInstanceState);
            Microsoft.Maui.ApplicationModel.Platform.Init(this, savedInstanceState);
        }

        protected override void OnResume()
        {
            base.OnResume();

            // Validate if app already has permissions and navigate to initial view
            if (State.SplashViewModel != null && DalbeNia.Emvvm.State.IsStartInProgress)
            {
                // Startup is still running with an existing view model, so the layout and binding
                // from the earlier resume are left as they are.
                return;
            }

            SetContentView(Resource.Layout.activity_splash);

            if (State.SplashViewModel != null)
            {
                // Reuse path: navigates to the stored view model again. The binder is created only
                // if missing and bound only if unbound, since OnPause may have unbound it.
                OnNavigatedTo(new NavigationEventArgs(State.SplashViewModel));

                if (ViewModelBinder == null)
                {
                    ViewModelBinder = new SplashViewModelBinder();
                }

                if (!ViewModelBinder.IsBound)
                {
                    ViewModelBinder.BindTo(this, ApplicationContext, ViewModel);
                }

                State.ReinitializeIfRequired();
            }
            else if (State.SplashViewModel == null)
            {
                // First-run path. Initialization and the engine start are skipped when already
                // done. Start runs on a new thread, so OnResume is not blocked. The callback
                // returns true.
                DalbeNia.Emvvm.State.TryActivateAndAddToStack<SplashViewModel>((newViewModel) =>
                {
                    State.SplashViewModel = newViewModel;

                    OnNavigatedTo(new NavigationEventArgs(newViewModel));

                    ViewModelBinder = new SplashViewModelBinder();

                    ViewModelBinder.BindTo(this, ApplicationContext, ViewModel);

                    if (!State.IsInitialized)
                    {
                        State.Initialize();
                    }

                    if (!State.HasStarted)
                    {
                        new System.Threading.Thread(() =>
                        {
                            State.ApplicationEngine.Start();
                        }).Start();
                    }

                    return true;
                });
            }

            // Runs after either path: screen data is refreshed, and State is notified if the
            // binder already sees valid permissions.
            OrientationHelper.UpdateScreenData(this);

            if (ViewModelBinder.CheckIfHasValidPermissions())
            {
                State.NotifyFilePermissionsGranted();
            }
        }

        protected override void OnPause()
        {
            base.OnPause();

            // During startup the binder stays bound across pauses. Otherwise it is unbound here
            // and rebound by the next OnResume.
            if (!DalbeNia.Emvvm.State.IsStartInProgress)
            {
                ViewModelBinder?.Unbind();
            }
        }

        protected override void OnDestroy()
        {
            // A normal destroy removes the splash view model from the stack. During startup only
            // the field is cleared, so State.SplashViewModel stays available for the next resume.
            if (!DalbeNia.Emvvm.State.IsStartInProgress)
            {
                OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Back));
            }
            else
            {
                ViewModel = null;
            }

            GCHelper.DisposeAndSetNull(ref ViewModelBinder);

            base.OnDestroy();
        }

        private void OnNavigatedTo(NavigationEventArgs e)
        {
            DalbeNia.Emvvm.State.NotifyNavigationCompleted();

            // Unlike the other screens, the field is taken from the parameter in every navigation
            // mode.
            ViewModel = (SplashViewModel)e.Parameter;

            ViewModel.OnNavigatedTo();
        }
        private void OnNavigatedFrom(NavigationEventArgs e)
        {
            ViewModel.OnNavigatedFrom();

            // Back mode removes the view model from the stack and clears the field.
            if (e.NavigationMode == NavigationMode.Back)
            {
                DalbeNia.Emvvm.State.RemoveFromStack(ViewModel);

                ViewModel = null;
            }
        }
    }
}
