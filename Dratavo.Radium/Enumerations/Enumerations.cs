namespace Dratavo.Radium.Enumerations
{
    /// <summary>How the client was started: with its window, or to the tray only.</summary>
    public enum ELaunchMode
    {
        Normal,
        Minimized
    }

    /// <summary>Where the client is in its life.</summary>
    public enum EClientState
    {
        Starting,
        Started,
        Running,
        ShowWindow,
        Stopping
    }

    /// <summary>The checks the client passes before its window opens, in the order they run.</summary>
    public enum EStartupTask
    {
        Files,
        Connection,
        Databases,
        Plugins
    }

    /// <summary>What a running program that conflicts with the client can break.</summary>
    public enum ECompatibilityLevel
    {
        /// <summary>It can keep the client from starting.</summary>
        Startup,
        /// <summary>It can make the client crash.</summary>
        Crash,
        /// <summary>It is known not to work with the client at all.</summary>
        Incompatible
    }

    /// <summary>When a conflicting program is named to the user.</summary>
    public enum EWarningFrequency
    {
        /// <summary>Once per run of the client.</summary>
        Immediate,
        /// <summary>Once per run; asked for after the client last exited unexpectedly.</summary>
        AfterCrash,
        /// <summary>Every time.</summary>
        Always
    }
}
