namespace DalbeNia.Emvvm.Enums
{
    /// <summary>
    /// Life cycle of an engine's loop.
    /// </summary>
    public enum EngineStatusCode
    {
        /// <summary>Never started.</summary>
        InitialState = 0,
        /// <summary>The loop is ticking.</summary>
        Running,
        /// <summary>A stop was requested; the loop is winding down.</summary>
        Stopping,
        /// <summary>Stopped on request; only a forced start runs it again.</summary>
        Stopped,
        /// <summary>The loop ended because a tick failed; it counts as not started.</summary>
        Stop,
        /// <summary>The loop was aborted for a reset and waits to be started again.</summary>
        Reset,
    }
}
