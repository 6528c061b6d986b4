/*
 * Entry modes for the install/update window; NotInit is zero, the default value.
 */
namespace Amazon.MCP.LauncherApp.UserInterface
{
    public enum EEntryPoint
    {
        NotInit = 0,
        RunNotEntitled = 1,
        RunNeedUpdate = 2,
        RunInstallCfg = 3,
        RunUpdate = 4,
    }
}
