using System;

namespace DalbeNia.Emvvm.Interfaces
{
    /// <summary>
    /// A binding whose views are created lazily and released on dispose.
    /// </summary>
    public interface IUIBinding : IBinding, IDisposable
    {
        /// <summary>Whether every view of the binding exists, so it can show its item.</summary>
        bool CanBeUsed();

        /// <summary>Whether the binding has an item but no views yet.</summary>
        bool NeedsView();
    }
}
