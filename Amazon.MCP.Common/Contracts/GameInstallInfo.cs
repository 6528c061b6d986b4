/*
 * Holds one product's install record as a persistent entry under the GameInstallInfo prefix; the
 * library, shortcut and uninstall-registration contracts pass it around and the installed-games
 * store saves it.
 */
using System;
using System.Collections.Generic;

namespace Amazon.MCP.Common.Contracts
{
    /// <summary>The install record of one product, kept under the product's id.</summary>
    public class GameInstallInfo : PersistantEntry
    {
        public override string StoragePrefix => "GameInstallInfo";

        public ProductId ProductId { get; set; }
        public string ProductTitle { get; set; }
        public string InstallDirectory { get; set; }
        public bool Installed { get; set; }
        public string InstallVersion { get; set; }
        public string InstallVersionName { get; set; }
        public DateTime InstallDate { get; set; }
        public global::MCP.Common.Contracts.Manifest.Manifest ManifestData { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null, so paths can be added to a new record without
        /// a null check.
        /// </summary>
        public List<string> ShortcutLocations { get; set; } = new List<string>();
    }
}
