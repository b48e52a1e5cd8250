/*
 * Connects a data integration service to buttons for loading CSV or SQLite files, clearing data
 * and moving between records. Assigning DataService moves the three event subscriptions from the
 * old service to the new one, makes the service the data context and refreshes the panel. Button
 * handlers forward to the service and show load errors in a message box. Service events flow back:
 * data set changes and table-related property changes show or hide the table picker, and record
 * changes select and scroll to the matching grid row.
 */
using System.Windows.Controls;
using Microsoft.Win32;
using TelneVan.Services;

namespace TelneVan.Views
{
    public partial class DataPanel : UserControl
    {
        private DataIntegrationService? _dataService;

        public DataPanel()
        {
            InitializeComponent();
        }

        public DataIntegrationService? DataService
        {
            get => _dataService;
            set
            {
                // Detaching from the old service first stops it from calling into this panel.
                // Reassigning the same service detaches and then re-attaches, so each handler
                // stays subscribed once.
                if (_dataService != null)
                {
                    _dataService.DataSetChanged -= DataService_DataSetChanged;
                    _dataService.CurrentRecordChanged -= DataService_CurrentRecordChanged;
                    _dataService.PropertyChanged -= DataService_PropertyChanged;
                }

                _dataService = value;
                // Bindings resolve against the service, and a null value clears them.
                DataContext = _dataService;

                if (_dataService != null)
                {
                    _dataService.DataSetChanged += DataService_DataSetChanged;
                    _dataService.CurrentRecordChanged += DataService_CurrentRecordChanged;
                    _dataService.PropertyChanged += DataService_PropertyChanged;
                }

                // Brings the table picker's visibility in line with the new service at once,
                // without waiting for a service event.
                RefreshUi();
            }
        }

        private void LoadCsv_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // With no service attached, no dialog is shown.
            if (_dataService == null)
            {
                return;
            }

            var dialog = new OpenFileDialog
            {
                Filter = "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*"
            };

            // ShowDialog returns a nullable bool, so a cancelled or closed dialog skips the load.
            if (dialog.ShowDialog() == true)
            {
                // Any exception thrown by the load is reported to the user instead of escaping the
                // click handler.
                try
                {
                    _dataService.LoadCsv(dialog.FileName);
                }
                catch (System.Exception ex)
                {
                    System.Windows.MessageBox.Show(
                        "Unable to load CSV file." + System.Environment.NewLine + ex.Message,
                        "Data Load Failed",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Error);
                }
            }
        }

        private void LoadSqlite_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_dataService == null)
            {
                return;
            }

            var dialog = new OpenFileDialog
            {
                Filter = "SQLite Database (*.db;*.sqlite;*.sqlite3)|*.db;*.sqlite;*.sqlite3|All Files (*.*)|*.*"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    _dataService.LoadSqlite(dialog.FileName);
                }
                catch (System.Exception ex)
                {
                    System.Windows.MessageBox.Show(
                        "Unable to load SQLite database." + System.Environment.NewLine + ex.Message,
                        "Data Load Failed",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Error);
                }
            }
        }

        private void Clear_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            _dataService?.ClearData();
        }

        private void First_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            _dataService?.MoveFirst();
        }

        private void Previous_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            _dataService?.MovePrevious();
        }

        private void Next_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            _dataService?.MoveNext();
        }

        private void Last_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            _dataService?.MoveLast();
        }

        private void DataService_DataSetChanged(object? sender, System.EventArgs e)
        {
            RefreshUi();
        }

        private void DataService_CurrentRecordChanged(object? sender, System.EventArgs e)
        {
            if (_dataService == null)
            {
                return;
            }

            // Ignores an index outside the service's rows, such as -1.
            if (_dataService.CurrentRowIndex < 0 || _dataService.CurrentRowIndex >= _dataService.RowCount)
            {
                return;
            }

            // Keeps the Items indexer in range when the grid holds fewer items than the index. For
            // example, with index 7 and 5 grid items the handler returns.
            if (DataPreviewGrid.Items.Count <= _dataService.CurrentRowIndex)
            {
                return;
            }

            DataPreviewGrid.SelectedIndex = _dataService.CurrentRowIndex;
            DataPreviewGrid.ScrollIntoView(DataPreviewGrid.Items[_dataService.CurrentRowIndex]);
        }

        private void DataService_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only these three properties affect the picker, so other property changes do not
            // trigger a refresh.
            if (e.PropertyName is nameof(DataIntegrationService.AvailableTables) or nameof(DataIntegrationService.SelectedTable) or nameof(DataIntegrationService.SourceDescription))
            {
                RefreshUi();
            }
        }

        private void RefreshUi()
        {
            // Returns while the named panel is still unset, so a refresh cannot throw.
            if (TablePickerPanel == null)
            {
                return;
            }

            // With no service the count is 0, and the picker is collapsed so it takes no layout
            // space.
            var tableCount = _dataService?.AvailableTables.Count ?? 0;
            TablePickerPanel.Visibility = tableCount > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }
    }
}
