using System;
using System.Collections.Generic;
using System.ComponentModel;
using Android.App;
using Android.Content;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Binders;
using DalbeNia.Emvvm.Services;

namespace DalbeNia.Emvvm.Bindings
{
    /// <summary>
    /// Binds a part of a screen or of a row to one item at a time, inside a larger binding. Item
    /// changes reach <see cref="DoItem_PropertyChanged"/> on the UI thread while the item is bound.
    /// </summary>
    public abstract class NestedItemBinding<TViewModel, TViewModelBinder, TCollectionBinder, TItem> : IDisposable
        where TViewModel : ObservableViewModel
        where TViewModelBinder : SimpleViewModelBinder<TViewModel>
        where TCollectionBinder : class
        where TItem : ObservableObject
    {
        /// <summary>
        /// Creates the binding for the views of the given screen.
        /// </summary>
        protected NestedItemBinding(Activity activity, Context context, TViewModel viewModel, TViewModelBinder viewModelBinder, TCollectionBinder collectionBinder)
        {
            Activity = activity;
            Context = context;
            ViewModel = viewModel;
            ViewModelBinder = viewModelBinder;
            CollectionBinder = collectionBinder;
        }

        /// <summary>The item shown, or null.</summary>
        public TItem BoundItem { get; private set; }

        /// <summary>Whether an item is bound.</summary>
        public bool IsBound => BoundItem != null;

        /// <summary>The screen's view model.</summary>
        protected TViewModel ViewModel { get; private set; }

        /// <summary>The screen's binder.</summary>
        protected TViewModelBinder ViewModelBinder { get; private set; }

        /// <summary>The binder this binding is part of.</summary>
        protected TCollectionBinder CollectionBinder { get; private set; }

        /// <summary>The activity showing the views.</summary>
        protected Activity Activity { get; private set; }

        /// <summary>The context of the views.</summary>
        protected Context Context { get; private set; }

        /// <summary>
        /// Shows <paramref name="item"/>; a bound item is unbound first and null leaves the binding
        /// empty.
        /// </summary>
        public void BindTo(TItem item)
        {
            Unbind();
            if (item == null)
                return;

            BoundItem = item;
            item.PropertyChanged += Item_PropertyChanged;
            DoBind();
        }

        /// <summary>
        /// Stops showing the item.
        /// </summary>
        public void Unbind()
        {
            var item = BoundItem;
            if (item == null)
                return;

            DoUnbind();
            item.PropertyChanged -= Item_PropertyChanged;
            BoundItem = null;
        }

        /// <summary>
        /// Sets the views up for the bound item.
        /// </summary>
        protected abstract void DoBind();

        /// <summary>
        /// Undoes <see cref="DoBind"/> while the item is still bound.
        /// </summary>
        protected abstract void DoUnbind();

        /// <summary>
        /// Shows one change of the bound item; runs on the UI thread.
        /// </summary>
        protected abstract void DoItem_PropertyChanged(object sender, PropertyChangedEventArgs e);

        /// <summary>
        /// Replays the changes so the views show the item's current values. By default they go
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

        /// <summary>
        /// Unbinds and drops the references.
        /// </summary>
        public void Dispose()
        {
            Unbind();
            Activity = null;
            Context = null;
            ViewModel = null;
            ViewModelBinder = null;
            CollectionBinder = null;
            GC.SuppressFinalize(this);
        }
    }
}
