using System;
using Android.Runtime;
using DalbeNia.Emvvm.Interfaces;

namespace DalbeNia.Emvvm.Binders
{
    /// <summary>
    /// A platform listener bound to one owner at a time. Shared instances are bound again to each new
    /// owner.
    /// </summary>
    public class JavaSimpleBinder<TItem, TSelf> : Java.Lang.Object, IBinder<TItem, TSelf>
        where TItem : class
        where TSelf : JavaSimpleBinder<TItem, TSelf>
    {
        /// <summary>
        /// Creates an unbound listener.
        /// </summary>
        public JavaSimpleBinder()
        {
        }

        /// <summary>
        /// Creates the managed side of a platform object.
        /// </summary>
        public JavaSimpleBinder(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        /// <summary>
        /// The owner the listener acts for.
        /// </summary>
        public TItem BoundItem { get; private set; }

        /// <summary>
        /// Whether an owner is bound.
        /// </summary>
        public bool IsBound => BoundItem != null;

        /// <summary>
        /// Binds the listener to <paramref name="item"/>.
        /// </summary>
        /// <returns>This listener.</returns>
        public TSelf BindTo(TItem item)
        {
            BoundItem = item;
            return (TSelf)this;
        }

        /// <summary>
        /// Drops the owner.
        /// </summary>
        public void Unbind()
        {
            BoundItem = null;
        }

        /// <inheritdoc/>
        protected override void Dispose(bool disposing)
        {
            BoundItem = null;
            base.Dispose(disposing);
        }
    }
}
