using DalbeNia.Emvvm.Base;

namespace DalbeNia.Emvvm.Interfaces
{
    /// <summary>
    /// Ties one observable item to what shows it.
    /// </summary>
    public interface IBinding
    {
        /// <summary>The item shown.</summary>
        ObservableObject BoundItem { get; set; }

        /// <summary>Whether an item is set.</summary>
        bool IsBound { get; }
    }
}
