using System.Collections.Generic;
using Amazon.MCP.Common.Messages;
using Equ;

namespace Amazon.MCP.Common.Contracts
{
    /// <summary>An owned game as the library shows it; equal when every field is.</summary>
    public class Game : MemberwiseEquatable<Game>
    {
        public Game(string title, ProductId productId, string sku, string entitlementId, string productIconUri, bool isDeveloper)
        {
            Title = title;
            ProductId = productId;
            Sku = sku;
            EntitlementId = entitlementId;
            ProductIconUri = productIconUri;
            IsDeveloper = isDeveloper;
        }

        public string Title { get; }
        public ProductId ProductId { get; }
        public string Sku { get; }
        public string EntitlementId { get; }
        public string ProductIconUri { get; }
        public bool IsDeveloper { get; }

        public override string ToString() => $"{Title} ({ProductId})";
    }

    /// <summary>The client parses these names into its own states.</summary>
    public enum EGameInstallState
    {
        NotInstalled,
        Installed,
        InstalledAndNeedsUpdate
    }

    public enum EGameRunningState
    {
        NotRunning,
        Running
    }

    /// <summary>
    /// What a library refresh does. GamesList resyncs the owned games and checks installed ones
    /// for updates; the client's Full refresh and the core's update check are that refresh.
    /// </summary>
    public enum ELibraryRefreshType
    {
        GamesList,
        Quick,
        Partial,

        Full = GamesList,
        UpdateAvailabilityChanges = GamesList,
    }

    /// <summary>The states of the owned games after a refresh, and whether an install state changed.</summary>
    public class GameInstallInstancesRefreshed
    {
        public GameInstallInstancesRefreshed(Dictionary<ProductId, GameStateInfo> games, ELibraryRefreshType refreshType, bool changeDetected)
        {
            Games = games;
            RefreshType = refreshType;
            ChangeDetected = changeDetected;
        }

        public Dictionary<ProductId, GameStateInfo> Games { get; }
        public ELibraryRefreshType RefreshType { get; }
        public bool ChangeDetected { get; }
    }
}
