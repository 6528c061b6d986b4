/*
 * A single shared view model with two string properties, Uri and NewInstaller. Each setter raises
 * PropertyChanged only when the new value differs from the current one; otherwise it writes a
 * debug log line instead.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FuelGauge.ViewModels
{
    internal class AppViewModel : INotifyPropertyChanged
    {
        public static AppViewModel Instance => _instance;
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Format template for that debug line, where {0} receives the property name, for example
        /// Uri.
        /// </summary>
        static string _debugMsgSetAlready = "AppViewModel.{0}.set called but new and old values are identical, so not triggering the PropertyChanged event.";

        public string Uri
        {
            get => _uri;
            set
            {
                if (Uri != value)
                {
                    _uri = value;
                    NotifyPropertyChanged();
                }
                else Serilog.Log.Debug(string.Format(_debugMsgSetAlready, nameof(Uri)));
            }
        }
        string _uri = "http://localhost:8080";

        public string NewInstaller
        {
            get => _newInstaller;
            set
            {
                if (NewInstaller != value)
                {
                    _newInstaller = value;
                    NotifyPropertyChanged();
                }
                else Serilog.Log.Debug(string.Format(_debugMsgSetAlready, nameof(NewInstaller)));
            }
        }
        string _newInstaller;

        /// <summary>
        /// CallerMemberName fills in the calling setter's name, so the setters pass no argument and
        /// the event carries Uri or NewInstaller.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The private constructor and the static field below make Instance the only object of this
        /// type.
        /// </summary>
        private AppViewModel() { }

        private static readonly AppViewModel _instance = new AppViewModel();
    }
}
