namespace Amazon.MCP.Common.Contracts
{
    /// <summary>The file-system places of the OS: game libraries, helper programs, desktops and start menus.</summary>
    public interface IOSDriver
    {
        string GetPrimaryLibraryRoot();
        string GetSecondaryLibraryRoot(string pathRoot);
        string[] GetAllLibraryRoots();
        string AppLocation { get; }
        string AppRemoverLocation { get; }
        string UserDesktopPath { get; }
        string CommonDesktopPath { get; }
        string CommonStartMenuPath { get; }
        string UserStartMenuPath { get; }
        void EnsureDirectoryAllUsersPermissions(string installRootDirectory);
    }
}
