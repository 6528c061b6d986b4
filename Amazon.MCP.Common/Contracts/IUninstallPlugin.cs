/*
 * Declares the uninstall steps: deleting a game and its OS uninstall entry, removing a user,
 * deleting database files, and placing the remover exe.
 */
namespace Amazon.MCP.Common.Contracts
{
    public interface IUninstallPlugin
    {
        void DeleteGame(ProductId productId);
        void DeleteUninstallerOSLink(ProductId productId);
        bool IsRunning(ProductId productId);
        void RemoveUser(string user);
        void DeleteDBDataFromDisk();
        bool TryEnsureUninstallerExeInLibraryDir(string libraryRootDir);
    }
}
