/*
 * Fills the downloads screen's RecyclerView from a DownloadsViewModel. DoBind finds the list and
 * gives it a vertical linear layout. It also attaches a DownloadInfoAdapter bound to the activity,
 * context, view model and this binder, then subscribes to the view model and replays the listened
 * properties. DoUnbind unsubscribes and disposes the list, adapter and layout manager.
 * DownloadsListView_ItemClick opens a download's image in a post screen through the navigation
 * state stack.
 */
using System.ComponentModel;

using Android.Widget;

using AndroidX.RecyclerView.Widget;
using AndroidX.RecyclerView.Widget.Helper;

using BooruNav.Android.Adapters;
using BooruNav.Helpers;
using BooruNav.Services;
using BooruNav.ViewModels;

using DalbeNia.Emvvm;
using DalbeNia.Emvvm.Binders;

namespace BooruNav.Android.Binders
{
    internal class DownloadsViewModelBinder : SimpleViewModelBinder<DownloadsViewModel>
    {
        #region V A R I A B L E S

        /// <summary>
        /// Properties that <see cref="DownloadsViewModelBinder"/> listens to
        /// </summary>
        private static readonly string[] listeningDownloadsViewModelProperties =
            [
                nameof(DownloadsViewModel.Items),
            ];

        #region Control Vars.
        /// <summary>
        /// Reachable from elsewhere in the assembly; null before DoBind and after DoUnbind.
        /// </summary>
        internal RecyclerView? rvDownloads;
        internal DownloadInfoAdapter? downloadInfoAdapter;
        private LinearLayoutManager? linearLayoutManager;

        #endregion

        #endregion

        #region M E T H O D S

        internal DownloadsViewModelBinder() : base() { }

        protected override void DoBind()
        {
            base.DoBind();

            this.rvDownloads = Activity.FindViewById<RecyclerView>(Resource.Id.rvDownloads);

            // Vertical and not reversed, so rows run top to bottom in adapter order. Auto-measure
            // is off and HasFixedSize is set, so the list's own size is not recalculated when
            // items change.
            this.linearLayoutManager = new LinearLayoutManager(Context, LinearLayoutManager.Vertical, false)
            {
                AutoMeasureEnabled = false
            };
            this.rvDownloads.SetLayoutManager(this.linearLayoutManager);
            this.rvDownloads.HasFixedSize = true;
            // The adapter is bound before it is attached to the list and receives this binder as
            // well as the view model. With stable ids off, rows are tracked by position only.
            this.downloadInfoAdapter = new DownloadInfoAdapter
            {
                HasStableIds = false
            };
            this.downloadInfoAdapter.BindTo(Activity,
                                            Context,
                                            ViewModel,
                                            this);
            this.rvDownloads.SetAdapter(this.downloadInfoAdapter);

            // Subscribes, then replays Items once so the screen reflects the view model from the
            // start.
            ViewModel.PropertyChanged += base.ViewModel_PropertyChanged;

            foreach (string propertyName in listeningDownloadsViewModelProperties)
            {
                ViewModel_PropertyChanged(this,
                                          new PropertyChangedEventArgs(propertyName));
            }
        }

        protected override void DoUnbind()
        {
            base.DoUnbind();

            // Unsubscribes before disposing, so no change notification reaches the disposed list
            // or adapter.
            ViewModel.PropertyChanged -= base.ViewModel_PropertyChanged;

            GCHelper.DisposeAndSetNull(ref this.rvDownloads);
            GCHelper.DisposeAndSetNull(ref this.downloadInfoAdapter);
            GCHelper.DisposeAndSetNull(ref this.linearLayoutManager);
        }

        #region View Model Events

        protected override void DoEnforceUpdate()
        {
            base.DoEnforceUpdate();

            // A forced update re-runs the handler for every listened property, here only Items,
            // through the base InvokeUpdate.
            base.InvokeUpdate(DoViewModel_PropertyChanged,
                              listeningDownloadsViewModelProperties);
        }
        protected override void DoViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            string propertyName = e.PropertyName!;

            switch (propertyName)
            {
                default:
                    break;
            }
        }

        #endregion

        #region Widget Events

        private void DownloadsListView_ItemClick(object? sender, AdapterView.ItemClickEventArgs e)
        {
            // The download at the clicked position must carry an ImageDataItem.
            var downloadInfo = this.downloadInfoAdapter!.GetSourceItem(e.Position);
            var imageDataItem = downloadInfo.ImageDataItem!;

            // Asks State to activate a PostViewModel and push it on the stack. The first delegate
            // starts PostActivity with the new view model's reference stored under the "__vmr"
            // extra and returns true. The last one activates the view model on a clone of the
            // current navigation context carrying this image item and forwards the success and
            // failure callbacks.
            State.TryActivateAndAddToStack(delegate (BooruNav.ViewModels.PostViewModel newViewModel)
                                           {
                                               var viewIntent = new global::Android.Content.Intent(Context,
                                                                                                   typeof(PostActivity));
                                               viewIntent.PutExtra("__vmr",
                                                                   State.MakeExtra(newViewModel));
                                               Activity.StartActivity(viewIntent);
                                               return true;
                                           },
                                           null,
                                           (newViewModel, onSuccess, onFailure) =>
                                           {
                                               return newViewModel.Activate(ViewModel.NavigationContext.Clone(null,
                                                                                                              imageDataItem,
                                                                                                              null),
                                                                            onSuccess,
                                                                            onFailure);
                                           });
        }
        #endregion

        #endregion
    }
}
