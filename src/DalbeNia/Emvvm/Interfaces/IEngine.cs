namespace DalbeNia.Emvvm.Interfaces
{
    /// <summary>
    /// An engine: a background loop with a status.
    /// </summary>
    public interface IEngine<TStatus>
    {
        /// <summary>Where the engine is in its life cycle.</summary>
        TStatus Status { get; }

        /// <summary>Whether the loop is ticking.</summary>
        bool IsRunning { get; }
    }
}
