/*
 * Lists DeviceInformation items from a SettingsSyncSetupViewModel in a RecyclerView and runs
 * SelectDeviceCommand when a row is tapped. BindTo stores the activity, context, view model and
 * its binder and hands the Items collection to a RecyclerViewCollectionBinder that follows
 * collection changes; Unbind clears all of these, and both Dispose and the finalizer call it.
 * OnCreateViewHolder inflates a row and stores its views in a DeviceInformationBinding, and
 * OnBindViewHolder attaches the item at a position to that holder. On bind the holder replays a
 * fixed list of property names to fill every view, then keeps them current as the item raises
 * changes. OnViewRecycled detaches the item so a holder can be reused.
 */
using Android.App;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Graphics.Drawable;
using AndroidX.RecyclerView.Widget;
using BooruNav.Android.Binders;
using BooruNav.Helpers;
using BooruNav.Models.ApiService;
using BooruNav.Services;
using BooruNav.ViewModels;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Bindings;
using DalbeNia.Emvvm.CollectionBinders;
using DalbeNia.Emvvm.Helpers;
using DalbeNia.Emvvm.Services;
using DalbeNia.Emvvm.ViewModels;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace BooruNav.Android.Adapters
{
    internal class SyncDeviceItemAdapter : RecyclerView.Adapter, IDisposable
    {
        private ObservableCollection<DeviceInformation> items;
        private Context context;
        private Activity activity;

        public ObservableCollection<DeviceInformation> Items => items;

        /// <summary>
        /// True from BindTo until Unbind; while false, OnCreateViewHolder only returns placeholder
        /// holders.
        /// </summary>
        public bool IsBound {
            get;
            private set;
        }

        /// <summary>
        /// Set at the start of Dispose so holder creation during teardown returns placeholders
        /// instead of inflating.
        /// </summary>
        public bool IsDisposing { get; set; }

        private CollectionBinder collectionBinder = new CollectionBinder();

        /// <summary>
        /// Zero while unbound, because Unbind sets items to null.
        /// </summary>
        public override int ItemCount => items?.Count ?? 0;

        private SettingsSyncSetupViewModel viewModel;
        private SyncSetupViewModelBinder viewModelBinder;

        public SyncDeviceItemAdapter(IntPtr javaReference, global::Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public SyncDeviceItemAdapter() : base()
        {
        }

        ~SyncDeviceItemAdapter()
        {
            Unbind();
        }

        public void BindTo(Activity activity, Context context, SettingsSyncSetupViewModel viewModel, SyncSetupViewModelBinder viewModelBinder)
        {
            // Rebinding to a different collection unbinds first so the collection binder stops
            // following the old one; rebinding to the same collection keeps the existing binding
            // and only refreshes the references below.
            if (IsBound && this.items != viewModel.Items)
            {
                // This means that Unbind hasn't been called yet.
                Unbind();
            }

            this.activity = activity;
            this.context = context;
            this.viewModel = viewModel;
            this.viewModelBinder = viewModelBinder;

            if (!IsBound)
            {
                IsBound = true; // we do this early for crash prevention.
                items = viewModel.Items;

                // Bind for collection changes
                collectionBinder.BindTo(activity, context, viewModel, viewModelBinder, this, items);
            }
        }

        /// <summary>
        /// After this the adapter holds no activity, context or view model, and ItemCount reports
        /// zero.
        /// </summary>
        public void Unbind()
        {
            IsBound = false;

            activity = null;
            context = null;
            viewModel = null;
            viewModelBinder = null;
            items = null;

            collectionBinder.Unbind();
        }

        /// <summary>
        /// IsDisposing is raised before anything is torn down; the collection binder is unbound
        /// before it is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            IsDisposing = true;
            base.Dispose(disposing);

            Unbind();
            GCHelper.DisposeAndSetNull(ref collectionBinder);

            items = null;
        }

        /// <summary>
        /// A holder with no item is left alone, and the base call is made only for holders that had
        /// one.
        /// </summary>
        public override void OnViewRecycled(Java.Lang.Object holder)
        {
            DeviceInformationBinding holderCast = (DeviceInformationBinding)holder;
            if (holderCast.BoundItem != null)
            {
                holderCast.Unbind(true);

                base.OnViewRecycled(holder);
            }
        }

        /// <summary>
        /// Built once as event args and replayed by DoBind. HasPin and HintString hit no case in
        /// DoItem_PropertyChanged; hint text and colour are refreshed through the MatchKind case.
        /// </summary>
        private static readonly PropertyChangedEventArgs[] listeningDownloadInfoProperties
            = (new string[]
            {
                nameof(DeviceInformation.Name),
                nameof(DeviceInformation.ManufacturerAndModel),
                nameof(DeviceInformation.OperatingSystemAndVersion),
                nameof(DeviceInformation.HasHint),
                nameof(DeviceInformation.HasPin),
                nameof(DeviceInformation.MatchKind),
                nameof(DeviceInformation.HintString),
                nameof(DeviceInformation.LastTimeSync),
            })
            .Select(x => new PropertyChangedEventArgs(x)).ToArray();

        /// <summary>
        /// Out-of-range positions give null instead of throwing.
        /// </summary>
        public DeviceInformation GetSourceItem(int position)
        {
            return items.ElementAtOrDefault(position);
        }

        public override long GetItemId(int position)
        {
            return position;
        }

        public override bool OnFailedToRecycleView(Java.Lang.Object holder)
        {
            return base.OnFailedToRecycleView(holder);
        }

        /// <summary>
        /// A holder still carrying an item is first sent through the recycle path, so the old item
        /// is detached before the new one is attached. The item may be null if the position is out
        /// of range.
        /// </summary>
        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            DeviceInformationBinding holderCast = (DeviceInformationBinding)holder;

            // Corrupt data, this should never happen.
            if (holderCast.BoundItem != null)
            {
                this.OnViewRecycled(holder);
            }

            holderCast.BindTo(items.ElementAtOrDefault(position));
        }

        private class CollectionBinder : RecyclerViewCollectionBinder<SettingsSyncSetupViewModel, SyncSetupViewModelBinder,
            DeviceInformation, DeviceInformationBinding>
        {
        }

        /// <summary>
        /// View holder for one device row; the view fields are assigned by OnCreateViewHolder, and
        /// stay null for placeholder holders.
        /// </summary>
        private class DeviceInformationBinding : RecyclerViewItemBinding<SettingsSyncSetupViewModel, SyncSetupViewModelBinder, CollectionBinder,
            DeviceInformation, LinearLayout>
        {
            internal TextView tvName;
            internal TextView tvManufacturerAndModel;
            internal TextView tvOperatingSystemAndVersion;
            internal LinearLayout llHint;
            internal ImageView ivHint;
            internal TextView tvMatchKind;
            internal TextView tvHint;
            internal TextView tvLastTimeSync;

            internal DeviceInformationBinding(Activity activity, Context context, SettingsSyncSetupViewModel viewModel, SyncSetupViewModelBinder viewModelBinder, CollectionBinder collectionBinder,
                LinearLayout rootLayout) : base(activity, context, viewModel, viewModelBinder, collectionBinder, rootLayout)
            {
            }

            public DeviceInformationBinding(System.IntPtr javaReference, global::Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
            {
            }

            protected override void Dispose(bool isDisposing)
            {
                base.Dispose(isDisposing);

                GCHelper.DisposeAndSetNull(ref tvName);
                GCHelper.DisposeAndSetNull(ref tvManufacturerAndModel);
                GCHelper.DisposeAndSetNull(ref tvOperatingSystemAndVersion);
                GCHelper.DisposeAndSetNull(ref llHint);
                GCHelper.DisposeAndSetNull(ref ivHint);
                GCHelper.DisposeAndSetNull(ref tvMatchKind);
                GCHelper.DisposeAndSetNull(ref tvHint);
                GCHelper.DisposeAndSetNull(ref tvLastTimeSync);
            }

            // Here we handle what should be done when we receive various new data
            protected override void DoBind(bool wasAlreadyBound)
            {
                // Replays every listed property so each view shows the new item at once.
                this.ForcePropertyChanged(listeningDownloadInfoProperties, false);

                // The click handler is added only on the first bind and removed only when no
                // rebind follows, so a holder bound several times never has it attached twice.
                if (!wasAlreadyBound)
                {
                    this.RootLayout.Click += this.RootLayout_Click;
                }
            }

            protected override void DoUnbind(bool willRebind)
            {
                if (!willRebind)
                {
                    this.RootLayout.Click -= this.RootLayout_Click;
                }
            }

            /// <summary>
            /// Applies one changed property to its views; names not listed here leave the row
            /// unchanged.
            /// </summary>
            protected override void DoItem_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
            {
                switch (e.PropertyName)
                {
                    case nameof(DeviceInformation.Name):
                        this.tvName.Text = this.BoundItem.Name;
                        break;
                    case nameof(DeviceInformation.ManufacturerAndModel):
                        this.tvManufacturerAndModel.Text = this.BoundItem.ManufacturerAndModel;
                        break;
                    case nameof(DeviceInformation.OperatingSystemAndVersion):
                        this.tvOperatingSystemAndVersion.SetTextColor(this.BoundItem.OperatingSystemKindColor);
                        this.tvOperatingSystemAndVersion.Text = this.BoundItem.OperatingSystemAndVersion;
                        break;
                    case nameof(DeviceInformation.HasHint):
                        this.llHint.Visibility = this.BoundItem.HasHint ? ViewStates.Visible : ViewStates.Gone;
                        break;
                    case nameof(DeviceInformation.MatchKind):
                        // Mutate gives this ImageView its own drawable state, so the tint does not
                        // spread to other views sharing the same drawable resource.
                        Drawable d = this.ivHint.Drawable.Mutate();
                        DrawableCompat.SetTint(d, this.BoundItem.HintColor.ToArgb());
                        this.ivHint.SetImageDrawable(d);
                        this.tvMatchKind.SetTextColor(this.BoundItem.HintColor);
                        this.tvMatchKind.Text = this.BoundItem.MatchString;
                        this.tvHint.SetTextColor(this.BoundItem.HintColor);
                        this.tvHint.Text = this.BoundItem.HintString;
                        break;
                    case nameof(DeviceInformation.LastTimeSync):
                        this.tvLastTimeSync.Text = BoundItem.LastTimeSyncString;
                        break;
                }
            }

            /// <summary>
            /// Runs the command with the holder's current item only if CanExecute allows it.
            /// </summary>
            private void RootLayout_Click(object sender, EventArgs e)
            {
                var deviceInformation = this.BoundItem;
                if (this.ViewModel.SelectDeviceCommand.CanExecute(deviceInformation))
                {
                    this.ViewModel.SelectDeviceCommand.Execute(deviceInformation);
                }
            }
        }

        /// <summary>
        /// While disposing or unbound, the holder wraps a bare LinearLayout and its view fields
        /// stay null, so RecyclerView still receives a holder without inflating the layout.
        /// </summary>
        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            if (this.IsDisposing || !IsBound)
            {
                return new DeviceInformationBinding(activity, context, viewModel, viewModelBinder, collectionBinder, new LinearLayout(context));
            }

            LinearLayout view = (LinearLayout)((LayoutInflater)context.GetSystemService(Context.LayoutInflaterService))
                 .Inflate(Resource.Layout.DeviceItemLayout, parent, false);

            DeviceInformationBinding holder = new DeviceInformationBinding(activity, context, viewModel, viewModelBinder, collectionBinder, view);

            holder.tvName = view.FindViewById<TextView>(Resource.Id.tvName);
            holder.tvManufacturerAndModel = view.FindViewById<TextView>(Resource.Id.tvManufacturerAndModel);
            holder.tvOperatingSystemAndVersion = view.FindViewById<TextView>(Resource.Id.tvOperatingSystemAndVersion);
            holder.llHint = view.FindViewById<LinearLayout>(Resource.Id.llHint);
            holder.ivHint = view.FindViewById<ImageView>(Resource.Id.ivHint);
            holder.tvMatchKind = view.FindViewById<TextView>(Resource.Id.tvMatchKind);
            holder.tvHint = view.FindViewById<TextView>(Resource.Id.tvHint);
            holder.tvLastTimeSync = view.FindViewById<TextView>(Resource.Id.tvLastSynchronization);

            ThemeHelper.ApplyThemeTo(activity, new int[] { Resource.Id.imageView246 });
            // The row background takes the current theme's transparent colour.
            view.SetBackgroundColor(ThemeManager.CurrentTheme.TransparentColor);

            return holder;
        }
    }
}
