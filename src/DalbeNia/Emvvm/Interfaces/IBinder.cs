namespace DalbeNia.Emvvm.Interfaces
{
    /// <summary>
    /// Something that can be attached to one item at a time and detached again.
    /// </summary>
    public interface IBinder<TItem, TSelf>
    {
        /// <summary>Whether an item is attached.</summary>
        bool IsBound { get; }

        /// <summary>Attaches the item.</summary>
        /// <returns>This binder, for chaining.</returns>
        TSelf BindTo(TItem item);

        /// <summary>Detaches the item.</summary>
        void Unbind();
    }
}
