/*
 * Shows storage devices from an observable collection as list rows, each with name, path, usage
 * bar, percentage, used and total GB, and a radio button for the default device. Each collection
 * change keeps the bindings list in step through BindingHelper. GetView inflates a row only the
 * first time an item's Binding has no views, and returns that same layout afterwards. Property
 * changes on an item are routed to its Binding and applied to the row on the UI thread through
 * Marshaller. Clicking a row or its radio button maps the view back to its Binding and runs the
 * view model's SetDefaultStoragePathCommand for that item.
 */
using Android.App;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Graphics.Drawable;
using BooruNav.Android.Adapters;
using BooruNav.Helpers;
using BooruNav.Services;
using BooruNav.ViewModels;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Binders;
using DalbeNia.Emvvm.Helpers;
using DalbeNia.Emvvm.Interfaces;
using DalbeNia.Emvvm.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace BooruNav.Android.Adapters
{
    internal class StorageDeviceInfoAdapter : BaseAdapter, IBindable
    {
        private Activity activity;
        private Context context;
        private ObservableCollection<ObservableStorageDeviceInfo> items;
        private SettingsViewModel viewModel;
        private List<Binding> bindings = new List<Binding>();

        /// <summary>
        /// Runtime wrapping constructor for an existing Java object; none of the fields are set, so
        /// this instance has no items or view model.
        /// </summary>
        public StorageDeviceInfoAdapter(IntPtr javaReference, global::Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public StorageDeviceInfoAdapter(Activity activity, Context context, ObservableCollection<ObservableStorageDeviceInfo> items, SettingsViewModel viewModel) : base()
        {
            this.activity = activity;
            this.context = context;
            this.items = items;
            this.viewModel = viewModel;

            // Subscribing first and then replaying the whole current collection as one Add gives
            // items already present a Binding before the first GetView; without the replay those
            // rows would come back blank.
            this.items.CollectionChanged += Items_CollectionChanged;
            this.Items_CollectionChanged(null, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, items));
        }

        /// <summary>
        /// Replayed in GetView to fill a freshly inflated row. UsedSpaceBytes and TotalSpaceBytes
        /// match no case in the property switch, so the byte text is only refreshed by the
        /// UsagePercentage case.
        /// </summary>
        private static readonly string[] listeningStorageDeviceInfoProperties = new string[]
        {
            nameof(ObservableStorageDeviceInfo.Name),
            nameof(ObservableStorageDeviceInfo.Path),
            nameof(ObservableStorageDeviceInfo.UsagePercentage),
            nameof(ObservableStorageDeviceInfo.UsedSpaceBytes),
            nameof(ObservableStorageDeviceInfo.TotalSpaceBytes),
            nameof(ObservableStorageDeviceInfo.IsSelected),
        };

        private void Items_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // The bindings list is updated to match the change, with
            // StorageDeviceInfo_PropertyChanged passed as the handler for the affected items.
            BindingHelper.UpdateBindingsFor<ObservableStorageDeviceInfo, Binding>(items, e, bindings, this.StorageDeviceInfo_PropertyChanged);

            try { this.NotifyDataSetChanged(); } catch (Exception) { /* This can throw an exception on quick navigation */ }
        }

        private void StorageDeviceInfo_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // GetView replays properties with the Binding itself as sender; a real change comes
            // from the item, so its Binding is found through OwnsObject. Rows whose views are not
            // inflated yet are skipped.
            Binding? binding = (sender as Binding) ?? bindings.Find(x => x.OwnsObject(sender));
            if (binding == null || !binding.CanBeUsed())
            {
                return;
            }

            Marshaller.MarshalTask(() =>
            {
                // Checked again on the UI thread because the views may have been disposed between
                // queuing and running.
                if (!binding.CanBeUsed())
                {
                    return;
                }

                switch (e.PropertyName)
                {
                    case nameof(ObservableStorageDeviceInfo.Name):
                        binding.NameTextView.Text = binding.StorageDeviceInfo.Name;
                        break;
                    case nameof(ObservableStorageDeviceInfo.Path):
                        binding.PathTextView.Text = binding.StorageDeviceInfo.DisplayPath;
                        break;
                    case nameof(ObservableStorageDeviceInfo.UsagePercentage):
                        {
                            // UsagePercentage is treated as a fraction: 0.4237 becomes 42.37 and
                            // the int cast truncates it to 42, shown as "42%". Any negative value
                            // shows 0.
                            int progress = 0;
                            if(binding.StorageDeviceInfo.UsagePercentage >= 0.0m)
                            {
                                progress = (int)(binding.StorageDeviceInfo.UsagePercentage * 100m);
                            }

                            binding.ProgressBar.Progress = progress;
                            binding.UsagePercentageTextView.Text = progress + "%";
                            // Bytes are divided by 1000 three times (decimal GB) and "0.##" keeps
                            // at most two decimals with no trailing zeros: 12,345,678,901 gives
                            // "12.35" and 256,000,000,000 gives "256".
                            binding.UsageBytesTextView.Text = (binding.StorageDeviceInfo.UsedSpaceBytes / 1000m / 1000m / 1000m).ToString("0.##")
                                + " GB/ " + (binding.StorageDeviceInfo.TotalSpaceBytes / 1000m / 1000m / 1000m).ToString("0.##") + " GB";
                        }
                        break;
                    case nameof(ObservableStorageDeviceInfo.IsSelected):
                        binding.IsDefaultRadioButton.Checked = binding.StorageDeviceInfo.IsSelected;
                        break;
                }
            }, activity);
        }

        /// <summary>
        /// Returns the position itself, not the item; GetSourceItem returns the item.
        /// </summary>
        public override Java.Lang.Object GetItem(int position)
        {
            return position;
        }

        #region Select Default
        /// <summary>
        /// Bound to the adapter, so BoundItem is the adapter and its private bindings and view
        /// model are reachable.
        /// </summary>
        public class SetDefaultClickListener : JavaSimpleBinder<StorageDeviceInfoAdapter, SetDefaultClickListener>, View.IOnClickListener
        {
            public SetDefaultClickListener() { }

            public SetDefaultClickListener(IntPtr javaReference, global::Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
            {
            }

            public void OnClick(View? v)
            {
                var adapter = BoundItem;
                // One listener instance is set on the row layout and another on its radio button,
                // so the clicked view is matched against both.
                var binding = adapter.bindings.Find(x => x.Layout == v || x.IsDefaultRadioButton == v);
                if (binding != null && adapter.viewModel.SetDefaultStoragePathCommand.CanExecute(binding.StorageDeviceInfo))
                {
                    adapter.viewModel.SetDefaultStoragePathCommand.Execute(binding.StorageDeviceInfo);
                }
            }
        }
        #endregion

        public ObservableStorageDeviceInfo GetSourceItem(int position)
        {
            return items[position];
        }

        public override long GetItemId(int position)
        {
            return position;
        }

        /// <summary>
        /// Each item keeps its own inflated layout in its Binding, so convertView is never reused.
        /// </summary>
        public override View GetView(int position, View? convertView, ViewGroup? parent)
        {
            ObservableStorageDeviceInfo downloadInfo = items[position];

            // Bindings are matched by item reference; an item with no Binding yet gets a blank
            // view.
            Binding? binding = bindings.Find(x => x.StorageDeviceInfo == downloadInfo);
            // NeedsView holds only when the item is set and every view field is null, so a row is
            // inflated once per Binding.
            if (binding != null && binding.NeedsView())
            {
                LinearLayout layout = (LinearLayout)((LayoutInflater)context.GetSystemService(Context.LayoutInflaterService))
                    .Inflate(Resource.Layout.StorageDeviceInfoLayout, parent, false);
                binding.Layout = layout;

                binding.NameTextView = layout.FindViewById<TextView>(Resource.Id.tvName);
                binding.UsagePercentageTextView = layout.FindViewById<TextView>(Resource.Id.tvUsagePercentage);
                binding.UsageBytesTextView = layout.FindViewById<TextView>(Resource.Id.tvUsageBytes);
                binding.PathTextView = layout.FindViewById<TextView>(Resource.Id.tvPath);

                binding.ProgressBar = layout.FindViewById<ProgressBar>(Resource.Id.pbUsage);

                binding.IsDefaultRadioButton = layout.FindViewById<RadioButton>(Resource.Id.rbIsDefault);
                binding.Layout.SetOnClickListener(new SetDefaultClickListener().BindTo(this));
                binding.IsDefaultRadioButton.SetOnClickListener(new SetDefaultClickListener().BindTo(this));

                // Sends every listened property with the Binding as sender so the new row is
                // filled at once instead of waiting for the item to change.
                foreach (var prop in listeningStorageDeviceInfoProperties)
                {
                    StorageDeviceInfo_PropertyChanged(binding, new PropertyChangedEventArgs(prop));
                }

                ThemeHelper.ApplyThemeTo(activity, progressBars: new ProgressBar[] { binding.ProgressBar },
                    radioButtons: new RadioButton[] { binding.IsDefaultRadioButton });

                return layout;
            }
            else if (binding != null)
            {
                // Already inflated: the stored layout is returned as is.
                return binding.Layout;
            }
            else
            {
                return UIHelper.GetBlankView(context);
            }
        }

        public override int Count => items.Count;

        public bool IsBound => items != null;

        /// <summary>
        /// Holds one storage item together with the views of the row showing it.
        /// </summary>
        private class Binding : IUIBinding
        {
            public ObservableStorageDeviceInfo StorageDeviceInfo;
            public ProgressBar ProgressBar;
            public TextView UsagePercentageTextView;
            public TextView UsageBytesTextView;
            public TextView NameTextView;
            public TextView PathTextView;
            public RadioButton IsDefaultRadioButton;
            public LinearLayout Layout;

            public ObservableObject BoundItem { get => StorageDeviceInfo; set => StorageDeviceInfo = (ObservableStorageDeviceInfo)value; }

            public bool IsBound => BoundItem != null;

            /// <summary>
            /// A Binding is usable only when the item and all seven views are set; property updates
            /// are dropped otherwise.
            /// </summary>
            public bool CanBeUsed()
            {
                return StorageDeviceInfo != null
                    && ProgressBar != null && UsagePercentageTextView != null && UsageBytesTextView != null && NameTextView != null && PathTextView != null
                    && IsDefaultRadioButton != null && Layout != null;
            }

            /// <summary>
            /// A Binding that has some but not all views set neither needs a view nor can be used.
            /// </summary>
            public bool NeedsView()
            {
                return StorageDeviceInfo != null
                    && (ProgressBar == null && UsagePercentageTextView == null && UsageBytesTextView == null && NameTextView == null && PathTextView == null
                    && IsDefaultRadioButton == null && Layout == null);
            }

            /// <summary>
            /// Matches the item or any of its views, which lets property changes and clicks both
            /// find their Binding.
            /// </summary>
            public bool OwnsObject(object? obj)
            {
                return StorageDeviceInfo == obj || ProgressBar == obj || UsagePercentageTextView == obj || UsageBytesTextView == obj || NameTextView == obj
                    || PathTextView == obj || IsDefaultRadioButton == obj || Layout == obj;
            }

            /// <summary>
            /// Only the views are released; StorageDeviceInfo stays set on the Binding.
            /// </summary>
            public void Dispose()
            {
                GCHelper.DisposeAndSetNull(ref ProgressBar);
                GCHelper.DisposeAndSetNull(ref UsagePercentageTextView);
                GCHelper.DisposeAndSetNull(ref UsageBytesTextView);
                GCHelper.DisposeAndSetNull(ref NameTextView);
                GCHelper.DisposeAndSetNull(ref PathTextView);
                GCHelper.DisposeAndSetNull(ref IsDefaultRadioButton);
                GCHelper.DisposeAndSetNull(ref Layout);

                Layout = null;
            }
        }
    }
}
