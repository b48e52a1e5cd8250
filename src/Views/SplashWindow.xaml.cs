/*
 * A startup window that exposes StatusText with change notification, so the displayed status
 * follows each new message assigned to it.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace TelneVan.Views
{
    public partial class SplashWindow : Window, INotifyPropertyChanged
    {
        private string _statusText = "Starting...";
        public string StatusText
        {
            get => _statusText;
            set { _statusText = value; OnPropertyChanged(nameof(StatusText)); }
        }

        public SplashWindow()
        {
            InitializeComponent();
            // The window is its own DataContext, so bindings resolve against its StatusText
            // property.
            DataContext = this;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
