using System;
using System.Collections.Generic;
using System.Linq;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Services;

namespace DalbeNia.Emvvm
{
    /// <summary>
    /// The navigation stack of view models, root first, and the hand-over of view models to the
    /// screens that show them. View models that leave the stack are deactivated at once and disposed
    /// by the next <see cref="PerformGarbageCollection"/>.
    /// </summary>
    public static class State
    {
        // A navigation that was never acknowledged stops holding back garbage collection after this.
        private static readonly TimeSpan NavigationTimeout = TimeSpan.FromSeconds(10);
        // A screen being closed may still call its view model for a moment after leaving the stack.
        private static readonly TimeSpan ReleaseGracePeriod = TimeSpan.FromMilliseconds(250);

        private static readonly object sync = new();
        private static readonly List<ObservableViewModel> stack = new();
        private static readonly List<(ObservableViewModel ViewModel, DateTime Time)> released = new();
        private static readonly Dictionary<int, ObservableViewModel> extras = new();
        private static int nextExtraId;
        private static int activatingDepth;
        private static bool hasStartCompleted;
        private static DateTime? navigationStartTime;

        /// <summary>
        /// The view models on the stack; element 0 is the root.
        /// </summary>
        public static IEnumerable<ObservableViewModel> NavigationStack
        {
            get
            {
                lock (sync)
                    return stack.ToArray();
            }
        }

        /// <summary>
        /// True from the app's start until the first screen finished loading.
        /// </summary>
        public static bool IsStartInProgress { get; private set; }

        /// <summary>
        /// True when every screen was left after a completed start, so the next start reuses what is
        /// already loaded.
        /// </summary>
        public static bool IsRestartInProgress { get; private set; }

        /// <summary>
        /// True while a saved navigation state is being restored.
        /// </summary>
        public static bool IsRestorationInProgress { get; private set; }

        /// <summary>
        /// Changes with every change of the stack.
        /// </summary>
        internal static int StackVersion { get; private set; }

        /// <summary>
        /// Depth of the view model being activated, or the next free depth when none is.
        /// </summary>
        internal static int ActivatingDepth => activatingDepth > 0 ? activatingDepth : TopDepth + 1;

        private static int TopDepth
        {
            get
            {
                lock (sync)
                    return stack.Count == 0 ? 0 : stack[^1].ActivationDepth;
            }
        }

        /// <summary>
        /// Creates a <typeparamref name="T"/>, activates it and, once active, adds it to the stack and
        /// navigates to it.
        /// </summary>
        /// <param name="navigate">Opens the view model's screen; returns whether it did.</param>
        /// <param name="onSuccess">Called with the view model once it is on the stack and shown.</param>
        /// <param name="onFailure">Activates the view model given the success and failure handlers it
        /// must call; by default its parameterless <see cref="ObservableViewModel.Activate{T}"/>.</param>
        /// <returns>True if the view model was activated and shown.</returns>
        public static bool TryActivateAndAddToStack<T>(Func<T, bool> navigate, Action<T> onSuccess = null, Func<T, Func<T, bool>, Action, bool> onFailure = null) where T : ObservableViewModel, new()
        {
            return TryActivateAndAddToStack(new T(), navigate, onSuccess, onFailure);
        }

        /// <summary>
        /// Activates an existing view model (for example a restored one) and, once active, adds it to
        /// the stack and navigates to it.
        /// </summary>
        /// <inheritdoc cref="TryActivateAndAddToStack{T}(Func{T, bool}, Action{T}, Func{T, Func{T, bool}, Action, bool})"/>
        public static bool TryActivateAndAddToStack<T>(T viewModel, Func<T, bool> navigate, Action<T> onSuccess = null, Func<T, Func<T, bool>, Action, bool> onFailure = null) where T : ObservableViewModel
        {
            if (viewModel == null)
                return false;
            if (viewModel.ActivationDepth == 0)
                viewModel.ActivationDepth = TopDepth + 1;

            bool added = false;
            bool failed = false;
            bool Succeed(T activated)
            {
                AddToStack(viewModel);
                added = true;
                navigationStartTime = DateTime.Now;
                bool navigated = navigate == null || navigate(viewModel);
                if (navigated)
                    onSuccess?.Invoke(viewModel);
                return navigated;
            }

            var activate = onFailure ?? ((vm, succeed, fail) => vm.Activate(succeed, fail));
            int previousDepth = activatingDepth;
            activatingDepth = viewModel.ActivationDepth;
            bool result;
            try
            {
                result = activate(viewModel, Succeed, () => failed = true);
            }
            catch (Exception)
            {
                Release(viewModel, added);
                throw;
            }
            finally
            {
                activatingDepth = previousDepth;
            }

            if (!result || failed)
            {
                Release(viewModel, added);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Registers the view model for hand-over to another screen.
        /// </summary>
        /// <returns>The id the screen gets it back with, through <see cref="GetExtra{T}"/>.</returns>
        public static int MakeExtra(ObservableViewModel viewModel)
        {
            lock (sync)
            {
                foreach (var extra in extras)
                {
                    if (ReferenceEquals(extra.Value, viewModel))
                        return extra.Key;
                }
                int id = ++nextExtraId;
                extras[id] = viewModel;
                return id;
            }
        }

        /// <summary>
        /// The view model handed over under <paramref name="id"/>, or null if there is none (-1 means
        /// none was handed over).
        /// </summary>
        public static T GetExtra<T>(int id) where T : ObservableViewModel
        {
            lock (sync)
                return extras.TryGetValue(id, out var viewModel) ? viewModel as T : null;
        }

        /// <summary>
        /// Acknowledges that the destination screen is showing.
        /// </summary>
        public static void NotifyNavigationCompleted()
        {
            navigationStartTime = null;
        }

        /// <summary>
        /// Takes the view model off the stack and deactivates it; nothing happens if it is not there.
        /// </summary>
        public static void RemoveFromStack(ObservableViewModel viewModel)
        {
            if (viewModel == null)
                return;

            bool emptied;
            lock (sync)
            {
                if (!stack.Remove(viewModel))
                    return;
                released.Add((viewModel, DateTime.Now));
                StackVersion++;
                emptied = stack.Count == 0;
            }

            if (viewModel.IsActivated)
                viewModel.Deactivate();
            if (emptied && hasStartCompleted && !IsStartInProgress)
                IsRestartInProgress = true;
        }

        /// <summary>
        /// Takes every view model above the first <paramref name="keep"/> off the stack, top first.
        /// </summary>
        public static void ResetToRoot(int keep = 1)
        {
            while (true)
            {
                ObservableViewModel top;
                lock (sync)
                {
                    if (stack.Count <= Math.Max(keep, 0))
                        return;
                    top = stack[^1];
                }
                RemoveFromStack(top);
            }
        }

        /// <summary>
        /// Called once the app registered what it needs to start.
        /// </summary>
        public static void NotifyStartInProgress()
        {
            IsStartInProgress = true;
            // This runs on the UI thread, whose context serves marshalling before any screen exists.
            Marshaller.CaptureUiContext();
        }

        /// <summary>
        /// Called once the first screen finished loading.
        /// </summary>
        public static void NotifyStartComplete()
        {
            IsStartInProgress = false;
            hasStartCompleted = true;
        }

        /// <summary>
        /// Called once a restart has reused what was loaded.
        /// </summary>
        public static void NotifyRestartCompleted()
        {
            IsRestartInProgress = false;
        }

        /// <summary>
        /// Called before a saved navigation state is restored.
        /// </summary>
        public static void NotifyRestorationStart()
        {
            IsRestorationInProgress = true;
        }

        /// <summary>
        /// Called after a restore, successful or not.
        /// </summary>
        public static void NotifyRestorationCompleted(bool success)
        {
            IsRestorationInProgress = false;
            lock (sync)
                StackVersion++;
        }

        /// <summary>
        /// Disposes, on the UI thread, the view models that left the stack a while ago, and forgets
        /// their hand-overs. It waits while a navigation is not yet acknowledged, since the screen
        /// being left may still use its view model.
        /// </summary>
        public static void PerformGarbageCollection()
        {
            if (navigationStartTime is DateTime started && DateTime.Now - started < NavigationTimeout)
                return;

            ObservableViewModel[] disposable;
            lock (sync)
            {
                disposable = released.Where(x => DateTime.Now - x.Time >= ReleaseGracePeriod).Select(x => x.ViewModel).ToArray();
                released.RemoveAll(x => disposable.Contains(x.ViewModel));
                disposable = disposable.Where(x => !stack.Contains(x)).Distinct().ToArray();
                foreach (var id in extras.Where(x => disposable.Contains(x.Value) || x.Value.IsDisposed).Select(x => x.Key).ToArray())
                    extras.Remove(id);
            }

            if (disposable.Length > 0)
            {
                Marshaller.MarshalTask(() =>
                {
                    foreach (var viewModel in disposable)
                        viewModel.Dispose();
                });
            }
        }

        private static void AddToStack(ObservableViewModel viewModel)
        {
            lock (sync)
            {
                released.RemoveAll(x => x.ViewModel == viewModel);
                if (!stack.Contains(viewModel))
                    stack.Add(viewModel);
                StackVersion++;
            }
        }

        // Undoes a failed activation: the view model leaves the stack (or is just deactivated) and is
        // disposed with the next collection.
        private static void Release(ObservableViewModel viewModel, bool added)
        {
            if (added)
            {
                RemoveFromStack(viewModel);
                return;
            }
            if (viewModel.IsActivated)
                viewModel.Deactivate();
            lock (sync)
                released.Add((viewModel, DateTime.Now));
        }
    }
}
