/*
 * The common part of the game behaviors: the name, region and identities they report, and the
 * change event. A behavior overrides Update and, where it cares, FileChanged and ProcessExited; the
 * game manager reaches the protected ones through IGameBehavior.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dratavo.Radium.Overlay.Hooking;

namespace Dratavo.Radium.Overlay
{
    public abstract class GameBehaviorBase : IGameBehavior
    {
        /// <summary>Keyed by identity id: an identity added again replaces the earlier one.</summary>
        private readonly Dictionary<string, GameIdentity> _identities = new Dictionary<string, GameIdentity>();

        public abstract int GameID { get; }

        public string InGameName { get; protected set; }

        public string InGameRegion { get; protected set; }

        public string CharacterProfileButtonText { get; protected set; }

        public IList<GameIdentity> Identities
        {
            get
            {
                lock (_identities)
                    return _identities.Values.ToList();
            }
        }

        public event EventHandler Changed;

        protected abstract void Update(string installPath, string binPath);

        protected virtual void FileChanged(object sender, FileSystemEventArgs e)
        {
        }

        public virtual void ProcessExited(ProcessEventArgs e)
        {
        }

        /// <summary>The avatar to show for the user in this game; by default the preferred one.</summary>
        public virtual string GetAvatarUrl(string preferredAvatarUrl)
        {
            return preferredAvatarUrl;
        }

        public virtual string GetAccountAvatarUrl(string preferredAvatarUrl)
        {
            return GetAvatarUrl(preferredAvatarUrl);
        }

        /// <summary>The web page of a character, or null when the game has none.</summary>
        public virtual string GetCharacterPage(string name, string region)
        {
            return null;
        }

        protected void AddIdentity(GameIdentity identity)
        {
            lock (_identities)
                _identities[identity.Id] = identity;
        }

        protected void AddIdentities(IEnumerable<GameIdentity> identities)
        {
            foreach (var identity in identities)
                AddIdentity(identity);
        }

        /// <summary>Makes name and region the current ones; Changed is raised when either differs.</summary>
        protected void Change(string name, string region)
        {
            if (name == InGameName && region == InGameRegion)
                return;
            InGameName = name;
            InGameRegion = region;
            OnChanged();
        }

        protected void OnChanged()
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }

        void IGameBehavior.Update(string installPath, string binPath) => Update(installPath, binPath);

        void IGameBehavior.FileChanged(object sender, FileSystemEventArgs e) => FileChanged(sender, e);
    }
}
