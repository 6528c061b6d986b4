namespace Amazon.MCP.Common.Contracts
{
    public interface IOSServicesDriver
    {
        /// <summary>The signed-in OS user, as DOMAIN\name.</summary>
        string CurrentUser { get; }

        /// <summary>The security id of an OS user, which names the user's registry hive.</summary>
        string UseridForUsername(string username);

        void PreventSleep();

        void AllowSleep();
    }
}
