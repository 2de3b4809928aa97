namespace DalbeNia.Common.Services
{
    /// <summary>
    /// The app's one console; files alias Console to it so output goes to one place.
    /// </summary>
    public static class UnifiedConsole
    {
    }
}
