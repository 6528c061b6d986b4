/*
 * Contract for the install/update window: activation by entry mode, showing, hiding, error display
 * and position.
 */
using Amazon.MCP.Common.Contracts;

namespace Amazon.MCP.LauncherApp.UserInterface
{
    public interface IInstallUpdateMainWindow
    {
        /// <summary>
        /// The product id may be omitted and defaults to null.
        /// </summary>
        void Activate(EEntryPoint mode, ProductId productId = null);
        void Show();
        void DisplayError(string msg, string title);
        void Hide();
        void GetPos(out int x, out int y);
    }
}
