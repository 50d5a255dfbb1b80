namespace GalteMex.SoftTokens.Website.Intranet
{
    /// <summary>
    /// HTTP method ApiClient uses for a call to the authentication API.
    /// </summary>
    internal enum APIMethodType
    {
        Get,
        Put,
        Delete,
        Post
    }
}
