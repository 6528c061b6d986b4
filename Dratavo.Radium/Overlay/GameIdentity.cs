using System;
using Dratavo.Friends.Enums;

namespace Dratavo.Radium.Overlay
{
    /// <summary>An account or character that a game behavior found for the user in one game.</summary>
    public class GameIdentity
    {
        public GameIdentity(string id, string name, int gameId, FriendPlatform platform, string region, string server, string account,
                            string avatarUrl, string description, bool? isCurrent, DateTime? lastSeen, string profileUrl = null, bool? isHidden = null)
        {
            Id = id;
            Name = name;
            GameId = gameId;
            Platform = platform;
            Region = region;
            Server = server;
            Account = account;
            AvatarUrl = avatarUrl;
            Description = description;
            IsCurrent = isCurrent;
            LastSeen = lastSeen;
            ProfileUrl = profileUrl;
            IsHidden = isHidden;
        }

        public string Id { get; }
        public string Name { get; }
        public int GameId { get; }
        public FriendPlatform Platform { get; }
        public string Region { get; }
        public string Server { get; }
        public string Account { get; }
        public string AvatarUrl { get; }
        public string Description { get; }

        /// <summary>True for the identity the game is playing with now.</summary>
        public bool? IsCurrent { get; }

        /// <summary>When the game last wrote of this identity (UTC).</summary>
        public DateTime? LastSeen { get; }

        public string ProfileUrl { get; }
        public bool? IsHidden { get; }
        public int Faction { get; set; }
    }
}
