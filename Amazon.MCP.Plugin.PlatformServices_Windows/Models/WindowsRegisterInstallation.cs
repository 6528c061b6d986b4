/*
 * Adds and removes a per-product entry under the machine-wide Uninstall registry key, which makes
 * an installed game appear in the Windows Programs and Features list. RegisterUninstaller opens or
 * creates a subkey named by the product id and fills it with display values from the product and
 * install info. It also sets an uninstall command that runs the remover executable located from
 * the install directory, passing arguments for this product. UnregisterUninstaller deletes that
 * same subkey. Both methods log and return false instead of throwing when a registry operation
 * fails, and writing under HKEY_LOCAL_MACHINE normally needs elevated rights.
 */
using Amazon.MCP.Common;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.CommandLineParser;
using Serilog;
using System;
using System.Reflection;
using Microsoft.Win32;

namespace Amazon.MCP.Plugin.PlatformServices_Windows.Models
{
    /// <summary>
    /// Handle the RegisterInstallation needs for the Windows OS
    /// </summary>
    public class WindowsRegisterInstallation : IRegisterInstallation
    {
        /// <summary>
        /// Path relative to HKEY_LOCAL_MACHINE; each product's subkey lives directly under it.
        /// </summary>
        public const string UninstallRegistryLocation = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";

        private readonly IOSDriver _osdriver;

        /// <summary>
        /// Setup the WindowsRegisterInstallation class
        /// </summary>
        public WindowsRegisterInstallation(IOSDriver osdriver)
        {
            _osdriver = osdriver;
        }

        /// <summary>
        /// This will add this product to the list of products that are installed under the Programs and Features list
        /// </summary>
        public bool RegisterUninstaller(ProductId productId, GameProductInfo productInfo, GameInstallInfo installInfo, long estimatedSize, string iconLocation, int iconOffset = 0)
        {
            // installInfo is null-safe only in this log line; a null installInfo later throws
            // inside the try and ends as false.
            Log.Information($"WindowsRegisterInstallation.RegisterUninstaller({productId}, {((GameProductInfoV1)productInfo).ProductId}, {installInfo?.InstallDirectory}, {estimatedSize}, {iconLocation}, {iconOffset}");
            try
            {
                // Opened writable; if the Uninstall key does not exist it returns false rather
                // than creating it.
                using (RegistryKey uninstallKey = Registry.LocalMachine.OpenSubKey(UninstallRegistryLocation, true))
                {
                    if (uninstallKey == null)
                    {
                        return false;
                    }
                    RegistryKey appKey = null;
                    try
                    {
                        string appKeyName = productId.Id;
                        // An existing subkey is reused, so registering again overwrites the values
                        // in place; CreateSubKey runs only when the subkey is missing.
                        appKey = uninstallKey.OpenSubKey(appKeyName, true) ?? uninstallKey.CreateSubKey(appKeyName);
                        if (appKey == null)
                        {
                            return false;
                        }

                        Version thisAppVersion = Assembly.GetEntryAssembly().GetName().Version;
                        // The path is quoted so spaces don't split the command, and each backslash
                        // is doubled, so a\b becomes a\\b.
                        string uninstallString = $"\"{Common.Constants.GetUninstallerExePathFromGamePath(installInfo.InstallDirectory).Replace("\\", "\\\\")}\"";
                        string displayName = (productInfo as GameProductInfoV1).ProductTitle ?? "Unknown";
                        string displayVersion = installInfo.InstallVersion ?? "v.Unknown";
                        string displayVersionName = installInfo.InstallVersionName ?? string.Empty;
                        string publisher = (productInfo as GameProductInfoV1).ProductPublisher ?? "Unknown Publisher";
                        string installDate = installInfo.InstallDate.ToString();
                        string installLocation = installInfo.InstallDirectory;

                        // Remover arguments for game mode and this product; ArgsString is appended
                        // after the quoted executable path in UninstallString.
                        var originalAppDataRemoverArgs = new AppDataRemoverArgs
                        {
                            Mode = AppDataRemoverArgs.Modes.Game,
                            ProductId = productId.Id,
                        };

                        appKey.SetValue("DisplayName", displayName);
                        appKey.SetValue("ApplicationVersion", displayVersion);
                        appKey.SetValue("DisplayVersion", displayVersionName);
                        appKey.SetValue("Publisher", publisher);
                        appKey.SetValue("InstallDate", installDate);
                        appKey.SetValue("InstallLocation", installLocation);
                        appKey.SetValue("UninstallString", $"{uninstallString} {originalAppDataRemoverArgs.ArgsString}");
                        // Stored in kilobytes as a DWORD: 5,242,880 bytes becomes 5120. A value
                        // too large for a DWORD makes SetValue throw, and the catch turns that
                        // into false.
                        appKey.SetValue("EstimatedSize", estimatedSize / 1024L, RegistryValueKind.DWord);
                        appKey.SetValue("DisplayIcon", iconLocation);
                        // The finally block closes appKey before the using disposes uninstallKey.
                        return true;
                    }
                    finally
                    {
                        // appKey is assigned inside the try and can't be in a using, so it is
                        // closed here on every path, including the early false return.
                        appKey?.Close();
                    }
                }
            } 
            catch (Exception e)
            {
                // Catches any failure, such as access denied when not elevated, so the caller only
                // sees false.
                Log.Error("Could not register game: " + e.Message);
            }

            return false;
        }
        
        /// <summary>
        /// This will remove a product to the list of products that are installed under the Programs and Features list
        /// </summary>
        public bool UnregisterUninstaller(ProductId productId)
        {
            Log.Information($"WindowsRegisterInstallation.UnregisterUninstaller({productId}");
            try
            {
                using (RegistryKey uninstallKey = Registry.LocalMachine.OpenSubKey(UninstallRegistryLocation, true))
                {
                    if (uninstallKey == null)
                    {
                        return false;
                    }

                    RegistryKey appKey = null;
                    try
                    {
                        string appKeyName = productId.Id;
                        // Opening first checks whether the entry exists; a missing entry returns
                        // false instead of letting DeleteSubKey throw.
                        appKey = uninstallKey.OpenSubKey(appKeyName, true);
                        if (appKey == null)
                        {
                            return false;
                        }
                        // DeleteSubKey fails if the product key has subkeys, and the catch below
                        // turns that into a logged warning and false.
                        uninstallKey.DeleteSubKey(appKeyName);
                        return true;
                    }
                    finally
                    {
                        appKey?.Close();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warning("Could not unregister game: " + e.Message);
            }

            return false;
        }
    }
}
