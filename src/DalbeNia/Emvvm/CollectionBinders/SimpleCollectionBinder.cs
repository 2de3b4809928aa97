using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Android.App;
using Android.Content;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Binders;
using DalbeNia.Emvvm.Helpers;
using DalbeNia.Emvvm.Interfaces;
using DalbeNia.Emvvm.Services;

namespace DalbeNia.Emvvm.CollectionBinders
{
    /// <summary>
    /// Keeps one <typeparamref name="TBinding"/> per item of a view model's collection, in the
    /// collection's order, for an adapter that builds its views from the bindings.
    /// </summary>
    public class SimpleCollectionBinder<TViewModel, TViewModelBinder, TItem, TBinding> : ICollectionBinder<TViewModel, TViewModelBinder, TItem>, IDisposable
        where TViewModel : ObservableViewModel
        where TViewModelBinder : SimpleViewModelBinder<TViewModel>
        where TItem : ObservableObject
        where TBinding : IUIBinding, new()
    {
        /// <summary>Whether the binder follows a collection.</summary>
        public bool IsBound { get; private set; }

        /// <summary>The activity showing the items.</summary>
        public Activity Activity { get; private set; }

        /// <summary>The context of the views.</summary>
        public Context Context { get; private set; }

        /// <summary>The view model owning the collection.</summary>
        public TViewModel ViewModel { get; private set; }

        /// <summary>The screen's binder.</summary>
        public TViewModelBinder ViewModelBinder { get; private set; }

        /// <summary>The collection followed.</summary>
        public ObservableCollection<TItem> Items { get; private set; }

        /// <summary>One binding per item, in the items' order.</summary>
        public List<TBinding> Bindings { get; } = new();

        /// <summary>
        /// Follows <paramref name="items"/>; the items already there are replayed as one Add so each
        /// gets its binding.
        /// </summary>
        public void BindTo(Activity activity, Context context, TViewModel viewModel, TViewModelBinder viewModelBinder, ObservableCollection<TItem> items)
        {
            if (IsBound)
                Unbind();

            Activity = activity;
            Context = context;
            ViewModel = viewModel;
            ViewModelBinder = viewModelBinder;
            Items = items;
            IsBound = true;
            if (items == null)
                return;

            items.CollectionChanged += Items_CollectionChanged;
            List<TItem> present;
            lock (items)
                present = items.ToList();
            if (present.Count > 0)
                Items_CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, present));
        }

        /// <summary>
        /// Stops following the collection and releases every binding.
        /// </summary>
        public void Unbind()
        {
            if (!IsBound)
                return;

            IsBound = false;
            if (Items != null)
            {
                Items.CollectionChanged -= Items_CollectionChanged;
                Items_CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
            Activity = null;
            Context = null;
            ViewModel = null;
            ViewModelBinder = null;
            Items = null;
        }

        /// <summary>
        /// Brings <see cref="Bindings"/> up to date with a change of the collection.
        /// </summary>
        protected virtual void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            lock (Bindings)
                BindingHelper.UpdateBindingsFor(Items, e, Bindings, Item_PropertyChanged);
        }

        /// <summary>
        /// Receives the property changes of every item, from any thread.
        /// </summary>
        protected virtual void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Finds the binding of <paramref name="sender"/> and runs <paramref name="action"/> for it on
        /// the UI thread, if the binder and the binding are still bound to it by then.
        /// </summary>
        protected void CheckIsBoundAndMarshallForItem(object sender, PropertyChangedEventArgs e, Action<TBinding, TItem, PropertyChangedEventArgs> action)
        {
            if (!IsBound || sender is not TItem item)
                return;

            TBinding binding;
            lock (Bindings)
                binding = Bindings.FirstOrDefault(x => ReferenceEquals(x.BoundItem, item));
            if (binding == null)
                return;

            Marshaller.MarshalTask(() =>
            {
                if (IsBound && binding.IsBound && ReferenceEquals(binding.BoundItem, item))
                    action(binding, item, e);
            }, Activity);
        }

        /// <summary>
        /// Unbinds.
        /// </summary>
        public void Dispose()
        {
            Unbind();
            GC.SuppressFinalize(this);
        }
    }
}
