using System;
using System.Collections.Generic;
using System.ComponentModel;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using AndroidX.RecyclerView.Widget;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Binders;
using DalbeNia.Emvvm.Services;

namespace DalbeNia.Emvvm.Bindings
{
    /// <summary>
    /// A recycler view row bound to one item at a time. Item changes reach
    /// <see cref="DoItem_PropertyChanged"/> on the UI thread while the item is bound.
    /// </summary>
    public abstract class RecyclerViewItemBinding<TViewModel, TViewModelBinder, TCollectionBinder, TItem, TRootLayout> : RecyclerView.ViewHolder
        where TViewModel : ObservableViewModel
        where TViewModelBinder : SimpleViewModelBinder<TViewModel>
        where TCollectionBinder : class
        where TItem : ObservableObject
        where TRootLayout : View
    {
        private bool isUnboundForRebind;

        /// <summary>
        /// Creates the row over its root layout; activity and context may be null for a bare row.
        /// </summary>
        protected RecyclerViewItemBinding(Activity activity, Context context, TViewModel viewModel, TViewModelBinder viewModelBinder, TCollectionBinder collectionBinder, TRootLayout rootLayout) : base(rootLayout)
        {
            Activity = activity;
            Context = context;
            ViewModel = viewModel;
            ViewModelBinder = viewModelBinder;
            CollectionBinder = collectionBinder;
            RootLayout = rootLayout;
        }

        /// <summary>
        /// Creates the managed side of a platform object.
        /// </summary>
        protected RecyclerViewItemBinding(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        /// <summary>The row's root view.</summary>
        public TRootLayout RootLayout { get; private set; }

        /// <summary>The item shown, or null.</summary>
        public TItem BoundItem { get; private set; }

        /// <summary>The view model of the list.</summary>
        public TViewModel ViewModel { get; private set; }

        /// <summary>The binder of the list's screen.</summary>
        public TViewModelBinder ViewModelBinder { get; private set; }

        /// <summary>The binder of the list's collection.</summary>
        public TCollectionBinder CollectionBinder { get; private set; }

        /// <summary>The activity showing the list.</summary>
        public Activity Activity { get; private set; }

        /// <summary>The context of the list.</summary>
        public Context Context { get; private set; }

        /// <summary>
        /// Shows <paramref name="item"/> in the row; null leaves the row empty.
        /// </summary>
        public void BindTo(TItem item)
        {
            if (BoundItem != null)
                Unbind(true);
            if (item == null)
                return;

            bool wasAlreadyBound = isUnboundForRebind;
            isUnboundForRebind = false;
            BoundItem = item;
            item.PropertyChanged += Item_PropertyChanged;
            DoBind(wasAlreadyBound);
        }

        /// <summary>
        /// Stops showing the item. With <paramref name="willRebind"/> the row is about to show
        /// another item, so what does not depend on the item may stay attached.
        /// </summary>
        public void Unbind(bool willRebind)
        {
            var item = BoundItem;
            if (item == null)
                return;

            DoUnbind(willRebind);
            item.PropertyChanged -= Item_PropertyChanged;
            BoundItem = null;
            isUnboundForRebind = willRebind;
        }

        /// <summary>
        /// Sets the row up for the new item; <paramref name="wasAlreadyBound"/> tells that the row was
        /// unbound only to be rebound, so its handlers are still attached.
        /// </summary>
        protected abstract void DoBind(bool wasAlreadyBound);

        /// <summary>
        /// Undoes <see cref="DoBind"/>.
        /// </summary>
        protected abstract void DoUnbind(bool willRebind);

        /// <summary>
        /// Shows one change of the bound item; runs on the UI thread.
        /// </summary>
        protected abstract void DoItem_PropertyChanged(object sender, PropertyChangedEventArgs e);

        /// <summary>
        /// Replays the changes so the row shows the item's current values. By default they go
        /// through the item's change path (marshalled, only for the bound item); with
        /// <paramref name="callDoItemPropedChanged"/> false they are handed to
        /// <see cref="DoItem_PropertyChanged"/> at once, on the calling thread.
        /// </summary>
        public void ForcePropertyChanged(IEnumerable<PropertyChangedEventArgs> args, bool callDoItemPropedChanged = true)
        {
            var item = BoundItem;
            if (item == null || args == null)
                return;

            foreach (var e in args)
            {
                if (callDoItemPropedChanged)
                    Item_PropertyChanged(item, e);
                else
                    DoItem_PropertyChanged(item, e);
            }
        }

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!ReferenceEquals(sender, BoundItem))
                return;

            Marshaller.MarshalTask(() =>
            {
                if (ReferenceEquals(sender, BoundItem))
                    DoItem_PropertyChanged(sender, e);
            }, Activity);
        }

        /// <inheritdoc/>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Unbind(false);
            base.Dispose(disposing);
        }
    }
}
