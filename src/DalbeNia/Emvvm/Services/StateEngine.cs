using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using DalbeNia.Common.Enums;
using DalbeNia.Common.Services;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Enums;
using DalbeNia.Emvvm.Models;
using Newtonsoft.Json;

namespace DalbeNia.Emvvm.Services
{
    /// <summary>
    /// Saves the navigation stack while the app runs and brings it back on the next start. Every
    /// view model from the root up, as long as its kind has a <see cref="ViewModelMapping"/>, is
    /// saved as JSON with the metadata; subclasses save and restore their own data through
    /// <see cref="SaveData"/> and <see cref="RestoreData"/>.
    /// </summary>
    public abstract class StateEngine<TStateMetadata> : Engine where TStateMetadata : NavigationStateMetadataDefinition, new()
    {
        private const string StatePath = "ns";
        private static readonly TimeSpan SaveInterval = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan RewriteInterval = TimeSpan.FromMinutes(1);

        private List<SavedViewModel> pendingViewModels = new();
        private string lastSavedJson;
        private int seenStackVersion = -1;
        private bool changesDetected;
        private bool isSavingDisabled;
        private DateTime lastSaveTime = DateTime.MinValue;
        private DateTime lastWriteTime = DateTime.MinValue;
        private Task invalidStateClearing = Task.CompletedTask;

        /// <summary>
        /// Whether saving is allowed now: a restore was attempted, saving is on, and no restore or
        /// clear is under way.
        /// </summary>
        public bool CanSaveState => AttemptedRestore && !isSavingDisabled && !IsClearingState && !State.IsRestorationInProgress;

        /// <summary>
        /// Whether this engine already tried (or skipped) restoring; a restore is tried once.
        /// </summary>
        public bool AttemptedRestore { get; private set; }

        /// <summary>
        /// True while the saved state is being cleared.
        /// </summary>
        public bool IsClearingState { get; protected set; }

        /// <summary>
        /// Tells whether there is a saved state and how it should be treated.
        /// </summary>
        public async Task<StateRestoreStatus> CheckIfThereIsAnStateToRestore()
        {
            var saved = await LoadSavedStateAsync().ConfigureAwait(false);
            if (saved?.Metadata == null || saved.ViewModels == null || saved.ViewModels.Count == 0)
                return StateRestoreStatus.NewState;
            // A saved state is left to the app's restore preference or its prompt.
            return StateRestoreStatus.NotFound;
        }

        /// <summary>
        /// Restores the saved navigation: loads the metadata and the subclass's data, then on the UI
        /// thread brings each saved view model back through its mapping, starting from
        /// <paramref name="frame"/>. Ends with the callback that matches the outcome.
        /// </summary>
        /// <returns>The callback's result.</returns>
        public async Task<bool> RestoreState(Activity frame, Func<bool> onSuccess, Func<bool> onFailure)
        {
            AttemptedRestore = true;
            bool restored = false;
            try
            {
                // A state found invalid before the restore is gone once its clearing ends.
                await invalidStateClearing.ConfigureAwait(false);
                var saved = await LoadSavedStateAsync().ConfigureAwait(false);
                if (saved?.Metadata != null && saved.ViewModels?.Count > 0 && await RestoreData(saved.Metadata).ConfigureAwait(false))
                    await Marshaller.MarshalTask(() => restored = NavigateToSavedViewModels(frame, saved.ViewModels), frame).ConfigureAwait(false);
            }
            catch (Exception)
            {
                restored = false;
            }
            finally
            {
                CleanupAfterRestoration();
            }

            changesDetected = true;
            return restored ? onSuccess() : onFailure();
        }

        /// <summary>
        /// The saved state cannot be used: it is discarded.
        /// </summary>
        public virtual void NotifyInvalidState()
        {
            invalidStateClearing = ClearState();
        }

        /// <summary>
        /// Saving is switched off: nothing is restored or saved, and the old state is discarded.
        /// </summary>
        public virtual void NotifyStateSavingDisabled()
        {
            isSavingDisabled = true;
            AttemptedRestore = true;
            ClearState().ConfigureAwait(false);
        }

        /// <summary>
        /// Told when part of the state was saved; nothing here depends on the outcome.
        /// </summary>
        public void NotifySuccessfulStateSavingAttempt() { }

        /// <summary>
        /// Told when saving part of the state failed; the next save tries again.
        /// </summary>
        public void NotifyFailedStateSavingAttempt() { }

        /// <summary>
        /// Deletes the saved state.
        /// </summary>
        public virtual async Task ClearState()
        {
            IsClearingState = true;
            try
            {
                await SettingsManager.ForceDeleteAsync(AppFolder.SettingsAndCache, StatePath).ConfigureAwait(false);
                lastSavedJson = null;
            }
            catch (Exception)
            {
            }
            finally
            {
                IsClearingState = false;
            }
        }

        /// <summary>
        /// The navigation changed, so the next pass saves everything again.
        /// </summary>
        public virtual void NotifyChangesDetected()
        {
            changesDetected = true;
        }

        /// <summary>
        /// Prepares the save: serializes the restorable view models, root first, and records the depth
        /// of the deepest one in <paramref name="stateMetadata"/>.
        /// </summary>
        /// <returns>True to go on with the save.</returns>
        protected virtual Task<bool> SaveData(TStateMetadata stateMetadata)
        {
            var viewModels = new List<SavedViewModel>();
            int maxDepth = 0;
            foreach (var viewModel in State.NavigationStack)
            {
                if (viewModel.IsDisposed || ViewModelManager.GetMapping(viewModel.Kind) == null)
                {
                    // The splash screen sits below the first screen while the app starts; anything
                    // else that cannot be restored ends what can be.
                    if (viewModels.Count == 0 && string.IsNullOrEmpty(viewModel.Kind))
                        continue;
                    break;
                }
                viewModels.Add(new SavedViewModel { Kind = viewModel.Kind, Depth = viewModel.ActivationDepth, Json = JsonConvert.SerializeObject(viewModel) });
                maxDepth = viewModel.ActivationDepth;
            }

            stateMetadata.MaxNavigatableDepthPreSave = maxDepth;
            pendingViewModels = viewModels;
            return Task.FromResult(true);
        }

        /// <summary>
        /// Restores what comes with the metadata before the view models are brought back.
        /// </summary>
        /// <returns>False to abandon the restore.</returns>
        protected virtual Task<bool> RestoreData(TStateMetadata stateMetadata)
        {
            return Task.FromResult(stateMetadata != null);
        }

        /// <summary>
        /// Called for each restored view model before its screen opens, to connect it with restored
        /// data.
        /// </summary>
        /// <returns>False to stop the restore at this view model.</returns>
        protected virtual bool LinkData(ObservableViewModel viewModel, int activationDepth)
        {
            return viewModel != null;
        }

        /// <summary>
        /// Called once a restore is over, whatever its outcome.
        /// </summary>
        protected virtual void CleanupAfterRestoration()
        {
        }

        /// <summary>
        /// Saves when the navigation changed or the save interval has passed.
        /// </summary>
        protected override async Task<int> OnLoopTick(CancellationToken cancellationToken)
        {
            if (!CanSaveState)
                return 0;

            int stackVersion = State.StackVersion;
            if (stackVersion != seenStackVersion)
            {
                seenStackVersion = stackVersion;
                NotifyChangesDetected();
            }

            if (!changesDetected && DateTime.Now - lastSaveTime < SaveInterval)
                return 0;

            changesDetected = false;
            lastSaveTime = DateTime.Now;
            await SaveStateAsync().ConfigureAwait(false);
            return 0;
        }

        private async Task SaveStateAsync()
        {
            try
            {
                var metadata = new TStateMetadata();
                // With every screen left (the app closed) the last state is kept for the next start.
                if (!await SaveData(metadata).ConfigureAwait(false) || !CanSaveState || pendingViewModels.Count == 0)
                    return;

                var saved = new SavedState { Metadata = metadata, ViewModels = pendingViewModels, SavedAt = DateTime.UtcNow };
                // The time is left out of the comparison, so an unchanged state is only written again
                // now and then, to keep its age telling when the app was last used.
                string json = JsonConvert.SerializeObject(new SavedState { Metadata = metadata, ViewModels = pendingViewModels });
                if (json == lastSavedJson && DateTime.Now - lastWriteTime < RewriteInterval)
                    return;

                if (await SettingsManager.TrySaving(saved, null, AppFolder.SettingsAndCache, StatePath, CompressionAlgorithm.LZ4).ConfigureAwait(false) == null)
                {
                    NotifyFailedStateSavingAttempt();
                    return;
                }
                lastSavedJson = json;
                lastWriteTime = DateTime.Now;
                NotifySuccessfulStateSavingAttempt();
            }
            catch (Exception)
            {
                NotifyFailedStateSavingAttempt();
            }
        }

        private static async Task<SavedState> LoadSavedStateAsync()
        {
            try
            {
                if (await SettingsManager.ExistsAsync(AppFolder.SettingsAndCache, StatePath).ConfigureAwait(false) != FilePresence.Present)
                    return null;
                return await SettingsManager.TryLoading<SavedState>(AppFolder.SettingsAndCache, StatePath, CompressionAlgorithm.LZ4).ConfigureAwait(false);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private bool NavigateToSavedViewModels(Activity frame, List<SavedViewModel> savedViewModels)
        {
            bool anyRestored = false;
            for (int i = 0; i < savedViewModels.Count; i++)
            {
                var saved = savedViewModels[i];
                var mapping = ViewModelManager.GetMapping(saved.Kind);
                if (mapping?.ViewModelType == null || mapping.NavigateToView == null)
                    break;

                var viewModel = (ObservableViewModel)JsonConvert.DeserializeObject(saved.Json, mapping.ViewModelType);
                if (viewModel == null)
                    break;
                viewModel.ActivationDepth = saved.Depth;
                if (!LinkData(viewModel, saved.Depth))
                    break;

                // Only the top screen animates in.
                mapping.NavigateToView(frame, viewModel, i == savedViewModels.Count - 1);
                if (!State.NavigationStack.Contains(viewModel))
                    break;
                anyRestored = true;
            }
            return anyRestored;
        }

        /// <summary>
        /// The file the navigation state is saved in.
        /// </summary>
        internal sealed class SavedState
        {
            public DateTime SavedAt { get; set; }
            public TStateMetadata Metadata { get; set; }
            public List<SavedViewModel> ViewModels { get; set; }
        }

        /// <summary>
        /// One saved view model.
        /// </summary>
        internal sealed class SavedViewModel
        {
            public string Kind { get; set; }
            public int Depth { get; set; }
            public string Json { get; set; }
        }
    }
}
