namespace DalbeNia.Common.Enums
{
    /// <summary>
    /// The tokens of the app's sign-in session. User sends the access token of the signed-in user.
    /// </summary>
    public enum JwtTokenKind
    {
        AccessToken,
        IdToken,
        RefreshToken,
        User,
    }
}
