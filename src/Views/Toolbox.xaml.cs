/*
 * Code-behind for a toolbox panel that turns each button click into a request event with no data.
 * The size and grid inputs instead become typed events that carry the parsed numbers. Both numeric
 * inputs are parsed with invariant culture, rounded to two decimals and written back in formatted
 * form. The grid settings are raised once when the control loads, and again on each apply or
 * checkbox change.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace TelneVan.Views
{
    public partial class Toolbox : UserControl
    {
        /// <summary>
        /// Each of these is raised with empty event args by its matching click handler below.
        /// </summary>
        public event EventHandler? AddTextRequested;
        public event EventHandler? AddBarcodeRequested;
        public event EventHandler? AddImageRequested;
        public event EventHandler? AddQrRequested;
        public event EventHandler? AddRectangleRequested;
        public event EventHandler? AddEllipseRequested;
        public event EventHandler? AddLineRequested;
        /// <summary>
        /// Carries the rounded width and height, and is raised only when both fields parse.
        /// </summary>
        public event EventHandler<(double Width, double Height)>? SizeApplied;
        /// <summary>
        /// Carries whether the grid checkbox is checked, along with the spacing, which falls back
        /// to 5 when the text is not a positive number.
        /// </summary>
        public event EventHandler<(bool Visible, double Spacing)>? GridApplied;

        public event EventHandler? SelectToolRequested;
        public event EventHandler? MoveToolRequested;
        public event EventHandler? MarqueeToolRequested;

        public Toolbox()
        {
            InitializeComponent();
            // Loaded sends the initial grid state, because the grid handlers ignore calls made
            // before the control is loaded.
            Loaded += (s, e) => { EmitGrid(); };
        }

        private void AddText_Click(object s, RoutedEventArgs e) => AddTextRequested?.Invoke(this, EventArgs.Empty);
        private void AddBarcode_Click(object s, RoutedEventArgs e) => AddBarcodeRequested?.Invoke(this, EventArgs.Empty);
        private void AddImage_Click(object s, RoutedEventArgs e) => AddImageRequested?.Invoke(this, EventArgs.Empty);
        private void AddQr_Click(object s, RoutedEventArgs e) => AddQrRequested?.Invoke(this, EventArgs.Empty);
        private void AddRectangle_Click(object s, RoutedEventArgs e) => AddRectangleRequested?.Invoke(this, EventArgs.Empty);
        private void AddEllipse_Click(object s, RoutedEventArgs e) => AddEllipseRequested?.Invoke(this, EventArgs.Empty);
        private void AddLine_Click(object s, RoutedEventArgs e) => AddLineRequested?.Invoke(this, EventArgs.Empty);
        private void SelectTool_Click(object s, RoutedEventArgs e) => SelectToolRequested?.Invoke(this, EventArgs.Empty);
        private void MoveTool_Click(object s, RoutedEventArgs e) => MoveToolRequested?.Invoke(this, EventArgs.Empty);
        private void MarqueeTool_Click(object s, RoutedEventArgs e) => MarqueeToolRequested?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Turns a number into display text with a dot decimal. NaN and infinities become 0, then
        /// the value is rounded to two decimals and trailing zeros are dropped, so 12.50 gives
        /// "12.5" and 3.0 gives "3".
        /// </summary>
        private static string FormatNumber(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                value = 0;
            return Math.Round(value, 2).ToString("0.##", CultureInfo.InvariantCulture);
        }

        private void ApplySize_Click(object s, RoutedEventArgs e)
        {
            // Both sizes parse with invariant culture and no thousands separator, so a comma
            // decimal such as "12,5" is refused. If either fails, nothing is raised.
            if (double.TryParse(TxtW.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var w) &&
                double.TryParse(TxtH.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var h))
            {
                // Rounding happens before both the write-back and the event, so the boxes show
                // exactly what listeners receive, and "50.126" becomes 50.13. Zero and negative
                // sizes are raised as given.
                w = Math.Round(w, 2);
                h = Math.Round(h, 2);
                TxtW.Text = FormatNumber(w);
                TxtH.Text = FormatNumber(h);
                SizeApplied?.Invoke(this, (w, h));
            }
            else
                MessageBox.Show("Enter valid label size in mm.");
        }

        private void ApplyGrid_Click(object s, RoutedEventArgs e)
        {
            // Calls made before Loaded are skipped, because the Loaded handler sends the first
            // grid state.
            if (IsLoaded)
                EmitGrid();
        }

        private void ChkGrid_Checked(object s, RoutedEventArgs e)
        {
            if (IsLoaded)
                EmitGrid();
        }

        private void EmitGrid()
        {
            // Spacing starts at 5 and changes only for text that parses and is still above 0 after
            // rounding. "2.5" gives 2.5, while "0.004" rounds to 0 and "abc" fails to parse, and
            // both of those keep 5 and leave the box text as it was.
            double spacing = 5;
            if (TxtGrid != null && double.TryParse(TxtGrid.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var g) && Math.Round(g, 2) > 0)
            {
                spacing = Math.Round(g, 2);
                TxtGrid.Text = FormatNumber(spacing);
            }
            // An unchecked, indeterminate or missing checkbox reports the grid as hidden.
            GridApplied?.Invoke(this, (ChkGrid?.IsChecked == true, spacing));
        }
    }
}
