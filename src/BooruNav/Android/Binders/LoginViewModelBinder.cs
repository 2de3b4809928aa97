/*
 * Drives a login screen that loads the view model's LoginUrl in a WebView and switches between a
 * preparing panel, an error prompt with a retry button, and the page itself. DoBind installs
 * CustomWebClient and enables JavaScript and DOM storage before replaying the listened properties.
 * The page is revealed from two places: OnPageFinished after a 500 ms pause, and the LoginUrl
 * handler ten seconds after loading starts. Both recheck that the binder is bound and the view
 * model activated before touching views.
 */
using Android.Graphics;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using DalbeNia.Common.Models.AppInfo;
using BooruNav.Helpers;
using BooruNav.Services;
using BooruNav.ViewModels;
using DalbeNia.Emvvm.Binders;
using DalbeNia.Emvvm.Services;
using DalbeNia.Emvvm;
using System.ComponentModel;

namespace BooruNav.Android.Binders
{
	internal class LoginViewModelBinder: SimpleViewModelBinder<LoginViewModel>
	{
		private static readonly string[] listeningViewModelProperties = { nameof(LoginViewModel.LoginUrl), nameof(LoginViewModel.ErrorMessage),
			nameof(LoginViewModel.HasErrorMessage) };
		private ScrollView? svPreparing;
		private TextView? tvPreparing;
		private LinearLayout? llErrorPrompt;
		private TextView? tvErrorMessage;
		private Button? btnRetry;
		private WebView? wvLogin;

        private void OverrideTheme()
        {
            ThemeHelper.ApplyThemeTo(Activity, buttons: new[] { btnRetry }); ;
        }

        protected override void DoBind()
		{
			//Get components ------------------------------------
			svPreparing = Activity!.FindViewById<ScrollView>(Resource.Id.preparingScrollView);
			tvPreparing = Activity!.FindViewById<TextView>(Resource.Id.tvPreparing);
			llErrorPrompt = Activity!.FindViewById<LinearLayout>(Resource.Id.llErrorPrompt);
			tvErrorMessage = Activity!.FindViewById<TextView>(Resource.Id.tvErrorMessage);
			btnRetry = Activity!.FindViewById<Button>(Resource.Id.btnRetry);
			wvLogin = Activity!.FindViewById<WebView>(Resource.Id.wvLogin);

			//Attach Events ------------------------------------
			ViewModel!.PropertyChanged += base.ViewModel_PropertyChanged;
			wvLogin!.SetWebViewClient(new CustomWebClient(ViewModel!, this, ThemeManager.CurrentTheme.BackgroundColor.ToArgb()));
			wvLogin.Settings.DomStorageEnabled = true;
			wvLogin.Settings.JavaScriptEnabled = true;
			btnRetry!.Click += BtnRetry_Click;
			//Initialize
			OverrideTheme();
			// Runs last so the WebView client and settings are already in place when the LoginUrl
			// replay calls LoadUrl.
			foreach (var property in listeningViewModelProperties)
			{
				base.ViewModel_PropertyChanged(ViewModel, new PropertyChangedEventArgs(property));
			}
		}

		protected override void DoUnbind()
		{
			base.DoUnbind();
			btnRetry!.Click -= BtnRetry_Click;
			ViewModel!.PropertyChanged -= base.ViewModel_PropertyChanged;
			GCHelper.DisposeAndSetNull(ref svPreparing);
			GCHelper.DisposeAndSetNull(ref tvPreparing);
			GCHelper.DisposeAndSetNull(ref llErrorPrompt);
			GCHelper.DisposeAndSetNull(ref tvErrorMessage);
			GCHelper.DisposeAndSetNull(ref btnRetry);
			GCHelper.DisposeAndSetNull(ref wvLogin);
		}

		private void BtnRetry_Click(object? sender, EventArgs e)
		{
			if(ViewModel!.RetryCommand.CanExecute(null))
			{
				ViewModel.RetryCommand.Execute(null);
			}
		}

		private void RemoveLoginFromStack()
		{
			DalbeNia.Emvvm.State.RemoveFromStack(ViewModel!);
		}

		protected override void DoViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
		{
			switch(e.PropertyName)
			{
				case nameof(ViewModel.HasErrorMessage):
					// The preparing text and the error prompt are exclusive: one is Gone whenever
					// the other is Visible.
					tvPreparing!.Visibility = ViewModel!.HasErrorMessage ? ViewStates.Gone : ViewStates.Visible;
					llErrorPrompt!.Visibility = ViewModel.HasErrorMessage ? ViewStates.Visible : ViewStates.Gone;
                    break;
                case nameof(ViewModel.ErrorMessage):
                    tvErrorMessage!.Text = ViewModel!.ErrorMessage;
					break;
				case nameof(ViewModel.LoginUrl):
					wvLogin!.LoadUrl(ViewModel!.LoginUrl!);
					// Waits ten seconds on the thread pool, then hands the visibility switch to
					// Marshaller. IsBound and IsActivated are rechecked because the binder may
					// have been unbound and its views disposed during the wait.
					Task.Run(async () => {
						await Task.Delay(10_000);
						Marshaller.MarshalTask(() =>
						{
						    if (IsBound && ViewModel?.IsActivated == true)
							{
								// While LoginNotReadyOrHasErrorMessage is true, the preparing
								// panel shows and the page is hidden; otherwise they swap.
								wvLogin!.Visibility = ViewModel!.LoginNotReadyOrHasErrorMessage ? ViewStates.Gone : ViewStates.Visible;
								svPreparing!.Visibility = ViewModel!.LoginNotReadyOrHasErrorMessage ? ViewStates.Visible : ViewStates.Gone;
							}
						});
					});
					break;
			}
		}

		/// <summary>
		/// Nested so it can reach the binder's private svPreparing. It keeps the binder to check
		/// IsBound from page callbacks.
		/// </summary>
		public class CustomWebClient: WebViewClient
		{
			LoginViewModel _viewModel;
			LoginViewModelBinder _binder;
			int color;
			public CustomWebClient(LoginViewModel viewModel,
				LoginViewModelBinder binder,
				int color)
			{
				_viewModel = viewModel;
				_binder = binder;
				this.color = color;
			}

            public override void OnPageFinished(global::Android.Webkit.WebView? view, string? url)
            {
				if (_binder.IsBound)
				{
					// Checked before the delay and again inside the marshalled callback, since
					// binding and view model state can change during the 500 ms wait.
					if (_viewModel?.IsActivated == true && _viewModel.LoginReady)
					{
						Task.Run(async () =>
						{
							await Task.Delay(500);
							Marshaller.MarshalTask(() =>
							{
								// Only pages whose URL contains the site URL from State.AppInfo
								// can reveal the WebView; other pages leave visibility as it is.
								if (url!.Contains(State.AppInfo.SiteUrl) && _binder.IsBound)
								{
									if (_viewModel?.IsActivated == true && _viewModel.LoginReady)
									{
										view!.Visibility = _viewModel.LoginNotReadyOrHasErrorMessage ? ViewStates.Gone : ViewStates.Visible;
										_binder.svPreparing!.Visibility = _viewModel.LoginNotReadyOrHasErrorMessage ? ViewStates.Visible : ViewStates.Gone;
									}
								}
							});

						});
					}
                }
                // Runs on every call, whether or not a reveal was scheduled.
                base.OnPageFinished(view, url);
            }
        }
	}
}
