/*
 * Code-behind for the crash-report form: the send button's click handler closes the window, and
 * the closing handler does nothing.
 */
using System.ComponentModel;
using System.Windows;

namespace Dratavo.Radium.Windows
{
    /// <summary>
    /// Interaction logic for CrashReportingWindow.xaml
    /// </summary>
    public partial class CrashReportingWindow : Window
    {
        public CrashReportingWindow()
        {
            InitializeComponent();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
