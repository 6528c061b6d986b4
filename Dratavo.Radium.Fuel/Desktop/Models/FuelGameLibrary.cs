/*
 * Declares the library's launch, install, general-error, query and blocking-activity events, the
 * private helpers that raise them, and the routing of a user's query answer or a launcher result
 * back into library actions. The six service properties call Resolve on the app's Autofac
 * container on every read, so nothing is cached and an unregistered service makes the read throw.
 * The install, launch and refresh code in the other part of the class calls the raise helpers.
 * When the UI answers a raised query, HandleLibraryQueryResponse turns a yes into an install or
 * update through FuelCallAsync.
 */
using System;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Messages;
using Amazon.MCP.Common.Utilities;
using Autofac;
using Dratavo.Common;
using Dratavo.Logging;
using MCP.AppCore;

namespace Dratavo.Radium.Fuel.Desktop.Models
{
    public partial class FuelGameLibrary
    {
        #region Events

        /// <summary>
        /// Launch error for item, see attached LibraryLaunchError args
        /// </summary>
        public event EventHandler<FuelLibraryLaunchErrorArgs> LibraryLaunchError;

        /// <summary>
        /// Installation error for item, see attached LibraryInstallError args
        /// </summary>
        public event EventHandler<FuelLibraryInstallErrorArgs> LibraryInstallError;

        /// <summary>
        /// A general library error occurred, see attached GeneralError
        /// </summary>
        public event EventHandler<FuelLibraryGeneralErrorArgs> LibraryGeneralError;

        /// <summary>
        /// A query was made to the game library, respond with the queried operation if appropriate. e.g.
        /// when updating receiving a query may initiate the update.
        /// </summary>
        public event EventHandler<FuelLibraryQueryArgs> LibraryQuery;

        /// <summary>
        /// An blocking activity occurred or previously occurred that has ended
        /// </summary>
        public event EventHandler<FuelLibraryUpdateBlockingActivityArgs> LibraryUpdateBlockingActivity;

        #endregion // Events

        #region Raise Methods

        private ILauncherServices _launcherPlugin => Singleton<FuelAppCore>.Instance.Container.Resolve<ILauncherServices>();
        private ILibraryPlugin _libraryPlugin => Singleton<FuelAppCore>.Instance.Container.Resolve<ILibraryPlugin>();
        private IInstalledGamesPlugin _installedGamesPlugin => Singleton<FuelAppCore>.Instance.Container.Resolve<IInstalledGamesPlugin>();
        private ILaunchConfigProvider _launchConfigPlugin => Singleton<FuelAppCore>.Instance.Container.Resolve<ILaunchConfigProvider>();
        private ITwitchLoginPlugin _loginPlugin => Singleton<FuelAppCore>.Instance.Container.Resolve<ITwitchLoginPlugin>();
        private IOSDriver _osDriver => Singleton<FuelAppCore>.Instance.Container.Resolve<IOSDriver>();

        /// <summary>
        /// Attempts to retrieve install info for the specified game, may return null
        /// </summary>
        /// <param name="pid"></param>
        /// <returns></returns>
        private GameInstallInfo tryRetrieveInstallInfo(ProductId pid)
        {
            // This checks for matching version and signature and such
            return _installedGamesPlugin?.Get(pid);
        }

        /// <summary>
        /// Unlike the other raise helpers, this one accepts a null or empty product id: it logs an
        /// error and still raises the event with ProductIdContext set to an empty string, because
        /// the SDS not-entitled path and the empty-id install path both call it that way.
        /// </summary>
        private void RaiseInstallError(FuelLibraryInstallErrorType type, ProductId pid)
        {
            if (string.IsNullOrEmpty(pid?.Id))
            {
                Logger.Error("RaiseInstallError(): Null product id encountered");
            }
            LibraryInstallError?.Invoke(this, new FuelLibraryInstallErrorArgs
            {
                Type = type,
                ProductIdContext = pid?.Id ?? "",
            });
        }

        /// <summary>
        /// The UI's answer comes back through the adapter's query-responded event, which the
        /// constructor wires to HandleLibraryQueryResponse with the same query type and product id
        /// string, so the id placed here is what a later install or update will use.
        /// </summary>
        private void RaiseLibraryQuery(FuelLibraryQueryType type, ProductId pid)
        {
            LibraryQuery?.Invoke(this, new FuelLibraryQueryArgs
            {
                Type = type,
                ProdIdContext = pid.Id
            });
        }
        /// <summary>
        /// Reads pid.Id directly, so callers must pass a non-null product id; the UI receives the
        /// id as a string.
        /// </summary>
        private void RaiseLibraryLaunchError(FuelLibraryLaunchErrorType type, ProductId pid)
        {
            LibraryLaunchError?.Invoke(this, new FuelLibraryLaunchErrorArgs
            {
                Type = type,
                ProductIdContext = pid.Id
            });
        }

        /// <summary>
        /// General errors carry only a type and no product; they are raised for refresh sync
        /// failures and for network or token failures.
        /// </summary>
        private void RaiseLibraryGeneralError(FuelLibraryGeneralErrorType type)
        {
            LibraryGeneralError?.Invoke(this, new FuelLibraryGeneralErrorArgs
            {
                Type = type
            });
        }
        #endregion // Raise Methods

        #region Dispatch results

        /// <summary>
        /// Acts only on an affirmative answer to one of the two product queries; a no, or any other
        /// query type, does nothing. Both branches start TryInstallOrUpdateProduct through
        /// FuelCallAsync without awaiting it, so this handler returns at once and the outcome
        /// reaches the UI only through the install error and blocking-activity events.
        /// </summary>
        private void HandleLibraryQueryResponse(FuelLibraryQueryType type, string prodIdContext, bool responseAffirmative)
        {
            switch (type)
            {
                case FuelLibraryQueryType.ProductNotInstalled:
                    if (responseAffirmative)
                    {
                        // Just fire off an install command
                        if (string.IsNullOrEmpty(prodIdContext))
                        {
                            // Thrown synchronously on the thread that raised the response event,
                            // before any install work starts.
                            throw new ArgumentException("ProductId must not be null");
                        }
                        FuelCallAsync(async () => await TryInstallOrUpdateProduct(new ProductId(prodIdContext), false));
                    }
                    break;
                case FuelLibraryQueryType.ProductNeedsUpdate:
                    if (responseAffirmative)
                    {
                        // Just fire off an update command
                        if (string.IsNullOrEmpty(prodIdContext))
                        {
                            throw new ArgumentException("ProductId must not be null");
                        }
                        // Identical to the install branch except that isUpdate is true, which
                        // makes the helper run in Modify mode.
                        FuelCallAsync(async () => await TryInstallOrUpdateProduct(new ProductId(prodIdContext), true));
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Maps a launcher result to at most one launch error and returns true only for Success;
        /// every other value returns false. ProductNeedsUpdate and EntitlementTimeout return false
        /// without telling the UI anything.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> DispatchResultToUiAsync(ProductId pid, ELaunchProductResult result)
        {
            switch (result)
            {
                case ELaunchProductResult.Success:
                    return true;
                case ELaunchProductResult.UnknownFailure:
                    RaiseLibraryLaunchError(FuelLibraryLaunchErrorType.UnknownFailure, pid);
                    break;
                case ELaunchProductResult.Cancelled:
                    RaiseLibraryLaunchError(FuelLibraryLaunchErrorType.Cancelled, pid);
                    break;
                case ELaunchProductResult.NotEntitled:
                    RaiseLibraryLaunchError(FuelLibraryLaunchErrorType.NotEntitled, pid);
                    break;
                // A missing or out-of-date install shares one error. A quick refresh filtered to
                // this product is then awaited, so the method completes only after the library has
                // re-read that game's state.
                case ELaunchProductResult.NotInstalled:
                case ELaunchProductResult.ProductOutOfDate:
                    RaiseLibraryLaunchError(FuelLibraryLaunchErrorType.NotInstalledOrUpToDate, pid);
                    await DoLibraryRefreshAsync(new ProductId[] { pid }, ELibraryRefreshType.Quick);
                    break;
                case ELaunchProductResult.FailedToDownloadManifest:
                    RaiseLibraryLaunchError(FuelLibraryLaunchErrorType.VersionManifestDownloadFailed, pid);
                    break;
                case ELaunchProductResult.ProductNeedsUpdate: // We don't provide an option to launch an out of date product
                    break;
                case ELaunchProductResult.ConfigFileMissing:
                case ELaunchProductResult.InvalidConfigFile:
                    RaiseLibraryLaunchError(FuelLibraryLaunchErrorType.InvalidConfigFile, pid);
                    break;
                case ELaunchProductResult.ProcessLaunchFailure:
                    RaiseLibraryLaunchError(FuelLibraryLaunchErrorType.ProcessLaunchFailure, pid);
                    break;
                case ELaunchProductResult.EntitlementTimeout:
                    break;
                case ELaunchProductResult.AlreadyRunning:
                    RaiseLibraryLaunchError(FuelLibraryLaunchErrorType.AlreadyRunning, pid);
                    break;
                // Any enum value not listed still produces an UnknownFailure error, so unlisted
                // results are not silent.
                default:
                    Logger.Error($"Unhandled launch game result state: {result.ToString()}");
                    RaiseLibraryLaunchError(FuelLibraryLaunchErrorType.UnknownFailure, pid);
                    break;
            }
            return false;
        }
    }
    #endregion // Dispatch results
}
