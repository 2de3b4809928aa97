/*
 * Shows the user-generated-content agreement and records the user's choice in the settings set
 * from the navigation context. Activate stores the context and rebuilds both commands around the
 * callbacks the caller passes in, disposing the old ones first. Refusing adds and selects the
 * default Safebooru source, queues a save of the settings, starts a fast switch of the booru API
 * on the navigation engine, and then calls the refuse callback. Agreeing marks the agreement as
 * signed with the current local time and calls the agree callback.
 */
using System.Windows.Input;
using BooruNav.Helpers;
using BooruNav.Models;
using BooruNav.Models.Settings;
using BooruNav.Services;
using DalbeNia.Emvvm.Base;

namespace BooruNav.ViewModels;

public class UserGeneratedContentAgreementViewModel : ObservableViewModel
{
    private NavigationContext _navigationContext;

    public UserGeneratedContentAgreementViewModel() : base()
    {
        Kind = "";
    }

    /// <summary>
    /// Read through the context, so it is valid only after Activate has set _navigationContext. The
    /// same holds for _settingsSet below.
    /// </summary>
    private NavigationEngine _navigationEngine => _navigationContext.Engine;

    private SettingsSet _settingsSet => _navigationContext.SettingsSet;

    protected override void Dispose(bool disposing)
    {
        if (IsDisposed)
            return;

        GCHelper.DisposeAndSetNull(ref noIRefuseCommand);
        GCHelper.DisposeAndSetNull(ref yesIAgreeCommand);
        GCHelper.DisposeAndSetNull(ref _navigationContext);
        base.Dispose(disposing);
    }
    ~UserGeneratedContentAgreementViewModel()
    {
        Dispose(false);
    }

    /// <summary>
    /// Only the overload with a context and callbacks can activate this view model.
    /// </summary>
    public override bool Activate<T>(Func<T, bool> activationSuccessful, Action activationFailed = null!)
    {
        throw new NotSupportedException("This view model does not accept parameterless navigation.");
    }

    internal bool Activate<T>(NavigationContext navigationContext, Action onRefuse, Action onAgree, Func<T, bool> onSuccess)
        where T : ObservableViewModel
    {
        _navigationContext = navigationContext;
        // Disposing the earlier commands clears their stored callbacks before new ones replace
        // them on repeated activation.
        noIRefuseCommand?.Dispose();
        yesIAgreeCommand?.Dispose();
        noIRefuseCommand = new NoIRefuseCommandDefinition(this, onRefuse);
        yesIAgreeCommand = new YesIAgreeCommandDefinition(this, onAgree);
        return base.Activate(onSuccess);
    }

    #region Commands

    private NoIRefuseCommandDefinition noIRefuseCommand = null!;
    public ICommand NoIRefuseCommand => noIRefuseCommand;
    private class NoIRefuseCommandDefinition : Command<UserGeneratedContentAgreementViewModel>
    {
        private Action action;

        public NoIRefuseCommandDefinition(UserGeneratedContentAgreementViewModel forViewModel, Action action)
            : base(forViewModel)
        {
            this.action = action;
        }
        /// <summary>
        /// Drops the callback so it is not kept after disposal. Execute then invokes nothing,
        /// because of the null-conditional call.
        /// </summary>
        protected override void Dispose(bool isDisposing)
        {
            action = null!;
            base.Dispose(isDisposing);
        }
        protected override void Execute()
        {
            // The source change is applied in memory first, and the save is queued to run later
            // through OperationsManager.
            SettingsHelper.AddAndSelectDefaultSafebooru(ViewModel._settingsSet);
            OperationsManager.AddQueuedPendingOperation(this, null, async (sender, parameter) =>
            {
                await SettingsHelper.SaveSettings(ViewModel._settingsSet);
            });
            // The API switch is started before the refuse callback runs.
            State.ApplicationEngine.ChainPerformFastBooruAPISwitching(ViewModel._navigationEngine);

            action?.Invoke();
        }
    }

    private YesIAgreeCommandDefinition yesIAgreeCommand = null!;
    public ICommand YesIAgreeCommand => yesIAgreeCommand;
    private class YesIAgreeCommandDefinition : Command<UserGeneratedContentAgreementViewModel>, IDisposable
    {
        private Action action;

        public YesIAgreeCommandDefinition(UserGeneratedContentAgreementViewModel forViewModel, Action action)
            : base(forViewModel)
        {
            this.action = action;
        }
        protected override void Dispose(bool isDisposing)
        {
            action = null!;
            base.Dispose(isDisposing);
        }
        protected override void Execute()
        {
            // The flag and the signing time are set before the callback. DateTime.Now records
            // local time.
            ViewModel._settingsSet.CloudSettings.UCGAgreementHasBeenSigned = true;
            ViewModel._settingsSet.CloudSettings.UCGAgreementSignedOn = DateTime.Now;
            action?.Invoke();
        }
    }
    #endregion
}
