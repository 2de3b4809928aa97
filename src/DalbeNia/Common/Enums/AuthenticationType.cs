namespace DalbeNia.Common.Enums
{
    /// <summary>
    /// How a site or the app's backend is signed in to. BasicHttp is the same as Basic: the
    /// credentials go in an HTTP Basic header.
    /// </summary>
    public enum AuthenticationType
    {
        None,
        Basic,
        BasicHttp = Basic,
        Account,
        Classic,
        HTTPAuth,
        HTTPStandard,
        Login,
        UsernameAndPassword,
        /// <summary>Signed in to the app's backend with its tokens.</summary>
        Jwt,
    }
}
