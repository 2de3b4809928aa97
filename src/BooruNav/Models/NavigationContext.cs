/*
 * Bundles a navigation engine with an optional item collection, a selected item and a settings
 * set, and decides on disposal which of these it tears down. ContextItems falls back to the
 * engine's items and SettingsSet falls back to State.PreviewingSettingsSet when no own value is
 * set. Clone makes a context that shares the same engine and is flagged as owning neither the
 * engine nor the items. Disposing a clone therefore only drops its references, while disposing a
 * directly created context unregisters and stops the engine and hands its collection to
 * GCHelper.ClearAndSetNull.
 */
using BooruNav.Helpers;
using BooruNav.Models.Settings;
using BooruNav.Services;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Models;
using DalbeNia.BooruClient.Models.Settings;
using Debug = System.Diagnostics.Debug;

namespace BooruNav.Models
{
    class NavigationContext : IDisposable
    {
        /// <summary>
        /// Both flags start true for a context created directly; Clone clears them on the copy, so
        /// only the original tears down shared objects.
        /// </summary>
        bool CanDisposeNavigationEngine = true;
        bool CanDisposeItems = true;

        System.Collections.ObjectModel.ObservableCollection<ImageDataItem>? contextItems;
        ImageDataItem? selectedItem;
        SettingsSet? settingsSet;
        
        /// <summary>
        /// With no own collection this returns the engine's Items, so Engine must then be non-null
        /// or the read throws NullReferenceException.
        /// </summary>
        internal System.Collections.ObjectModel.ObservableCollection<ImageDataItem>? ContextItems { get => contextItems ?? Engine!.Items; set => contextItems = value; }
        internal ImageDataItem? SelectedItem { get => selectedItem; set => selectedItem = value; }

        internal NavigationEngine? Engine { get; set; }
        internal BooruAPIHandler? BooruAPIHandler { get => Engine?.BooruProfile?.BooruAPIHandler; }
        internal BooruProfile? BooruProfile { get => Engine?.BooruProfile; }
        /// <summary>
        /// The fallback is read on every get, so a context without its own settings set follows
        /// later changes to State.PreviewingSettingsSet.
        /// </summary>
        internal SettingsSet? SettingsSet { get => settingsSet ?? State.PreviewingSettingsSet; set => settingsSet = value;}

        /// <summary>
        /// Null arguments inherit this context's own fields, not the property fallbacks, so a clone
        /// of a context without its own items still reads the engine's items.
        /// </summary>
        internal NavigationContext Clone(System.Collections.ObjectModel.ObservableCollection<ImageDataItem>? items = null, ImageDataItem? selectedItem = null, SettingsSet? settingsSet = null)
        {
            var nc = new NavigationContext();
            nc.Engine = Engine;
            nc.CanDisposeNavigationEngine = false;
            if (items != null)
            {
                nc.contextItems = items;
                nc.CanDisposeItems = false;
            }
            else
            {
                if (nc.contextItems == null)
                    nc.contextItems = this.contextItems;
                nc.CanDisposeItems = false;
            }
            if (settingsSet != null)
            {
                nc.settingsSet = settingsSet;
                nc.CanDisposeItems = false;
            }
            else
            {
                if (nc.settingsSet == null)
                    nc.settingsSet = this.settingsSet;
                nc.CanDisposeItems = false;
            }
            // The selection is not inherited: a null argument leaves the clone with no selected
            // item.
            nc.selectedItem = selectedItem;
            return nc;
        }

        bool disposed = false;
        public void Dispose()
        {
            if (disposed)
                return;
            Debug.WriteLine("NavigationContext.Dispose() called");
            if (CanDisposeNavigationEngine && Engine != null)
            {
                Debug.WriteLine("NavigationContext disposing engine.");
                Engine.UnregisterFromTracker();
                // Only a running engine is asked to stop, and Dispose returns without waiting for
                // the stop to finish.
                if (Engine.IsRunning)
                    Engine.StopAsync().ConfigureAwait(false);
            }
            // The engine reference is dropped in every case, so a clone lets go of the shared
            // engine without affecting it.
            Engine = null;
            // The collection is cleared only when this context owns both the engine and the items;
            // otherwise it may be shared with another context or supplied by a caller, so only the
            // reference is dropped.
            if (CanDisposeNavigationEngine && CanDisposeItems)
            {
                selectedItem = null;
                GCHelper.ClearAndSetNull(ref contextItems);
                return;
            }
            selectedItem = null;
            contextItems = null;
            return;
        }
    }
}
