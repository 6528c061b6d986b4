namespace Dratavo.Friends.Enums
{
    /// <summary>Where a game identity comes from.</summary>
    public enum FriendPlatform
    {
        None,
        Standard
    }
}
