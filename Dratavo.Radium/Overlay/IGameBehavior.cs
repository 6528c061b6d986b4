using System;
using System.Collections.Generic;
using System.IO;
using Dratavo.Radium.Overlay.Hooking;

namespace Dratavo.Radium.Overlay
{
    /// <summary>
    /// What the client learns of one game while it runs: the user's name and region in it and the
    /// identities found, with avatar and profile links. The game manager drives it.
    /// </summary>
    public interface IGameBehavior
    {
        int GameID { get; }

        string InGameName { get; }

        string InGameRegion { get; }

        IList<GameIdentity> Identities { get; }

        /// <summary>Raised when the name or region, or what the links are made from, has changed.</summary>
        event EventHandler Changed;

        /// <summary>The game was found running from binPath, installed in installPath.</summary>
        void Update(string installPath, string binPath);

        /// <summary>A file changed in the folder of the running game.</summary>
        void FileChanged(object sender, FileSystemEventArgs e);

        void ProcessExited(ProcessEventArgs e);

        string GetAvatarUrl(string preferredAvatarUrl);

        string GetAccountAvatarUrl(string preferredAvatarUrl);

        string GetCharacterPage(string name, string region);
    }
}
