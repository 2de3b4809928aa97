using Android.App;
using Android.Content;

using DalbeNia.Emvvm.Base;

namespace BooruNav.Android.PlatformUtils
{
    /// <summary>
    /// Decisions the activities share about when to restart the app and when to bind their views.
    /// </summary>
    internal static class LifecycleHelper
    {
        /// <summary>
        /// Screens created before any screen has resumed (a restored stack being rebuilt) defer
        /// their binding to their own resume; the first eager screen to resume turns this off.
        /// </summary>
        private static bool isLazyInitializationEnabled = true;

        /// <summary>
        /// True when Android recreated a screen in a process where the start sequence never ran, so
        /// none of the state the screen needs exists.
        /// </summary>
        internal static bool ShouldRestartApp(Activity activity, Context context) => !State.IsInitialized;

        /// <summary>
        /// Relaunches the start sequence from the splash screen on a fresh task; the caller then
        /// finishes itself.
        /// </summary>
        internal static void RestartApp(Activity activity, Context context)
        {
            var intent = new Intent(context, typeof(SplashActivity));
            intent.AddFlags(ActivityFlags.NewTask | ActivityFlags.ClearTask);
            activity.StartActivity(intent);
        }

        /// <summary>
        /// A screen binds unless it is only being disposed and already holds its view model.
        /// </summary>
        internal static bool CheckIfRequiresInitialization(Activity activity, bool forDisposal, ObservableViewModel vm) => !forDisposal || vm == null;

        /// <summary>
        /// Binding is deferred while lazy initialization is on and the screen is not the resumed
        /// one; disposal never defers.
        /// </summary>
        internal static bool IsLazyInitialization(Activity activity, bool forDisposal) =>
            !forDisposal && isLazyInitializationEnabled && !ReferenceEquals(Microsoft.Maui.ApplicationModel.Platform.CurrentActivity, activity);

        internal static void DisableLazyInitialization() => isLazyInitializationEnabled = false;
    }
}
