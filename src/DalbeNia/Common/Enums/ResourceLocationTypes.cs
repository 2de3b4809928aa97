namespace DalbeNia.Common.Enums
{
    /// <summary>
    /// Where a user's picture is kept.
    /// </summary>
    public enum ResourceLocationTypes
    {
        None,
        Url,
    }
}
