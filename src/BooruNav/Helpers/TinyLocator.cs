namespace BooruNav.Helpers
{
    /// <summary>
    /// Imported statically by the news binder; it offers nothing that binder uses.
    /// </summary>
    internal static class TinyLocator
    {
    }
}
