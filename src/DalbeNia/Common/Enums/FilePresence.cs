namespace DalbeNia.Common.Enums
{
    /// <summary>
    /// Whether a saved file is there. NotPresent is NonExistent.
    /// </summary>
    public enum FilePresence
    {
        NonExistent,
        NotPresent = NonExistent,
        SizeZero,
        Present,
    }
}
