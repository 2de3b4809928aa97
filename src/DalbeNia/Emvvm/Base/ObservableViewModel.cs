using System;
using DalbeNia.Emvvm.Enums;
using Newtonsoft.Json;

namespace DalbeNia.Emvvm.Base
{
    /// <summary>
    /// Base of every screen's view model. It is activated when it enters the navigation stack
    /// (<see cref="State.TryActivateAndAddToStack{T}(Func{T, bool}, Action{T}, Func{T, Func{T, bool}, Action, bool})"/>),
    /// deactivated when it leaves it, and disposed by the stack's garbage collection afterwards.
    /// Serialization is opt-in, so only members marked for JSON are saved with the navigation state.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public abstract class ObservableViewModel : ObservableObject, IDisposable
    {
        private string title;
        private bool isActivated;
        private ScreenOrientation lastKnownOrientation;

        /// <summary>
        /// Creates an inactive view model.
        /// </summary>
        protected ObservableViewModel()
        {
        }

        /// <summary>
        /// Key of the <see cref="Models.ViewModelMapping"/> that restores this view model; empty when
        /// it is not restorable.
        /// </summary>
        public string Kind { get; protected set; } = string.Empty;

        /// <summary>
        /// Title of the screen.
        /// </summary>
        public string Title
        {
            get => title;
            protected set => SetProperty(ref title, value);
        }

        /// <summary>
        /// Whether Dispose has run.
        /// </summary>
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// True from a successful activation until deactivation.
        /// </summary>
        public bool IsActivated
        {
            get => isActivated;
            private set => SetProperty(ref isActivated, value);
        }

        /// <summary>
        /// Depth of this view model in the navigation stack, counted from 1 at the first screen.
        /// </summary>
        [JsonProperty("ad")]
        public int ActivationDepth { get; internal set; }

        /// <summary>
        /// True when the view model was activated while a saved navigation state was being
        /// restored, so its screen is built after its data instead of along with it.
        /// </summary>
        public bool IsLazyInitialization { get; private set; }

        /// <summary>
        /// Last orientation the screen reported; <see cref="ScreenOrientation.Unknown"/> until then.
        /// </summary>
        public virtual ScreenOrientation LastKnownOrientation
        {
            get => lastKnownOrientation;
            set => SetProperty(ref lastKnownOrientation, value);
        }

        /// <summary>
        /// Activates the view model and hands it to <paramref name="onSuccess"/>, which usually adds
        /// it to the stack and opens its screen.
        /// </summary>
        /// <typeparam name="T">The type the activation was requested for.</typeparam>
        /// <param name="onSuccess">Navigation handler run once the view model is active.</param>
        /// <param name="onFailure">Optional handler of a failed attempt.</param>
        /// <returns>True if the activation operation succeeded.</returns>
        public virtual bool Activate<T>(Func<T, bool> onSuccess, Action onFailure = null) where T : ObservableViewModel
        {
            if (IsDisposed)
            {
                onFailure?.Invoke();
                return false;
            }

            IsLazyInitialization = State.IsRestorationInProgress;
            IsActivated = true;
            bool succeeded;
            try
            {
                succeeded = onSuccess == null || onSuccess(this as T);
            }
            catch (Exception)
            {
                IsActivated = false;
                onFailure?.Invoke();
                throw;
            }

            if (!succeeded)
            {
                IsActivated = false;
                onFailure?.Invoke();
            }
            return succeeded;
        }

        /// <summary>
        /// Ends the activation; overrides undo their subscriptions and then call the base.
        /// </summary>
        public virtual void Deactivate()
        {
            IsActivated = false;
        }

        /// <summary>
        /// Called by the screen when it shows this view model.
        /// </summary>
        public virtual void OnNavigatedTo()
        {
        }

        /// <summary>
        /// Called by the screen when it stops showing this view model.
        /// </summary>
        public virtual void OnNavigatedFrom()
        {
        }

        /// <summary>
        /// Releases the view model.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Overrides release their own resources first and call the base last.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            IsDisposed = true;
        }
    }
}
