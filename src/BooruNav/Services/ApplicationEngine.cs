/*
 * Runs a periodic foreground tick that keeps a StateEngine and the tracked NavigationEngine
 * instances started, then drives pending operations, downloads, tag identification and throttled
 * settings and favorites sync with the API service. The state-related members are thin
 * pass-throughs to the StateEngine, which is built over the navigation engine list this class
 * tracks. Start, RestartAsync and StopAsync reach the StateEngine only when the base engine
 * succeeds, and then go on to each navigation engine. Tracking, removal, EnsureRunning, the tick
 * and switching all lock that list.
 */
#region using
using DalbeNia.Emvvm.Enums;
using DalbeNia.Emvvm.Services;
using State = BooruNav.State;
#endregion

namespace BooruNav.Services;

/// <summary>
/// Container for Runtime events that mostly require the app to be operating in the foreground; whose jobs are related to queued operations, downloads, tag identification and settings and favorites synchronization.
/// </summary>
internal class ApplicationEngine : Engine
{
	private StateEngine _stateEngine;
	internal ApplicationEngine()
    {
		// Field initializers run before this body, so navigationEngines is already a list when it
		// is handed to the StateEngine.
		this._stateEngine = new(this.navigationEngines);
    }

	/// <summary>
	/// Each last-run time starts at construction, so the first pull, push and favorites submission
	/// each wait a full interval (27, 47 and 70 seconds) after the engine is created.
	/// </summary>
	DateTime LastPushFavoritesTime = DateTime.Now;
	TimeSpan IntervalBetweenPushFavorites = TimeSpan.FromSeconds(70);
	DateTime LastPushSyncTime = DateTime.Now;
	TimeSpan IntervalBetweenPushSyncs = TimeSpan.FromSeconds(47);
	DateTime LastPullSyncTime = DateTime.Now;
	TimeSpan IntervalBetweenPullSyncs = TimeSpan.FromSeconds(27);

	#region Properties
	ApplicationMode applicationMode;
	internal ApplicationMode ApplicationMode
	{
		get => applicationMode;
		set => this.SetProperty(ref applicationMode, value);
	}

	readonly IList<NavigationEngine> navigationEngines = new List<NavigationEngine>();
	#endregion


	#region Methods
	internal bool CanSaveState => this._stateEngine.CanSaveState;
	
	internal bool ClearingState => this._stateEngine.IsClearingState;
	internal bool AttemptedRestore => this._stateEngine.AttemptedRestore;
	internal Task<bool> RestoreState(global::Android.App.Activity Frame, Func<bool> onSuccess, Func<bool> onFailure) => this._stateEngine.RestoreState(Frame, onSuccess, onFailure);
	internal Task<StateRestoreStatus> CheckIfThereIsAnStateToRestore() => this._stateEngine.CheckIfThereIsAnStateToRestore();
	internal void NotifyInvalidState() => this._stateEngine.NotifyInvalidState();
	internal void NotifySuccessfulStateSavingAttempt() => this._stateEngine.NotifySuccessfulStateSavingAttempt();
	internal void NotifyFailedStateSavingAttempt() => this._stateEngine.NotifyFailedStateSavingAttempt();
	internal void NotifyStateSavingDisabled() => this._stateEngine.NotifyStateSavingDisabled();
	internal Task ClearState() => this._stateEngine.ClearState();
    internal NavigationEngine? RestoringNavigationEngine { get => this._stateEngine.RestoringNavigationEngine; set => this._stateEngine.RestoringNavigationEngine = value; }
	internal Models.NavigationContext? RestoringNavigationContext { get => this._stateEngine.RestoringNavigationContext; set => this._stateEngine.RestoringNavigationContext = value; }

	/// <summary>
	/// Short-circuits: the StateEngine is started only if the base start returns true.
	/// </summary>
	public override bool Start(bool force = false) => base.Start(force) && this._stateEngine.Start(force);
	/// <summary>
	/// Unlike Start, calls both starts whatever they return, and starts every navigation engine
	/// that is not resetting, including stopped ones that the loop tick skips.
	/// </summary>
	internal void EnsureRunning()
	{
		this.Start(force: false);
		this._stateEngine.Start(force: false);
		lock (this.navigationEngines)
		{
			foreach (var engine in this.navigationEngines)
			{
				if (!engine.IsResetting)
					engine.Start(force: false);
			}
		}
	}
	/// <summary>
	/// The StateEngine restarts only if the base restart succeeded; navigation engines are
	/// restarted in every case, and their results do not affect the returned verdict.
	/// </summary>
	public override async Task<bool> RestartAsync()
	{
		var verdict = await base.RestartAsync();
		if (verdict)
			verdict = await this._stateEngine.RestartAsync();

		foreach (var engine in this.navigationEngines)
			await engine.RestartAsync();

		return verdict;
	}
	public override async Task<bool> StopAsync()
	{
		var verdict = await base.StopAsync();
		if (verdict)
			verdict = await this._stateEngine.StopAsync();

		foreach (var engine in this.navigationEngines)
			await engine.StopAsync();

		return verdict;
	}

	/// <summary>
	/// Returns the amount of pending work reported by the operations and download managers; tag
	/// identification and sync add nothing to it.
	/// </summary>
	protected override async Task<int> OnLoopTick(CancellationToken cancellationToken)
	{
		// Each stage sits in its own try block, so a failure in one does not skip the stages after
		// it.
		try
		{
			if (State.IsInitialized)
			{
				var stateEngine = this._stateEngine;
				if (!stateEngine.IsRunning)
                    stateEngine.Start();
				lock (this.navigationEngines)
				{
					foreach (var engine in this.navigationEngines)
                    {
						// Stopping or stopped engines are left alone here, so a stopped engine
						// stays stopped until something else starts it.
						if (engine.CanRun &&
							!engine.IsResetting &&
							engine.Status != EngineStatusCode.Stopping &&
							engine.Status != EngineStatusCode.Stopped)
							engine.Start();
					}
				}
			}
		}
		catch (Exception)
		{
		}

		try
		{
			DalbeNia.Emvvm.State.PerformGarbageCollection();
		}
		catch (Exception)
		{
		}

		int workPending = 0;
		try
		{
			workPending += await OperationsManager.ExecuteIfPendingAndNotBusy();
		}
		catch (Exception)
		{
		}

		try
		{
			workPending += DownloadManager.StartIfPendingAndNotBusy();
		}
		catch (Exception)
		{
		}

		try
		{
			if (State.TagIdentifier.RequiresReloading)
				await State.TagIdentifier.Initialize();
			if (State.TagIdentifier.IsReady)
				await State.TagIdentifier.IdentifyIfPending();
		}
		catch (Exception)
		{
		}

		// The sync steps are outside any try block, so an exception from them leaves this method.
		if (State.ApiService.CanRunSync &&
			LastPullSyncTime.Add(IntervalBetweenPullSyncs) < DateTime.Now)
		{
			// Stamping the time before the call means a call that throws still waits a full
			// interval before the next attempt; stamping again afterwards measures the interval
			// from completion.
			LastPullSyncTime = DateTime.Now;
			await State.ApiService.PullSettingsAsync().ConfigureAwait(false);
			LastPullSyncTime = DateTime.Now;
		}
		if (State.ApiService.CanRunSync &&
			LastPushSyncTime.Add(IntervalBetweenPushSyncs) < DateTime.Now)
		{
			LastPushSyncTime = DateTime.Now;
			await State.ApiService.PushSettingsAsync().ConfigureAwait(false);
			LastPushSyncTime = DateTime.Now;
		}

		if (State.ApiService.CanSyncFavorites &&
			LastPushFavoritesTime.Add(IntervalBetweenPushFavorites) < DateTime.Now)
		{
			LastPushFavoritesTime = DateTime.Now;
			await State.ApiService.SubmitQueuedItemsAsync().ConfigureAwait(false);
			LastPushFavoritesTime = DateTime.Now;
		}

		return workPending;
	}

	/// <summary>
	/// Returns the same engine so a caller can track and keep it in one expression. Adding an
	/// engine twice keeps two entries, and RemoveNavigationEngine removes only the first.
	/// </summary>
	internal NavigationEngine TrackNavigationEngine(NavigationEngine engine)
	{
		lock (this.navigationEngines)
			this.navigationEngines.Add(engine);
		return engine;
	}
	internal void RemoveNavigationEngine(NavigationEngine engine)
	{
		lock (this.navigationEngines)
			this.navigationEngines.Remove(engine);
    }
    internal void ChainPerformFastBooruAPISwitching(NavigationEngine sender)
    {
		var switchingEngine = sender;
        lock (this.navigationEngines)
        {
			// An engine not in the list gives IndexOf -1, which is clamped to 0.
			var index = Math.Max(this.navigationEngines.IndexOf(sender), 0);
			for (; index > 0; index--)
			{
			}
			// When the list is empty, switchingEngine stays the sender and only it is reset;
			// otherwise the API service state is cleared before the engine at the resulting index
			// is chosen.
			if (index < this.navigationEngines.Count)
			{
				if (index == 0)
					State.ApiService.ClearState();
				switchingEngine = this.navigationEngines.ElementAt(index);
			}
        }
        switchingEngine.RequestReset();
	}
	#endregion
}
