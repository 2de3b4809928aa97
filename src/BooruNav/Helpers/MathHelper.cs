/*
 * Holds a tolerance-based double comparison and a shared, bindable list of storage devices.
 * UpdateListWith rebuilds the list inside a delegate given to Marshaller.MarshalTask, wrapping
 * each source device in an observable item. The source data is read through; only the selection
 * flag is held in the item and raises change notifications.
 */
using System;
using System.Collections.Generic;

namespace BooruNav.Helpers
{
    public static class MathHelper
    {
        /// <summary>
        /// Equal when the gap is at most the tolerance, with both ends included. With the default
        /// 0.1, 1.0 and 1.08 are equal but 1.0 and 1.2 are not. A negative tolerance acts like its
        /// absolute value, and a NaN operand always yields false.
        /// </summary>
        public static bool EqualDoubles(double left, double right, double acceptableDifference = 0.1)
        {
            return Math.Abs(left - right) <= Math.Abs(acceptableDifference);
        }
    }

    internal static class StorageHelper
    {
        /// <summary>
        /// Static and readonly, so the same instance lives for the whole process and bindings to it
        /// stay valid across updates.
        /// </summary>
        internal static readonly System.Collections.ObjectModel.ObservableCollection<ObservableStorageDeviceInfo> StorageDeviceInfos = new System.Collections.ObjectModel.ObservableCollection<ObservableStorageDeviceInfo>();
        internal static void UpdateListWith(IEnumerable<DalbeNia.Common.Models.StorageDeviceInfo> sourceItems)
        {
            // Both the clear and the refill happen inside the delegate, so sourceItems is not
            // enumerated until MarshalTask runs it. A lazy source is read at that point, not when
            // this method is called.
            DalbeNia.Emvvm.Services.Marshaller.MarshalTask(() =>
            {
                StorageDeviceInfos.Clear();

                foreach (var item in sourceItems)
                {
                    StorageDeviceInfos.Add(new ObservableStorageDeviceInfo(item));
                }
            });
        }
    }

    internal class ObservableStorageDeviceInfo : DalbeNia.Emvvm.Base.ObservableObject
    {
        DalbeNia.Common.Models.StorageDeviceInfo _sourceItem;
        bool _isSelected;

        internal ObservableStorageDeviceInfo(DalbeNia.Common.Models.StorageDeviceInfo sourceItem)
        {
            _sourceItem = sourceItem;
            // Selection starts from the device's default flag. After that it is independent of the
            // source, and a later UpdateListWith resets it because new wrappers are built.
            IsSelected = sourceItem.IsDefault;
        }

        public string Name => _sourceItem.Name;

        public string Path => _sourceItem.Path;
        public string FallbackPath => _sourceItem.FallbackPath;
        public string DisplayPath => _sourceItem.DisplayPath;

        public long UsedSpaceBytes => _sourceItem.UsedSpaceBytes;
        public long TotalSpaceBytes => _sourceItem.TotalSpaceBytes;

        public bool IsSelected
        {
            get => _isSelected; set => SetProperty(ref _isSelected, value);
        }

        public decimal UsagePercentage => _sourceItem.UsagePercentage;
    }
}
