/*
 * Code-behind for a loading spinner whose constructor only loads the XAML, a grid carrying a named
 * rotate transform.
 */
using System.Windows;
using System.Windows.Controls;

namespace Amazon.MCP.Plugin.TwitchLogin.Controls
{
    /// <summary>
    /// Interaction logic for GameSpinner.xaml
    /// </summary>
    public partial class GameSpinner : UserControl
    {
        public GameSpinner()
        {
            InitializeComponent();
        }
    }
}
