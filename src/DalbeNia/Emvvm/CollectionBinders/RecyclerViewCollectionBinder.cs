using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Android.App;
using Android.Content;
using AndroidX.RecyclerView.Widget;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Binders;
using DalbeNia.Emvvm.Services;

namespace DalbeNia.Emvvm.CollectionBinders
{
    /// <summary>
    /// Keeps a recycler view adapter in step with a view model's collection: every change of the
    /// collection, from any thread, refreshes the adapter on the UI thread.
    /// </summary>
    public class RecyclerViewCollectionBinder<TViewModel, TViewModelBinder, TItem, TItemBinding> : IDisposable
        where TViewModel : ObservableViewModel
        where TViewModelBinder : SimpleViewModelBinder<TViewModel>
        where TItem : ObservableObject
        where TItemBinding : RecyclerView.ViewHolder
    {
        /// <summary>Whether the binder follows a collection.</summary>
        public bool IsBound { get; private set; }

        /// <summary>The activity showing the list.</summary>
        public Activity Activity { get; private set; }

        /// <summary>The context of the list.</summary>
        public Context Context { get; private set; }

        /// <summary>The view model owning the collection.</summary>
        public TViewModel ViewModel { get; private set; }

        /// <summary>The screen's binder.</summary>
        public TViewModelBinder ViewModelBinder { get; private set; }

        /// <summary>The adapter that is refreshed.</summary>
        public RecyclerView.Adapter Adapter { get; private set; }

        /// <summary>The collection followed.</summary>
        public ObservableCollection<TItem> Items { get; private set; }

        /// <summary>
        /// Follows <paramref name="items"/> for <paramref name="adapter"/>; a bound binder is unbound
        /// first.
        /// </summary>
        public void BindTo(Activity activity, Context context, TViewModel viewModel, TViewModelBinder viewModelBinder, RecyclerView.Adapter adapter, ObservableCollection<TItem> items)
        {
            if (IsBound)
                Unbind();

            Activity = activity;
            Context = context;
            ViewModel = viewModel;
            ViewModelBinder = viewModelBinder;
            Adapter = adapter;
            Items = items;
            IsBound = true;
            if (items != null)
                items.CollectionChanged += Items_CollectionChanged;
            NotifyAdapter();
        }

        /// <summary>
        /// Stops following the collection.
        /// </summary>
        public void Unbind()
        {
            if (!IsBound)
                return;

            IsBound = false;
            if (Items != null)
                Items.CollectionChanged -= Items_CollectionChanged;
            Activity = null;
            Context = null;
            ViewModel = null;
            ViewModelBinder = null;
            Adapter = null;
            Items = null;
        }

        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => NotifyAdapter();

        private void NotifyAdapter()
        {
            var adapter = Adapter;
            if (adapter == null)
                return;

            Marshaller.MarshalTask(() =>
            {
                // The adapter reads the collection itself, so it is told to read it again.
                if (IsBound && ReferenceEquals(adapter, Adapter))
                    adapter.NotifyDataSetChanged();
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
