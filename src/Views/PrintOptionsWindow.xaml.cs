/*
 * Collects the print scope and copies per label into Result. The constructor shows the row count
 * and disables the all-records choice when there are no rows. The copies box takes digits only.
 * Print validates both inputs before filling Result and closing with a true dialog result.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using TelneVan.Models;

namespace TelneVan.Views
{
    public partial class PrintOptionsWindow : Window
    {
        private readonly int _rowCount;

        public PrintOptions Result { get; } = new PrintOptions();

        public PrintOptionsWindow(bool hasData, int rowCount)
        {
            InitializeComponent();
            _rowCount = rowCount;
            // With 0 rows, the all-records option cannot be chosen.
            AllRecordsRadio.IsEnabled = rowCount > 0;

            if (!hasData)
            {
                RowInfoText.Text = "No data rows detected.";
                // Without data, printing falls back to the current record.
                CurrentRecordRadio.IsChecked = true;
                return;
            }

            // A count of 1 uses the singular wording, and 3 gives "3 data rows detected."
            RowInfoText.Text = rowCount == 1
                ? "1 data row detected."
                : $"{rowCount} data rows detected.";
        }

        private void CopiesTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Marking the input handled blocks it, so "12" is accepted and "1a" is rejected.
            e.Handled = !e.Text.All(char.IsDigit);
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            // Empty text, text too large for int, or 0 fails this check, while " 3 " trims and
            // parses to 3.
            if (!int.TryParse(CopiesTextBox.Text?.Trim(), out var copies) || copies < 1)
            {
                MessageBox.Show(this,
                    "Enter a valid number of copies (1 or more).",
                    "Invalid Copies",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                CopiesTextBox.Focus();
                CopiesTextBox.SelectAll();
                return;
            }

            // Checked separately because a checked radio button is not cleared when it is
            // disabled.
            if (AllRecordsRadio.IsChecked == true && _rowCount == 0)
            {
                MessageBox.Show(this,
                    "No records are available to print.",
                    "Nothing to Print",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            Result.Scope = AllRecordsRadio.IsChecked == true
                ? PrintScope.AllRecords
                : PrintScope.CurrentRecord;
            Result.CopiesPerLabel = copies;
            // Setting DialogResult closes the window, and callers read Result after ShowDialog
            // returns true.
            DialogResult = true;
        }
    }
}
