namespace DalbeNia.BooruClient.Interfaces.BooruAPIHandlers
{
    /// <summary>
    /// A mark for handlers that filter unsafe content by themselves, so they count as filtered.
    /// </summary>
    interface IStrengthenedFilteringAPIHandler
    {
    }
}
