/*
 * Persists and restores the app's list of navigation engines through the base state save and
 * restore steps. Saving first removes unreferenced engines under a lock, then freezes and saves
 * each engine in list order up to the metadata's navigatable depth, and records how many engines
 * fell within that depth. Restoring reads each engine from the "n" folder by index and its item
 * batches from "nb/<GUID>", then appends it to the shared list. LinkData later takes the first
 * restored engine off the list for a view model, and CleanupAfterRestoration resets the restoring
 * references.
 */
using BooruNav.Models;
using DalbeNia.Booru.Models;
using DalbeNia.Common.Enums;
using DalbeNia.Common.Interfaces;
using DalbeNia.Common.Services;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Models;
using DalbeNia.Emvvm.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace BooruNav.Services
{
    internal class StateEngine : DalbeNia.Emvvm.Services.StateEngine<NavigationStateMetadataDefinition>
    {
        /// <summary>
        /// Set by LinkData to the engine it takes from the front of the list, and reset to null by
        /// CleanupAfterRestoration.
        /// </summary>
        internal NavigationEngine? RestoringNavigationEngine { get; set; } = null;
        internal NavigationContext? RestoringNavigationContext { get; set; }

        /// <summary>
        /// Shared list passed in through the constructor; it is locked while pruned or copied, and
        /// RestoreData and LinkData also add to and remove from it.
        /// </summary>
        private IList<NavigationEngine> navigationEngines;

        protected internal StateEngine(IList<NavigationEngine> navigationEngines)
        {
            this.navigationEngines = navigationEngines;
        }

        public override void NotifyStateSavingDisabled()
        {
            base.NotifyStateSavingDisabled();
            //Ensure no download manifests are present
            DownloadManager.ClearState().ConfigureAwait(false);
        }

        public override void NotifyInvalidState()
        {
            base.NotifyInvalidState();
            //Ensure no download manifests are present
            DownloadManager.ClearState().ConfigureAwait(false);
        }

        public override Task ClearState()
        {
            // The flag is set before any clearing, and an exception from the API service's clear
            // is dropped so the base clear still runs.
            IsClearingState = true;
            try
            {
                BooruNav.State.ApiService!.ClearState();
            }
            catch(Exception) { }
            return base.ClearState();
        }

        public override void NotifyChangesDetected()
        {
            base.NotifyChangesDetected();
            //Clear all state (to be recomputed during save)
            NavigationEngine[] engines = null;
            // The engines are copied under the lock so the reset loop below runs without holding
            // it.
            lock (navigationEngines)
            {
                engines = navigationEngines.Select(x => x).ToArray();
            }
            // Setting each engine's StateJson to null makes its state get rebuilt on the next
            // save.
            foreach(var engine in engines)
            {
                ((IStatefulAsJson)engine).StateJson = null;
            }
        }

        protected override async Task<bool> SaveData(NavigationStateMetadataDefinition? stateMetadata)
        {
            await base.SaveData(stateMetadata!);
            //Start by cleaning up the engines list
            int maxNavigatableEngine = 0;
            NavigationEngine[]? loopableNavigationEngines = null;
            lock (navigationEngines)
            {
                // After RemoveAt(i), i is decremented so the element that moved into slot i is
                // checked next; with [A, B, C] and B unreferenced, B is removed at i=1, i drops to
                // 0 and then returns to 1 to check C.
                for (int i = 0; i < navigationEngines.Count; i++)
                {
                    if (!navigationEngines[i].IsReferenced)
                    {
                        navigationEngines.RemoveAt(i);
                        i--;
                    }
                }
                loopableNavigationEngines = navigationEngines.ToArray();    
            }
            for(int i = 0; i < loopableNavigationEngines!.Length; i++)
            {
                var navigationEngine = loopableNavigationEngines[i];
                // The loop stops at the first engine deeper than MaxNavigatableDepthPreSave, and
                // engines that should not materialize still count; depths 0, 1, 3 with a max of 1
                // give a count of 2.
                if (navigationEngine.ActivationDepth > stateMetadata!.MaxNavigatableDepthPreSave)
                {
                    break;
                }
                maxNavigatableEngine++;
                if (!navigationEngine.ShouldMaterialize)
                {
                    continue;
                }
                //We may not be able to freeze the engine
                try
                {
                    // If freezing or saving throws, the exception is dropped and the finally block
                    // still unfreezes the engine.
                    await navigationEngine.RequestFreezeAsync();
                    //Save the state
                    await navigationEngine.SaveCurrentState(i);
                }
                catch (Exception) { }
                finally
                {
                    navigationEngine.Unfreeze();
                }
            }
            stateMetadata!.MaxNavigatableEnginePreSave = maxNavigatableEngine;
            await BooruNav.State.ApiService!.SaveState().ConfigureAwait(false);

            return true;
        }

        protected override async Task<bool> RestoreData(NavigationStateMetadataDefinition stateMetadata)
        {
            await base.RestoreData(stateMetadata);
            var navigationEngines = this.navigationEngines;
            // Engines are read by index from 0 to NavigationEnginesCount minus 1. A missing or
            // unloadable engine or batch file returns false, and engines appended in earlier
            // iterations stay in the list.
            for (int i = 0; i < stateMetadata.NavigationEnginesCount; i++)
            {
                var existsAnswer = await SettingsManager.ExistsAsync(DalbeNia.Common.Enums.AppFolder.SettingsAndCache, $"n{Path.DirectorySeparatorChar}{i.ToString()}").ConfigureAwait(false);
                if (existsAnswer == FilePresence.NotPresent)
                {
                    return false;
                }

                NavigationEngine? navigationEngine = await SettingsManager.TryLoadingStatefulAsJson<NavigationEngine>(DalbeNia.Common.Enums.AppFolder.SettingsAndCache, Path.Combine("n", i.ToString()), existsAnswer, CompressionAlgorithm.AlwaysLZMABrotli).ConfigureAwait(false);
                if (navigationEngine == null)
                {
                    return false;
                }
                navigationEngine.NotifyMaterialized();
                // Each saved batch is loaded from nb/<GUID>/<batchPath>, and its items are
                // appended in order after the download profile is set.
                foreach (var batchPath in navigationEngine.SavedBatches)
                {
                    if (!await FileManager.ExistsAsync(DalbeNia.Common.Enums.AppFolder.SettingsAndCache, Path.Combine("nb", navigationEngine.GUID, batchPath)).ConfigureAwait(false))
                    {
                        return false;
                    }
                    var savedBatch = await SettingsManager.TryLoading<List<ImageDataItem>>(DalbeNia.Common.Enums.AppFolder.SettingsAndCache, Path.Combine("nb", navigationEngine.GUID, batchPath), CompressionAlgorithm.AlwaysLZMABrotli).ConfigureAwait(false);
                    if (savedBatch == null)
                    {
                        return false;
                    }
                    DownloadManager.SetOptimalBooruProfileForView(savedBatch);
                    foreach (var item in savedBatch)
                    {
                        navigationEngine.Items.Add(item);
                    }
                }
                BooruNav.State.ApiService!.CheckIfAreFavoritesWithCache(navigationEngine.Items, navigationEngine.FavoriteFlags);
                if (navigationEngine.Items.Count > 0)
                {
                    // The next page is one past the page of the last loaded item; a last item on
                    // page 4 gives CurrentPage 5.
                    navigationEngine.CurrentPage = navigationEngine.Items.Last().PageNumber + 1;
                }
                navigationEngines.Add(navigationEngine);
            }

            //Ensure something was restored
            if (navigationEngines.Count == 0)
            {
                return false;
            }

            await BooruNav.State.ApiService!.LoadState().ConfigureAwait(false);

            return true;
        }

        protected override bool LinkData(ObservableViewModel viewModel, int activationDepth)
        {
            // The front engine is claimed only if its activation depth is at most one more than
            // the given depth; depth 2 accepts an engine at depth 3 or less. Removing it lets the
            // next call see the following engine.
            if (navigationEngines.Count > 0 && navigationEngines[0].ActivationDepth <= activationDepth + 1)
            {
                RestoringNavigationEngine = navigationEngines[0];
                RestoringNavigationEngine.NotifyRestored(viewModel.ActivationDepth);
                navigationEngines.RemoveAt(0);
            }            
            return base.LinkData(viewModel, activationDepth);
        }

        protected override void CleanupAfterRestoration()
        {
            RestoringNavigationEngine = null;
            RestoringNavigationContext = null;
            base.CleanupAfterRestoration();
        }
    }
}
