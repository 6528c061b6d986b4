namespace Amazon.MCP.Common.Contracts
{
    /// <summary>Start-menu and desktop shortcuts of installed games.</summary>
    public interface IShortcutManager
    {
        /// <summary>Makes the shortcuts and records where they are in the install record.</summary>
        bool TryCreateShortcuts(GameProductInfo productInfo, GameInstallInfo installInfo, bool includeDesktop);

        void RemoveShortcuts(GameInstallInfo installInfo);
    }

    /// <summary>Writes a shortcut file the OS can open.</summary>
    public interface IShortcutDriver
    {
        /// <summary>Writes a shortcut to target in folder and gives its path.</summary>
        string CreateShortcut(string folder, string name, string target, string workingDirectory, string iconLocation);
    }
}
