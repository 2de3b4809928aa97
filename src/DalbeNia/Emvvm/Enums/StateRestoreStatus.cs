namespace DalbeNia.Emvvm.Enums
{
    /// <summary>
    /// What a look at the saved navigation state found.
    /// </summary>
    public enum StateRestoreStatus
    {
        /// <summary>Nothing was saved: the app starts anew.</summary>
        NewState = 0,
        /// <summary>A recent, complete state exists and can be restored as is.</summary>
        Valid,
        /// <summary>An older state exists whose validity could not be established; the user's preference decides.</summary>
        NotFound,
    }
}
