using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace DalbeNia.Emvvm.Base
{
    /// <summary>
    /// An observable collection that can take a whole new content with the fewest changes, so the
    /// items that stay keep their instance and their bindings.
    /// </summary>
    public class AdvancedObservableCollection<T> : ObservableCollection<T> where T : class, IEquatable<T>
    {
        /// <summary>
        /// Creates an empty collection.
        /// </summary>
        public AdvancedObservableCollection()
        {
        }

        /// <summary>
        /// Makes the collection equal to <paramref name="newItems"/>, in that order. Items equal to
        /// one already present are kept (the present instance stays), the others are inserted, and
        /// whatever is left over is removed; each step raises its own change.
        /// </summary>
        public void SmartReplace(IEnumerable<T> newItems)
        {
            int index = 0;
            foreach (T item in newItems ?? Array.Empty<T>())
            {
                int found = -1;
                for (int i = index; i < Count; i++)
                {
                    if (item == null ? this[i] == null : item.Equals(this[i]))
                    {
                        found = i;
                        break;
                    }
                }

                if (found < 0)
                    InsertItem(index, item);
                else if (found != index)
                    MoveItem(found, index);
                index++;
            }

            while (Count > index)
                RemoveItem(Count - 1);
        }

        /// <summary>
        /// Marks the end of a batch of changes (a Clear or a SmartReplace), so observers that wait for
        /// a consistent content can refresh once.
        /// </summary>
        public void NotifyUpdated()
        {
            OnPropertyChanged(new PropertyChangedEventArgs("Updated"));
        }
    }
}
