/*
 * One-method contract for objects that can be told to deactivate.
 */
namespace Amazon.MCP.LauncherApp.UserInterface
{
    public interface IDeactivatable
    {
        void Deactivate();
    }
}
