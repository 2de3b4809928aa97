namespace DalbeNia.Emvvm.Enums
{
    /// <summary>
    /// What a look at the saved navigation state found.
    /// </summary>
    public enum StateRestoreStatus
    {
        /// <summary>Nothing was saved: the app starts anew.</summary>
        NewState = 0,
        /// <summary>A state that can be restored as is, without asking.</summary>
        Valid,
        /// <summary>A saved state exists whose validity could not be established; the user's preference (or prompt) decides.</summary>
        NotFound,
    }
}
