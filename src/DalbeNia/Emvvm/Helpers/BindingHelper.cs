using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Interfaces;

namespace DalbeNia.Emvvm.Helpers
{
    /// <summary>
    /// Keeps a list of bindings index-aligned with a collection of items.
    /// </summary>
    public static class BindingHelper
    {
        // The handlers each binding subscribed, so they come off the same objects they went on.
        private static readonly ConditionalWeakTable<object, (ObservableObject Source, PropertyChangedEventHandler Handler)[]> subscriptions = new();

        /// <summary>
        /// Applies a collection change to <paramref name="Bindings"/>, with
        /// <paramref name="PropertyChangedHandlerMethod"/> following each item's changes.
        /// </summary>
        /// <inheritdoc cref="UpdateBindingsFor{TItem, TBinding}(IList{TItem}, NotifyCollectionChangedEventArgs, List{TBinding}, Func{TItem, ValueTuple{ObservableObject, PropertyChangedEventHandler}[]}, Action{TBinding}, Func{TBinding, TBinding})"/>
        public static void UpdateBindingsFor<TItem, TBinding>(IList<TItem> Items, NotifyCollectionChangedEventArgs e, List<TBinding> Bindings, PropertyChangedEventHandler PropertyChangedHandlerMethod)
            where TItem : ObservableObject
            where TBinding : IUIBinding, new()
        {
            UpdateBindingsFor(Items, e, Bindings, item => new (ObservableObject, PropertyChangedEventHandler)[] { (item, PropertyChangedHandlerMethod) }, null, null);
        }

        /// <summary>
        /// Applies a collection change to <paramref name="bindings"/>. Added items get a new binding
        /// (passed through <paramref name="onBindingCreated"/>) at their index, or at the end when the
        /// change has no index, as when a whole collection is replayed; removed items lose theirs,
        /// found by reference, which is disposed; a Reset releases every binding. The handlers from
        /// <paramref name="handlersFor"/> are subscribed for each added item and unsubscribed for each
        /// removed one.
        /// </summary>
        public static void UpdateBindingsFor<TItem, TBinding>(IList<TItem> items, NotifyCollectionChangedEventArgs e, List<TBinding> bindings, Func<TItem, (ObservableObject, PropertyChangedEventHandler)[]> handlersFor, Action<TBinding> onBindingReleased, Func<TBinding, TBinding> onBindingCreated)
            where TItem : ObservableObject
            where TBinding : IUIBinding, new()
        {
            if (bindings == null || e == null)
                return;

            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    Add(e.NewItems, e.NewStartingIndex, bindings, handlersFor, onBindingCreated);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    Remove(e.OldItems, e.OldStartingIndex, bindings, onBindingReleased);
                    break;
                case NotifyCollectionChangedAction.Replace:
                    Remove(e.OldItems, e.OldStartingIndex, bindings, onBindingReleased);
                    Add(e.NewItems, e.NewStartingIndex, bindings, handlersFor, onBindingCreated);
                    break;
                case NotifyCollectionChangedAction.Move:
                    if (e.OldStartingIndex >= 0 && e.OldStartingIndex < bindings.Count && e.NewStartingIndex >= 0)
                    {
                        var moved = bindings[e.OldStartingIndex];
                        bindings.RemoveAt(e.OldStartingIndex);
                        bindings.Insert(Math.Min(e.NewStartingIndex, bindings.Count), moved);
                    }
                    break;
                case NotifyCollectionChangedAction.Reset:
                    foreach (var binding in bindings.ToArray())
                        Release(binding, onBindingReleased);
                    bindings.Clear();
                    break;
            }
        }

        /// <summary>
        /// Subscribes <paramref name="handler"/> to the added items of a change and unsubscribes it
        /// from the removed ones.
        /// </summary>
        public static void AddPropertyChangedEventHandlersFor<T>(NotifyCollectionChangedEventArgs e, PropertyChangedEventHandler handler) where T : INotifyPropertyChanged
        {
            if (e?.OldItems != null)
            {
                foreach (var item in e.OldItems.OfType<T>())
                    item.PropertyChanged -= handler;
            }
            if (e?.NewItems != null)
            {
                foreach (var item in e.NewItems.OfType<T>())
                    item.PropertyChanged += handler;
            }
        }

        private static void Add<TItem, TBinding>(IList newItems, int index, List<TBinding> bindings, Func<TItem, (ObservableObject, PropertyChangedEventHandler)[]> handlersFor, Func<TBinding, TBinding> onBindingCreated)
            where TItem : ObservableObject
            where TBinding : IUIBinding, new()
        {
            if (newItems == null)
                return;

            foreach (var item in newItems.OfType<TItem>())
            {
                var binding = new TBinding();
                binding.BoundItem = item;
                if (onBindingCreated != null)
                    binding = onBindingCreated(binding);

                var handlers = handlersFor?.Invoke(item) ?? Array.Empty<(ObservableObject, PropertyChangedEventHandler)>();
                foreach (var (source, handler) in handlers)
                {
                    if (source != null && handler != null)
                        source.PropertyChanged += handler;
                }
                subscriptions.AddOrUpdate(binding, handlers);

                if (index >= 0 && index <= bindings.Count)
                    bindings.Insert(index++, binding);
                else
                    bindings.Add(binding);
            }
        }

        private static void Remove<TBinding>(IList oldItems, int index, List<TBinding> bindings, Action<TBinding> onBindingReleased)
            where TBinding : IUIBinding, new()
        {
            if (oldItems == null)
                return;

            foreach (var item in oldItems)
            {
                int at = index >= 0 && index < bindings.Count && ReferenceEquals(bindings[index].BoundItem, item)
                    ? index
                    : bindings.FindIndex(x => ReferenceEquals(x.BoundItem, item));
                if (at < 0)
                    continue;

                var binding = bindings[at];
                bindings.RemoveAt(at);
                Release(binding, onBindingReleased);
            }
        }

        private static void Release<TBinding>(TBinding binding, Action<TBinding> onBindingReleased)
            where TBinding : IUIBinding, new()
        {
            if (binding == null)
                return;

            if (subscriptions.TryGetValue(binding, out var handlers))
            {
                foreach (var (source, handler) in handlers)
                {
                    if (source != null && handler != null)
                        source.PropertyChanged -= handler;
                }
                subscriptions.Remove(binding);
            }
            onBindingReleased?.Invoke(binding);
            binding.Dispose();
        }
    }
}
