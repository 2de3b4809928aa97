/*
 * Binds the tag-viewing screen: a ListView of ViewModel.ViewingTags, a "no tags" label and a
 * remove-all button. DoBind looks up the views, binds a ViewTagsListAdapter to the list and the
 * view model, replays ThereAreTagsSet to set visibilities, sizes the list and wires the button.
 * DoUnbind detaches the handlers and releases the views and the adapter.
 */
using System;
using System.ComponentModel;

using Android.Views;
using Android.Widget;
using BooruNav.Android.Adapters;
using BooruNav.Helpers;

using static BooruNav.Android.PlatformUtils.UI;

namespace BooruNav.Android.Binders
{
    internal class ViewTagsViewModelBinder : DalbeNia.Emvvm.Binders.SimpleViewModelBinder<ViewModels.ViewTagsViewModel>
    {
        private readonly static string[] listeningViewModelProperties = new string[]
        {
            nameof(ViewModel.ThereAreTagsSet),
        };

        #region GetViews
        Button btnRemoveAll;
        TextView tvNoTags;
        ListView listView;
        ViewTagsListAdapter? viewTagsListAdapter;
        #endregion

        private void OverrideTheme()
        {
            ThemeHelper.ApplyThemeTo(Activity,
                new int[] { Resource.Id.imageView235 },
                null, null, null, null,
                null, null, null,
                new Button[]
                {
                    btnRemoveAll,
                }
                , false);
        }

        protected override void DoBind()
        {
            base.DoBind();

            #region GetViews
            tvNoTags = Activity.FindViewById<TextView>(Resource.Id.tvNoTags);
            listView = Activity.FindViewById<ListView>(Resource.Id.lvTags);
            btnRemoveAll = Activity.FindViewById<Button>(Resource.Id.btnRemoveAll);
            #endregion

            // A new adapter is made only when the field is null, as on the first bind; an existing
            // one is bound again to the freshly looked-up ListView and the view model.
            viewTagsListAdapter ??= new ViewTagsListAdapter();
            viewTagsListAdapter.Bind(Activity, Context, listView, ViewModel.ViewingTags, ViewModel);
            listView.Adapter = viewTagsListAdapter;

            ViewModel.PropertyChanged += ViewModel_PropertyChanged;
            foreach (var item in listeningViewModelProperties)
                ViewModel_PropertyChanged(ViewModel, new PropertyChangedEventArgs(item));

            // The list height is set once here, after the adapter is assigned and visibility is
            // set. This binder does not measure the list again when tags change later.
            SetListViewHeightBasedOnItems(listView);

            btnRemoveAll.Click += BtnRemoveAll_Click;

            OverrideTheme();
        }

        /// <summary>
        /// Does nothing when CanExecute(null) is false.
        /// </summary>
        private void BtnRemoveAll_Click(object? sender, EventArgs e)
        {
            if (ViewModel.RemoveAllTagsCommand.CanExecute(null))
                ViewModel.RemoveAllTagsCommand.Execute(null);
        }

        protected override void DoUnbind()
        {
            base.DoUnbind();

            btnRemoveAll.Click -= BtnRemoveAll_Click;
            ViewModel.PropertyChanged -= ViewModel_PropertyChanged;

            #region GetViews
            GCHelper.DisposeAndSetNull(ref tvNoTags);
            GCHelper.DisposeAndSetNull(ref listView);
            GCHelper.DisposeAndSetNull(ref btnRemoveAll);
            GCHelper.DisposeAndSetNull(ref viewTagsListAdapter);
            #endregion
        }

        protected override void DoEnforceUpdate()
        {
            base.InvokeUpdate(ViewModel_PropertyChanged, listeningViewModelProperties);
        }

        protected override void DoViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // Exactly one of the two states shows. With tags set, the list and the remove-all
                // button are visible and tvNoTags is gone; with none, only tvNoTags shows.
                case nameof(ViewModel.ThereAreTagsSet):
                    tvNoTags.Visibility = ViewModel.ThereAreTagsSet ? ViewStates.Gone : ViewStates.Visible;
                    listView.Visibility = !ViewModel.ThereAreTagsSet ? ViewStates.Gone : ViewStates.Visible;
                    btnRemoveAll.Visibility = !ViewModel.ThereAreTagsSet ? ViewStates.Gone : ViewStates.Visible;
                    break;
            }
        }
    }
}
