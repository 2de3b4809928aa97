using System.Collections.ObjectModel;
using System.Linq;
using System;
using System.Collections.Generic;
using Android.OS;
using DalbeNia.Booru.Models;
using System.Collections.Specialized;
using System.Diagnostics;

namespace DalbeNia.Booru.Models
{
    /// <summary>
    /// Represents a collection of ImageDataItems coupled with an <see cref="ObservableCollection{ImageDataItem}"/>
    /// </summary>
    internal class ImageDataItemGroup : IDisposable
    {
        /// <summary>
        /// Each group is a half-open window [FromPosition, ToPosition) into the shared flat list,
        /// which also holds headers. All groups share one list of groups and shift each other's
        /// bounds on inserts and removals.
        /// </summary>
        private List<ImageDataItemGroup> _groupedItemsSource;
        private ObservableCollection<object> _ungroupedItems;


        internal int Order { get; set; }
        internal string DateLabel { get; set; }


        /// <summary>
        /// The height of the header.
        /// </summary>
        internal int HeaderHeight { get; set; } = 30;

        /// <summary>
        /// Creates an instance of the class provided the instance for <see cref="ObservableCollection{ImageDataItem}"/>
        /// </summary>
        /// <param name="ungroupedItems">Collection with both ImageDataItems, and group headers.</param>
        internal ImageDataItemGroup(List<ImageDataItemGroup> groupedItemsSource, ObservableCollection<object> ungroupedItems)
        {
            this._groupedItemsSource = groupedItemsSource;

            this._ungroupedItems = ungroupedItems;

            FromPosition = 0;
            ToPosition = 0;

            _ungroupedItems.CollectionChanged += UngroupedItems_CollectionChanged;
        }


        /// <summary>
        /// Places an empty group at position, then shifts every group whose end lies after it by
        /// one. For example, with groups [0,3) and [4,6), SetPosition(3) moves the second to [5,7).
        /// The first ends at 3 and stays put.
        /// </summary>
        internal void SetPosition(int position)
        {
            this.FromPosition = position;
            this.ToPosition = position;

            lock (_groupedItemsSource)
            {
                foreach (ImageDataItemGroup idig in _groupedItemsSource)
                {
                    if (position < idig.ToPosition)
                    {
                        idig.FromPosition += 1;
                        idig.ToPosition += 1;
                    }
                }
            }
        }

        /// <summary>
        /// Only removals are tracked here. Inserts are counted by Add and Insert through
        /// UpdatePositionsForInsert, so inserting straight into the flat list leaves the bounds
        /// stale.
        /// </summary>
        private void UngroupedItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Reset:
                    break;
                case NotifyCollectionChangedAction.Add:
                    break;
                case NotifyCollectionChangedAction.Replace:
                    break;
                case NotifyCollectionChangedAction.Move:
                    break;
                case NotifyCollectionChangedAction.Remove:
                    lock (_groupedItemsSource)
                    {
                        foreach (ImageDataItemGroup idig in _groupedItemsSource)
                        {
                            if (idig != this) continue;
                            // A removal before a group's start shifts the whole group, and one
                            // before its end shrinks it. For example, removing one item at
                            // index 4 turns [2,6) into [2,5).
                            if (e.OldStartingIndex < idig.FromPosition)
                            {
                                idig.FromPosition -= e.OldItems.Count;
                            }

                            if (e.OldStartingIndex < idig.ToPosition)
                            {
                                idig.ToPosition -= e.OldItems.Count;
                            }
                        }
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// An insert exactly at FromPosition lands inside the group: the start stays and the end
        /// grows. For example, inserting 2 at index 5 turns [5,8) into [5,10), [2,5) into [2,7),
        /// and [6,9) into [8,11).
        /// </summary>
        private void UpdatePositionsForInsert(int position, int count)
        {
            lock (_groupedItemsSource)
            {
                foreach (ImageDataItemGroup idig in _groupedItemsSource)
                {
                    if (position < idig.FromPosition)
                    {
                        idig.FromPosition += count;
                    }

                    if (position <= idig.ToPosition)
                    {
                        idig.ToPosition += count;
                    }
                }
            }
        }

        /// <summary>
        /// The amount of ImageDataItems in this collection.
        /// </summary>
        internal int Count
        {
            get
            {
                return ToPosition - FromPosition;
            }
        }

        internal int FromPosition { get; set; }
        internal int ToPosition { get; set; }


        /// <summary>
        /// Adds a new ImageDataItem to the collection.
        /// </summary>
        /// <param name="idi">The ImageDataItem to add.</param>
        internal void Add(ImageDataItem idi)
        {
            lock (_ungroupedItems)
            {
                if (ToPosition < _ungroupedItems.Count)
                {
                    _ungroupedItems.Insert(ToPosition, idi);
                }
                else
                {
                    _ungroupedItems.Add(idi);
                }
            }

            // The Add event raised by the insert is ignored by the handler, so bounds change
            // exactly once, here.
            UpdatePositionsForInsert(ToPosition, 1);
        }

        /// <summary>
        /// Inserts an ImageDataItem into the middle of the collection.
        /// </summary>
        /// <param name="insertAt">The position to insert at, relative to item count, i.e. 0 means at the beginning.</param>
        /// <param name="idi">The ImageDataItem to add.</param>
        internal void Insert(int insertAt, ImageDataItem idi)
        {
            lock (_ungroupedItems)
            {
                if (FromPosition + insertAt < _ungroupedItems.Count)
                {
                    _ungroupedItems.Insert(FromPosition + insertAt, idi);
                }
                else
                {
                    _ungroupedItems.Add(idi);
                }
            }

            // Bounds are adjusted from ToPosition rather than the insertion index. This group's
            // end grows by one, and groups starting after it move by one.
            UpdatePositionsForInsert(ToPosition, 1);
        }

        /// <summary>
        /// Gets an ImageDataItem at an index.
        /// </summary>
        /// <param name="index">The index in the collection.</param>
        /// <returns>The ImageDataItem in the collection.</returns>
        internal ImageDataItem this[int index]
        {
            get
            {
                // Checks both the group window and the flat list length. An element that is not an
                // ImageDataItem comes back as null.
                if (FromPosition + index < ToPosition && FromPosition + index < _ungroupedItems.Count)
                {
                    return _ungroupedItems[FromPosition + index] as ImageDataItem;
                }
                else
                {
                    Debug.WriteLine("Collection index was out of range.", "WARNING");
                    throw new IndexOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Unsubscribes from the shared list. The group cannot be used afterwards.
        /// </summary>
        public void Dispose()
        {
            _ungroupedItems.CollectionChanged -= UngroupedItems_CollectionChanged;
            _ungroupedItems = null;
            _groupedItemsSource = null;
        }
    }
}
