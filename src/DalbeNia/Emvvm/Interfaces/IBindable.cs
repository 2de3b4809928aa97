namespace DalbeNia.Emvvm.Interfaces
{
    /// <summary>
    /// Something that is bound to its data for a while.
    /// </summary>
    public interface IBindable
    {
        /// <summary>Whether it is bound.</summary>
        bool IsBound { get; }
    }
}
