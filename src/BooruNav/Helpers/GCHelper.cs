/*
 * Provides ref-based teardown helpers that dispose what a field holds, optionally dispose its
 * items, and then set the caller's field to null. Each overload takes the field by ref, so only
 * the variable passed in is nulled and other references to the same object keep it. Null input is
 * always a no-op. The overloads differ in what else they do: the List and ClearAndSetNull variants
 * also empty the collection, while the array, Collection, ObservableCollection and IEnumerable
 * variants only drop the reference.
 */
using DalbeNia.Emvvm.Base;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace BooruNav.Helpers
{
    public static class GCHelper
    {
        /// <summary>
        /// Strings hold nothing to dispose, so this overload only drops the reference.
        /// </summary>
        internal static void DisposeAndSetNull(ref string field)
        {
            field = null;
        }
        internal static void DisposeAndSetNull(ref ConcurrentQueue<string> field)
        {
            if (field == null)
                return;

            // Emptying the queue before dropping the reference also removes the items for any
            // other holder of the same queue.
            field.Clear();

            field = null;
        }

        internal static void DisposeAndSetNull<T>(ref T field)
            where T : class, IDisposable
        {
            // Null-conditional, so an already-null field is simply set to null again without
            // throwing.
            field?.Dispose();
            field = null;
        }


        /// <summary>
        /// With disposeItems false (the default) the elements are left untouched and only the
        /// caller's reference is dropped; null elements are skipped when disposing.
        /// </summary>
        internal static void DisposeAndSetNull<T>(ref T[] field, bool disposeItems = false)
            where T : class, IDisposable
        {
            if (field == null)
                return;

            if (disposeItems)
            {
                foreach (var item in field)
                {
                    item?.Dispose();
                }
            }

            field = null;
        }

        /// <summary>
        /// The collection is not cleared, so another holder of it still sees the same, possibly
        /// disposed, items.
        /// </summary>
        internal static void DisposeAndSetNull<T>(ref Collection<T> field, bool disposeItems = false)
            where T : class, IDisposable
        {
            if (field == null)
                return;

            if (disposeItems)
            {
                foreach (var item in field)
                {
                    item?.Dispose();
                }
            }

            field = null;
        }
        
        internal static void DisposeAndSetNull<T>(ref ObservableCollection<T> field, bool disposeItems = false)
            where T : class, IDisposable
        {
            if (field == null)
                return;

            if (disposeItems)
            {
                foreach (var item in field)
                {
                    item?.Dispose();
                }
            }

            field = null;
        }

        /// <summary>
        /// Clear runs before nulling, so observers of this collection get a reset notification and
        /// any bound view empties.
        /// </summary>
        internal static void ClearAndSetNull<T>(ref ObservableCollection<T> field)
            where T : class
        {
            if (field == null)
                return;

            field.Clear();
            field = null;
        }

        /// <summary>
        /// The item type must also implement IEquatable&lt;T&gt; to satisfy the constraint of
        /// AdvancedObservableCollection.
        /// </summary>
        internal static void DisposeAndSetNull<T>(ref AdvancedObservableCollection<T> field, bool disposeItems = false)
            where T : class, IDisposable, IEquatable<T>
        {
            if (field == null)
                return;

            if (disposeItems)
            {
                foreach (var item in field)
                {
                    item?.Dispose();
                }
            }

            field = null;
        }

        internal static void ClearAndSetNull<T>(ref AdvancedObservableCollection<T> field)
            where T : class, IEquatable<T>
        {
            if (field == null)
                return;

            field.Clear();
            field = null;
        }

        /// <summary>
        /// Unlike the other disposing overloads, this one also clears the list, so other holders
        /// see it empty.
        /// </summary>
        internal static void DisposeAndSetNull<T>(ref List<T> field, bool disposeItems = false)
            where T : class, IDisposable
        {
            if (field == null)
                return;

            if (disposeItems)
            {
                foreach (var item in field)
                {
                    item?.Dispose();
                }
            }

            field.Clear();
            field = null;
        }

        internal static void ClearAndSetNull<T>(ref List<T> field)
            where T : class
        {
            if (field == null)
                return;

            field.Clear();
            field = null;
        }

        /// <summary>
        /// The sequence is enumerated once when disposeItems is true, so a lazy query would be run
        /// again and could yield fresh objects rather than stored ones.
        /// </summary>
        internal static void DisposeAndSetNull<T>(ref IEnumerable<T> field, bool disposeItems = false)
            where T : class, IDisposable
        {
            if (field == null)
                return;

            if (disposeItems)
            {
                foreach (var item in field)
                {
                    item?.Dispose();
                }
            }

            field = null;
        }
    }
}
