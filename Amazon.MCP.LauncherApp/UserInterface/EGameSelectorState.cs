/*
 * Game selector states; an unset value defaults to Install, which is zero.
 */
namespace Amazon.MCP.LauncherApp.UserInterface
{
    public enum EGameSelectorState
    {
        Install = 0,
        Launch = 1,
        Update = 2,
        Running = 3,
    }
}
