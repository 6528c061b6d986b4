/*
 * The client's main-window base. MainWindow is the window the client treats as its main one, which
 * other windows bring forward through ShowWindow.
 */
using System.Windows;

namespace Dratavo.Wpf.Controls
{
    public class WindowEx : BaseWindow
    {
        public static WindowEx MainWindow { get; set; }

        /// <summary>Shows the window and brings it to the front.</summary>
        public virtual void ShowWindow()
        {
            Show();
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Activate();
        }
    }
}
