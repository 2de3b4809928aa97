/*
 * Shows the list of sync devices from SettingsSyncSetupViewModel in a RecyclerView. DoBind builds
 * a vertical layout manager and a SyncDeviceItemAdapter, binds the adapter to the view model and
 * this binder, and attaches it to the list. It then subscribes to PropertyChanged and replays
 * "Items". DoUnbind detaches the handler and releases the list, adapter and layout manager.
 */
using System.ComponentModel;

using Android.Widget;

using AndroidX.RecyclerView.Widget;

using BooruNav.Android.Adapters;
using BooruNav.Helpers;

namespace BooruNav.Android.Binders
{
    internal class SyncSetupViewModelBinder : DalbeNia.Emvvm.Binders.SimpleViewModelBinder<ViewModels.SettingsSyncSetupViewModel>
    {
        #region GetViews
        internal RecyclerView rvSyncDeviceItems;
        #endregion

        internal SyncDeviceItemAdapter syncDeviceAdapter;

        private readonly static string[] listeningViewModelProperties = new string[]
        {
            nameof(ViewModel.Items)
        };

        LinearLayoutManager linearLayoutManager;

        internal SyncSetupViewModelBinder()
        {

        }

        #region Binder Overrides
        protected override void DoBind()
        {
            base.DoBind();

            #region Get Views
            rvSyncDeviceItems = Activity.FindViewById<RecyclerView>(Resource.Id.rvSyncDeviceItems);
            #endregion

            // The layout is vertical and not reversed. Auto-measure is off and HasFixedSize is
            // set, which tells RecyclerView that adapter changes do not alter its own size.
            linearLayoutManager = new LinearLayoutManager(Activity, LinearLayoutManager.Vertical, false);
            linearLayoutManager.AutoMeasureEnabled=false;
            rvSyncDeviceItems.SetLayoutManager(linearLayoutManager);
            rvSyncDeviceItems.HasFixedSize = true;

            syncDeviceAdapter = new SyncDeviceItemAdapter();
            syncDeviceAdapter.HasStableIds = false;
            // BindTo runs before SetAdapter, so the adapter is already tied to the view model and
            // this binder when the list takes it.
            syncDeviceAdapter.BindTo(Activity, Context, ViewModel, this);
            rvSyncDeviceItems.SetAdapter(syncDeviceAdapter);

            ViewModel.PropertyChanged += ViewModel_PropertyChanged;
            foreach (var item in listeningViewModelProperties)
                ViewModel_PropertyChanged(this, new PropertyChangedEventArgs(item));
        }
        /// <summary>
        /// The list, adapter and layout manager are released only after the view model handler has
        /// been detached.
        /// </summary>
        protected override void DoUnbind()
        {
            base.DoUnbind();

            ViewModel.PropertyChanged -= ViewModel_PropertyChanged;

            GCHelper.DisposeAndSetNull(ref rvSyncDeviceItems);
            GCHelper.DisposeAndSetNull(ref syncDeviceAdapter);
            GCHelper.DisposeAndSetNull(ref linearLayoutManager);
        }
        protected override void DoEnforceUpdate()
        {
            base.DoEnforceUpdate();

            base.InvokeUpdate(DoViewModel_PropertyChanged, listeningViewModelProperties);
        }
        #endregion

        #region Binder Event Handler Overrides
        private void DownloadsListView_ItemClick(object? sender, AdapterView.ItemClickEventArgs e)
        {
            var item = syncDeviceAdapter.GetSourceItem(e.Position);
        }
        #endregion

        #region Methods

        /// <summary>
        /// Only IsLoading is matched, and its case makes no change; other names, including the
        /// replayed Items, fall through.
        /// </summary>
        protected override void DoViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(ViewModel.IsLoading):
                    break;
            }
        }
        #endregion
    }
}
