namespace Amazon.MCP.Common.Contracts
{
    /// <summary>The OS's list of installed programs, with their uninstall command.</summary>
    public interface IRegisterInstallation
    {
        bool RegisterUninstaller(ProductId productId, GameProductInfo productInfo, GameInstallInfo installInfo, long estimatedSize, string iconLocation, int iconOffset = 0);

        bool UnregisterUninstaller(ProductId productId);
    }
}
