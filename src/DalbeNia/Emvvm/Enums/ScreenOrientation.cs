namespace DalbeNia.Emvvm.Enums
{
    /// <summary>
    /// Platform independent screen orientation.
    /// </summary>
    public enum ScreenOrientation
    {
        /// <summary>Not known yet.</summary>
        Unknown = 0,
        /// <summary>Taller than wide.</summary>
        Portrait,
        /// <summary>Wider than tall.</summary>
        Landscape,
    }
}
