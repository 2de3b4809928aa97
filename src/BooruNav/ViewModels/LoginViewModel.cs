using System;
using System.Threading;
using System.Threading.Tasks;
using BooruNav.Helpers;
using DalbeNia.AuthClient.Models.Responses;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Services;

namespace BooruNav.ViewModels
{
    /// <summary>
    /// View model for Login page.
    /// </summary>
    internal class LoginViewModel : ObservableViewModel
    {
        /// <summary>
        /// Represents the event that triggers when the login has been successful.
        /// </summary>
        public delegate void LoginSuccessfulEventHandler();

        private bool requireLogin;
        private bool showLoginRequiredMessage;
        private bool loginReady;
        private AuthRequestCreated authRequest;
        private CancellationTokenSource cts;
        private string errorMessage;
        /// <summary>
        /// The initial URL is assigned straight to the field and skips the LoginUrl setter, so
        /// loginReady stays false until FetchLoginUrlAsync sets a request-specific URL.
        /// </summary>
        private string loginUrl = $"{((DalbeNia.Common.Models.AppInfo.BaseServiceAppInfo)State.AppInfo).SiteUrl.TrimEnd('/')}/login?app=BooruNav&preload=1";
        private RetryCommandDefinition retryCommand;
        private bool _gettingLoginLink;

        /// <summary>
        /// Initializes a new instance of the <see cref="LoginViewModel"/> class.
        /// </summary>
        public LoginViewModel()
        {
            Kind = nameof(LoginViewModel);
        }

        /// <summary>
        /// Clean up resources used during lifetime.
        /// </summary>
        /// <param name="disposing"><see langword="true"/>, if the method is being disposed via <see cref="ObservableViewModel.Dispose()"/>. <see langword="false"/> otherwise.</param>
        protected override void Dispose(bool disposing)
        {
            // Cleanup runs only once; later calls and the finalizer return here.
            if (IsDisposed)
            {
                return;
            }

            // observable view model stuff
            cts?.Cancel();
            // Clearing the handler means a LoginSuccessful callback that was marshalled earlier
            // but runs after disposal invokes nothing, because the lambda reads the event field
            // when it runs.
            authRequest = null;
            LoginSuccessful = null;

            // local managed instances
            GCHelper.DisposeAndSetNull(ref cts);
            GCHelper.DisposeAndSetNull(ref retryCommand);

            base.Dispose(disposing);
        }

        /// <summary>
        /// Releases unmanaged resources held by this instance.
        /// </summary>
        ~LoginViewModel()
        {
            Dispose(false);
        }

        /// <summary>
        /// Activates this instance for navigation with the passed on parameters.
        /// </summary>
        /// <typeparam name="T">The type of the view model that initiated the activation operation.</typeparam>
        /// <param name="activationSuccessful">Navigation handler for navigating to the appropriate sub view.</param>
        /// <param name="activationFailed">Optional navigation handler that handles a failed attempt to navigate to the subview.</param>
        /// <returns>
        /// <see langword="true"/> if the activation operation succeeded; <see langword="false"/> otherwise.
        /// </returns>
        public override bool Activate<T>(Func<T, bool> activationSuccessful, Action activationFailed = null)
        {
            // disallow parameterless navigations back to the current page
            throw new NotSupportedException("This view model does not accept parameterless navigation.");
        }

        /// <summary>
        /// Activates this instance for navigation with the passed on parameters.
        /// </summary>
        /// <typeparam name="T">The type of the view model that initiated the activation operation.</typeparam>
        /// <param name="requireLogin"><see langword="true"/> if login is globally required. <see langword="false"/> otherwise.</param>
        /// <param name="showLoginRequiredMessage"><see langword="true"/> if the login is required to continue message is showed; <see langword="false"/> otherwise.</param>
        /// <param name="activationSuccessful">Navigation handler for navigating to the appropriate sub view.</param>
        /// <param name="activationFailed">Optional navigation handler that handles a failed attempt to navigate to the subview.</param>
        /// <returns>
        /// <see langword="true"/> if the activation operation succeeded; <see langword="false"/> otherwise.
        /// </returns>
        public bool Activate<T>(bool requireLogin, bool showLoginRequiredMessage, Func<T, bool> activationSuccessful, Action activationFailed = null) where T : ObservableViewModel
        {
            // Every activation replaces the retry command and the token source, and the background
            // work below is tied to this token.
            this.requireLogin = requireLogin;
            this.showLoginRequiredMessage = showLoginRequiredMessage;
            retryCommand = new RetryCommandDefinition(this);
            cts = new CancellationTokenSource();

            // The same checks repeat inside FetchLoginUrlAsync. Checking here avoids starting a
            // second fetch while one is running or after a link is ready.
            if (!loginReady && !_gettingLoginLink)
            {
                // The task is not awaited, so activation returns at once while the link is fetched
                // and watched in the background.
                FetchLoginUrlAsync(cts.Token).ConfigureAwait(false);
            }

            return base.Activate<T>(activationSuccessful, activationFailed);
        }

        /// <summary>
        /// Notification method that will be called when a navigation to this view model has completed.
        /// </summary>
        public override void OnNavigatedTo()
        {
            base.OnNavigatedTo();
        }

        /// <summary>
        /// Gets a value indicating whether login is required.
        /// </summary>
        internal bool RequireLogin => requireLogin;

        /// <summary>
        /// Gets a value indicating whether the login required message should be showed.
        /// </summary>
        internal bool ShowLoginRequiredMessage => showLoginRequiredMessage;

        /// <summary>
        /// Gets a value indicating whether the login link is not yet ready or it has an error message.
        /// </summary>
        internal bool LoginNotReadyOrHasErrorMessage => !loginReady || HasErrorMessage;

        /// <summary>
        /// Gets a value indicating whether the login ready. This does not necessarily mean that the url has been set!
        /// </summary>
        internal bool LoginReady => loginReady;

        /// <summary>
        /// Gets or sets the login URL.
        /// </summary>
        public string LoginUrl
        {
            get => loginUrl;
            set
            {
                // loginReady turns true only when the URL actually changes. It is set back to false
                // when an auth request ends without a login.
                if (SetProperty(ref loginUrl, value))
                {
                    loginReady = true;
                    OnPropertyChanged(nameof(LoginReady));
                    OnPropertyChanged(nameof(LoginNotReadyOrHasErrorMessage));
                }
            }
        }

        /// <summary>
        /// Gets or sets the error message.
        /// </summary>
        public string ErrorMessage
        {
            get => errorMessage;
            set
            {
                // HasErrorMessage treats null, empty and whitespace-only text as no error. Both
                // derived flags are raised here so bindings refresh together.
                if (SetProperty(ref errorMessage, value))
                {
                    OnPropertyChanged(nameof(HasErrorMessage));
                    OnPropertyChanged(nameof(LoginNotReadyOrHasErrorMessage));
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this has an error message.
        /// </summary>
        public bool HasErrorMessage => !string.IsNullOrWhiteSpace(ErrorMessage);

        /// <summary>
        /// Gets the retry command.
        /// </summary>
        internal System.Windows.Input.ICommand RetryCommand => retryCommand;

        /// <summary>
        /// Event handler to notify the caller that the login has been successful.
        /// </summary>
        internal event LoginSuccessfulEventHandler LoginSuccessful;

        /// <summary>
        /// Polls the auth request roughly every 3 seconds until the token is cancelled or the
        /// server gives a final answer.
        /// </summary>
        private async Task WatchForLoginAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                // The deadline is taken before the server calls, so their duration counts toward
                // the interval. For example, if the calls take 1.2 s, the wait is 1.8 s. If they
                // take over 3 s, the next check starts immediately.
                DateTime nextCheckTime = DateTime.Now.AddSeconds(3);

                try
                {
                    // Completion is attempted only when the server says the request is no longer
                    // waiting. A null result or a request still waiting keeps polling.
                    if ((await State.AuthManager.CheckAuthRequest(authRequest).ConfigureAwait(false))?.FoundWaiting == false)
                    {
                        // true signals success and stops. false stops without signalling. null keeps
                        // polling.
                        bool? hasLoggedIn = await State.AuthManager.CompleteAuthRequest(authRequest).ConfigureAwait(false);

                        // Got logged, sign in
                        if (hasLoggedIn == true)
                        {
                            // Sign in
                            Marshaller.MarshalTask(() => LoginSuccessful?.Invoke());
                        }
                        else if (hasLoggedIn == false)
                        {
                            // The request has ended, so its link is no longer usable and Retry may fetch a new one.
                            loginReady = false;
                            _gettingLoginLink = false;
                            Marshaller.MarshalTask(() =>
                            {
                                OnPropertyChanged(nameof(LoginReady));
                                ErrorMessage = "The sign-in request is no longer valid!\nPlease try again.";
                            });
                        }

                        // Unknown or logged
                        if (hasLoggedIn.HasValue)
                        {
                            // End watching
                            return;
                        }
                    }
                }
                catch
                {
                    // A failed check keeps polling the same request on the next pass.
                }

                // Calculate delay
                int delay = (int)(nextCheckTime - DateTime.Now).TotalMilliseconds;
                if (delay > 0)
                {
                    // The delay does not take the token, so cancellation is noticed only after the
                    // current wait ends.
                    await Task.Delay(delay);
                }
            }
        }

        private async Task FetchLoginUrlAsync(CancellationToken ct)
        {
            if (loginReady || _gettingLoginLink || ct.IsCancellationRequested)
            {
                return;
            }

            // After a failure, retries are spaced at least 2 seconds from the start of the failed
            // attempt.
            DateTime nextCheckTime = DateTime.Now.AddSeconds(2);

            try
            {
                // The flag is set before the first await so that Activate and Retry skip starting
                // a parallel fetch.
                _gettingLoginLink = true;
                AuthRequestCreated response = await State.AuthManager.CreateAuthRequest(State.AppInfo.AppNameOnly).ConfigureAwait(false);
                // loginReady is checked again because the link may have become ready while this
                // request was in flight.
                if (!loginReady && response != null)
                {
                    authRequest = response;
                    // The setter raises property changes, so it runs on the UI thread. The URL now
                    // carries the request id.
                    Marshaller.MarshalTask(() => LoginUrl = $"{((DalbeNia.Common.Models.AppInfo.BaseServiceAppInfo)State.AppInfo).SiteUrl.TrimEnd('/')}/login?r={authRequest.RequestId}");
                    // Watching runs inside this call, so _gettingLoginLink stays true for the
                    // whole watch and blocks further fetches.
                    await WatchForLoginAsync(ct).ConfigureAwait(false);
                }
                else
                {
                    // A null response clears the flag so the Retry command can start a new fetch.
                    // No automatic retry happens here.
                    _gettingLoginLink = false;
                    Marshaller.MarshalTask(() => ErrorMessage = "Failed to reach the server!\nPlease try again.\n\nIf the problem persists, please report it to support@helpdesk.example!");
                }
            }
            catch
            {
                // An exception clears the flag and retries automatically with no attempt limit.
                // For example, a failure after 0.5 s waits 1.5 s before the next try.
                _gettingLoginLink = false;

                // Calculate delay
                int delay = (int)(nextCheckTime - DateTime.Now).TotalMilliseconds;
                if (delay > 0)
                {
                    await Task.Delay(delay);
                }

                // The retry reads the cts field rather than the ct parameter, so after a
                // reactivation it uses the newest token source.
                FetchLoginUrlAsync(cts.Token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Command definition for retrying login url operation.
        /// </summary>
        /// <seealso cref="Command{TViewModel}" />
        private class RetryCommandDefinition : Command<LoginViewModel>
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="RetryCommandDefinition"/> class.
            /// </summary>
            /// <param name="forViewModel">The view model this command belongs to.</param>
            internal RetryCommandDefinition(LoginViewModel forViewModel) : base(forViewModel)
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
            /// Called whenever the command is asked whether execution can take place.
            /// </summary>
            /// <returns><see langword="true"/> if the command can execute, <see langword="false"/> otherwise.</returns>
            protected override bool CanExecute()
            {
                return base.CanExecute();
            }

            /// <summary>
            /// Defines the method that will be called whenever this command is invoked/
            /// </summary>
            protected override void Execute()
            {
                // The error is cleared first so the error and not-ready flags refresh before the
                // new attempt.
                ViewModel.ErrorMessage = string.Empty;
                // If a fetch is already running or a link is ready, the guard in
                // FetchLoginUrlAsync makes this call do nothing.
                ViewModel.FetchLoginUrlAsync(ViewModel.cts.Token).ConfigureAwait(false);
            }
        }
    }
}
