/*
 * Declares install records keyed by product id, running and up-to-date checks, the list of
 * recorded OS users, and a hook that runs after the container is built.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Amazon.MCP.Common.Contracts
{
    public interface IInstalledGamesPlugin
    {
        void Save(GameInstallInfo info);
        GameInstallInfo Get(ProductId productId);
        List<GameInstallInfo> All(int count);
        bool IsInstalled(ProductId productId);
        /// <summary>
        /// Unlike IsInstalled, this check is asynchronous.
        /// </summary>
        Task<bool> IsUpToDate(ProductId productId);
        bool IsRunning(ProductId productId);
        void ClearInstalledVersion(ProductId pid);
    }

    public interface IUserLogDatabase
    {
        List<string> AllUsers();
    }

    /// <summary>Started once the container is built.</summary>
    public interface IStartablePostContainerBuild
    {
        void StartPostContainerBuild();
    }
}
