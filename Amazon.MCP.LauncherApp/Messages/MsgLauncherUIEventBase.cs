/*
 * Defines the messages that windows publish on the hub for the controller to act on. They all
 * derive from one TinyMessenger base, so the controller subscribes to each by type. Each message
 * carries only the game or product it concerns, plus a flag or directories where needed. The
 * controller sends its answers back as separate messages.
 */
using TinyMessenger;
using Amazon.MCP.Common;
using Amazon.MCP.Common.Contracts;

namespace Amazon.MCP.LauncherApp.Messages
{
    public class MsgLauncherUIEventBase : TinyMessageBase
    {
        public MsgLauncherUIEventBase(object sender) : base(sender) { }
    }

    /// <summary>
    /// A non-success ExitResult replaces the controller's stored exit result, while a success one
    /// lets the stored result stand.
    /// </summary>
    public class MsgShutdownAppUIEvent : MsgLauncherUIEventBase
    {
        public MsgShutdownAppUIEvent(object sender, ExitResult exitCode) : base(sender)
        {
            ExitResult = exitCode;
        }
        
        public ExitResult ExitResult { get; set; }
    }

    /// <summary>
    /// WasRunning is the state the window last knew. The controller compares it with the live state
    /// and replies only when they differ.
    /// </summary>
    public class MsgReqGameRunStateUpdateUIEvent : MsgLauncherUIEventBase
    {
        public ProductId ProductIdContext { get; private set; }
        public bool WasRunning { get; private set; }

        public MsgReqGameRunStateUpdateUIEvent(object sender, ProductId productId, bool wasRunning) : base(sender)
        {
            ProductIdContext = productId;
            WasRunning = wasRunning;
        }
    }

    /// <summary>
    /// The controller turns this message and the update cancel into the same download cancel,
    /// without reading ProductId.
    /// </summary>
    public class MsgCancelInstallUIEvent : MsgLauncherUIEventBase
    {
        public ProductId ProductId { get; private set; }

        public MsgCancelInstallUIEvent(object sender, ProductId productId) : base(sender)
        {
            ProductId = productId;
        }
    }

    public class MsgCancelUpdateUIEvent : MsgLauncherUIEventBase
    {
        public ProductId ProductId { get; private set; }

        public MsgCancelUpdateUIEvent(object sender, ProductId productId) : base(sender)
        {
            ProductId = productId;
        }
    }

    public class MsgBeginRepairUIEvent : MsgLauncherUIEventBase
    {
        public Game GameContext { get; private set; }

        public MsgBeginRepairUIEvent(object sender, Game game) : base(sender)
        {
            GameContext = game;
        }
    }

    /// <summary>
    /// IncludeDesktop is passed straight to the launcher's shortcut creation.
    /// </summary>
    public class MsgCreateShortcutsUIEvent : MsgLauncherUIEventBase
    {
        public Game GameContext { get; private set; }
        public bool IncludeDesktop { get; private set; }

        public MsgCreateShortcutsUIEvent(object sender, Game game, bool includeDesktop) : base(sender)
        {
            GameContext = game;
            IncludeDesktop = includeDesktop;
        }
    }

    public class MsgBeginUninstallUIEvent : MsgLauncherUIEventBase
    {
        public Game GameContext { get; private set; }

        public MsgBeginUninstallUIEvent(object sender, Game game) : base(sender)
        {
            GameContext = game;
        }
    }
    
    public class MsgBeginDownloadAndInstallUIEvent : MsgLauncherUIEventBase
    {
        public Game GameContext { get; private set; }
        public bool IsUpdate { get; set; }
        
        public string InstallDir { get; private set; }

        public string RootInstallDir { get; private set; }

        /// <summary>
        /// Takes the root directory before the install directory, while the controller passes
        /// RootInstallDir and then InstallDir to InstallOrUpdateProduct. IsUpdate is forwarded
        /// unchanged.
        /// </summary>
        public MsgBeginDownloadAndInstallUIEvent(object sender, Game game, bool isUpdate, string installRootDir, string installDir) : base(sender)
        {
            GameContext = game;
            IsUpdate = isUpdate;
            InstallDir = installDir;
            RootInstallDir = installRootDir;
        }
    }

    /// <summary>
    /// The controller answers with MsgGameManifestUpdated. It also sends MsgErrorGameNotEntitled
    /// when the product is absent from the entitlement database.
    /// </summary>
    public class MsgRetrieveManifestUIEvent : MsgLauncherUIEventBase
    {
        public Game GameContext { get; private set; }
        
        public MsgRetrieveManifestUIEvent(object sender, Game game) : base(sender)
        {
            GameContext = game;
        }
    }

    /// <summary>
    /// Only sets the controller's selected game; it starts no download.
    /// </summary>
    public class MsgBeginUpdateUIEvent : MsgLauncherUIEventBase
    {
        public Game GameContext { get; private set; }
        
        public MsgBeginUpdateUIEvent(object sender, Game game) : base(sender)
        {
            GameContext = game;
        }
    }
}
