using System;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.OS;

namespace DalbeNia.Emvvm.Services
{
    /// <summary>
    /// Runs work on the UI thread, from any thread.
    /// </summary>
    public static class Marshaller
    {
        private static MarshallerOptions options;
        private static SynchronizationContext uiContext;

        /// <summary>
        /// Gives the marshaller its way to the current activity; needed before anything is marshalled
        /// without an activity of its own.
        /// </summary>
        public static void Preinitialize(MarshallerOptions options)
        {
            Marshaller.options = options;
            CaptureUiContext();
        }

        /// <summary>
        /// Remembers the calling thread's synchronization context, if any, as the UI's; used when no
        /// activity is at hand.
        /// </summary>
        internal static void CaptureUiContext()
        {
            uiContext ??= SynchronizationContext.Current;
        }

        /// <summary>
        /// Runs the action on the UI thread of the given activity, or of the current one when none is
        /// given. On the UI thread itself it runs at once. With no activity and no UI context (before
        /// the app has a screen) it runs on the calling thread.
        /// </summary>
        /// <param name="action">The work.</param>
        /// <param name="activity">The activity whose UI thread runs it.</param>
        /// <param name="onFailure">Runs instead when the work throws; without it the exception goes on to
        /// the UI thread, as an exception in posted work does on the platform.</param>
        /// <returns>A task that completes when the work has run, faulted if it threw.</returns>
        public static Task MarshalTask(Action action, Activity activity = null, Action onFailure = null)
        {
            var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            void Run()
            {
                try
                {
                    action();
                    completion.TrySetResult();
                }
                catch (Exception ex)
                {
                    completion.TrySetException(ex);
                    if (onFailure == null)
                        throw;
                    onFailure();
                }
            }

            if (IsUiThread())
            {
                Run();
                return completion.Task;
            }

            activity ??= GetCurrentActivity();
            if (activity != null)
                activity.RunOnUiThread(Run);
            else if (uiContext != null)
                uiContext.Post(_ => Run(), null);
            else
                Run();
            return completion.Task;
        }

        /// <summary>
        /// Runs the action on the UI thread of the current activity, with a handler of its failure.
        /// </summary>
        public static Task MarshalTask(Action action, Action onFailure) => MarshalTask(action, null, onFailure);

        private static bool IsUiThread()
        {
            var looper = Looper.MyLooper();
            return looper != null && looper == Looper.MainLooper;
        }

        private static Activity GetCurrentActivity()
        {
            try
            {
                return options?.GetCurrentActivityFn?.Invoke();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
