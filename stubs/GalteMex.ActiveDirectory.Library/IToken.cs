// Stand-in for the token interface of the GalteMex.ActiveDirectory.Library directory library: the members
// the site reads from a user's tokens.
namespace GalteMex.ActiveDirectory.Library
{
    public interface IToken
    {
        string Serial { get; }
        string DisplayName { get; }
        string FriendlyTokenType { get; }
        bool IsDisabled { get; }
        TokenUser AssignedUser { get; }
    }

    public class TokenUser
    {
        public TokenUser(string accountName) { AccountName = accountName; }
        public string AccountName { get; private set; }
    }
}
