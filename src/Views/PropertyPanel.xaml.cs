/*
 * Mirrors one selected DraggableControl into text boxes, combos and checkboxes, and writes edits
 * back into it. SetSelection fills the fields from the control. Enter, focus loss and combo or
 * toggle changes commit edits, and most of them go through ApplyCurrentProperties. That method
 * parses each field with the invariant culture, rounds to two decimals, applies the valid values,
 * re-reads position and size from the control and raises PropertyUpdated. The shared
 * _isUpdatingFields flag is held while code writes to the fields, so the change and focus handlers
 * this triggers return early instead of applying half-filled values back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TelneVan.Controls;

namespace TelneVan.Views
{
    public partial class PropertyPanel : UserControl
    {
        /// <summary>
        /// Non-finite values show as 0. Rounding to two decimals with the "0.##" format drops
        /// trailing zeros, so 12.0 gives "12", 3.456 gives "3.46" and 1.50 gives "1.5". The
        /// invariant culture keeps a dot separator, which matches the invariant parsing in
        /// ApplyCurrentProperties.
        /// </summary>
        private static string FormatNumber(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) value = 0;
            // Always show as integer when possible, else up to 2 decimals
            return Math.Round(value, 2).ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The control being edited, or null when nothing is selected; ApplyCurrentProperties and
        /// RefreshWHXYBoxes do nothing while it is null.
        /// </summary>
        private DraggableControl _selected;
        /// <summary>
        /// True while code, not the user, is writing to the fields; every change and focus handler
        /// checks it first.
        /// </summary>
        private bool _isUpdatingFields;
        /// <summary>
        /// Distinct, sorted column names used as the items of CmbDataField.
        /// </summary>
        private List<string> _dataColumns = new List<string>();

        /// <summary>
        /// Raised after values have been pushed into the selected control.
        /// </summary>
        public event EventHandler PropertyUpdated;
        public event EventHandler DeleteRequested;

       public PropertyPanel()
{
    InitializeComponent();

    // Items are family names as strings, so SelectedItem can be matched with GetFontFamily() and
    // read back with "as string".
    CmbFontFamily.ItemsSource = System.Windows.Media.Fonts.SystemFontFamilies
    .OrderBy(f => f.Source).Select(f => f.Source).ToList();

    CmbTextAlign.SelectedIndex = 0;
    CmbOrientation.SelectedIndex = 0;

    SetFontVisibility(false);
    SetShapeVisibility(false);
    SetDataFieldVisibility(false);
    // Gives the data field combo an empty item list from the start.
    UpdateDataColumns(Array.Empty<string>());
    // PreviewKeyDown tunnels, so Enter typed in any child field reaches this panel before the
    // focused control sees it.
    PreviewKeyDown += PropertyPanel_PreviewKeyDown;
}

        /// <summary>
        /// Public way for the host to apply whatever the fields currently hold; it does nothing
        /// without a selection.
        /// </summary>
        public void CommitEdits()
        {
            ApplyCurrentProperties();
        }

        public void SetSelection(DraggableControl control)
        {
            // The flag is raised before any field is touched, so combo and checkbox events fired
            // by the writes below do not apply values to the new selection.
            _isUpdatingFields = true;
            _selected = control;

            // Clearing to no selection empties every field and hides all sections; the flag must
            // be reset before this early return.
            if (control == null)
            {
                TxtType.Text = TxtName.Text = "";
                TxtX.Text = TxtY.Text = TxtW.Text = TxtH.Text = "";
                TxtRot.Text = "";
                TxtContent.Text = "";
                TxtFontSize.Text = "";
                TxtStroke.Text = "";
                CmbFontFamily.SelectedItem = null;
                ChkBold.IsChecked = false;
                CmbOrientation.SelectedIndex = 0;
                CmbTextAlign.SelectedIndex = 0;
                SetLineControlsVisible(false);
                SetFontVisibility(false);
                SetShapeVisibility(false);
                SetDataFieldVisibility(false);
                CmbDataField.Text = string.Empty;
                _isUpdatingFields = false;
                return;
            }

            TxtType.Text = control.GetType().Name;
            TxtName.Text = control.DisplayName;

            // Position values as int
            double left = Canvas.GetLeft(control); if (double.IsNaN(left)) left = 0;
            // Canvas.GetLeft and GetTop return NaN for a control whose position was never set;
            // that is shown as 0.
            double top = Canvas.GetTop(control); if (double.IsNaN(top)) top = 0;
            TxtX.Text = FormatNumber(left);
            TxtY.Text = FormatNumber(top);

            // Width/Height from actual rendered element size, not just the Width/Height property:
            TxtW.Text = FormatNumber(GetEffectiveWidth(control));
            TxtH.Text = FormatNumber(GetEffectiveHeight(control));

            TxtRot.Text = FormatNumber(control.Rotation);
            TxtContent.Text = control.GetContentText();

            // Font props for DraggableText
            if (control is DraggableText txt)
            {
                SetFontVisibility(true);
                TxtFontSize.Text = FormatNumber(txt.GetFontSize());
                CmbFontFamily.SelectedItem = txt.GetFontFamily();
                ChkBold.IsChecked = txt.IsBold();
                SetAlignComboFromEnum(txt.TextAlign);
                SetOrientationCombo(txt.GetOrientation());
            }
            else
            {
                SetFontVisibility(false);
                TxtFontSize.Text = "";
                CmbFontFamily.SelectedItem = null;
                ChkBold.IsChecked = false;
                // Index -1 leaves the align and orientation combos empty, so the getters return
                // null for non-text controls.
                CmbTextAlign.SelectedIndex = -1;
                CmbOrientation.SelectedIndex = -1;
            }

            // Border/stroke thickness
            if (control is DraggableRectangle rect)
            {
                SetShapeVisibility(true);
                TxtStroke.Text = FormatNumber(rect.GetStrokeThickness());
                ChkLineVertical.IsChecked = false;
                SetLineControlsVisible(false);
            }
            else if (control is DraggableEllipse ellipse)
            {
                SetShapeVisibility(true);
                TxtStroke.Text = FormatNumber(ellipse.GetStrokeThickness());
                ChkLineVertical.IsChecked = false;
                SetLineControlsVisible(false);
            }
            else if (control is DraggableLine line)
            {
                SetShapeVisibility(true);
                TxtStroke.Text = FormatNumber(line.GetStrokeThickness());
                // Only lines show the vertical toggle; the other branches hide it and uncheck it.
                ChkLineVertical.IsChecked = line.IsVertical;
                SetLineControlsVisible(true);
            }
            else
            {
                SetShapeVisibility(false);
                TxtStroke.Text = "";
                ChkLineVertical.IsChecked = false;
                SetLineControlsVisible(false);
            }

            // Data Field binding
            if (control.SupportsDataBinding)
            {
                SetDataFieldVisibility(true);
                // A null DataField shows as an empty box.
                CmbDataField.Text = control.DataField ?? string.Empty;
            }
            else
            {
                SetDataFieldVisibility(false);
                CmbDataField.Text = string.Empty;
            }

            // Cleared only after every field is written, so later user edits are applied again.
            _isUpdatingFields = false;
        }

        /// <summary>
        /// Updates only the X and Y boxes from the given coordinates, without applying them back to
        /// the control.
        /// </summary>
        public void UpdatePosition(double x, double y)
        {
            _isUpdatingFields = true;
            TxtX.Text = FormatNumber(x);
            TxtY.Text = FormatNumber(y);
            _isUpdatingFields = false;
        }

        private void PropertyPanel_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Marking Enter handled stops the focused field from processing the key after the
            // edits are applied.
            if (e.Key == Key.Enter)
            {
                ApplyCurrentProperties();
                e.Handled = true;
            }
        }

        private void PropertyField_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingFields) return;
            ApplyCurrentProperties();
        }

        private void FontCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingFields) return;
            ApplyCurrentProperties();
        }

        private void FontToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingFields) return;
            ApplyCurrentProperties();
        }

        /// <summary>
        /// Applies only the alignment instead of every field, then raises PropertyUpdated and
        /// re-reads position and size so the boxes show what the control now reports. The event
        /// fires even when the combo gives no value.
        /// </summary>
        private void TextAlign_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingFields) return;
            if (_selected is DraggableText txt)
            {
                var alignment = GetEnumFromAlignCombo();
                if (alignment.HasValue) txt.TextAlign = alignment.Value;
                PropertyUpdated?.Invoke(this, EventArgs.Empty);
                RefreshWHXYBoxes(); // Set and validate actual values immediately
            }
        }

        /// <summary>
        /// Same pattern as alignment: only the orientation is applied, then the boxes are re-read
        /// from the control.
        /// </summary>
        private void Orientation_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingFields) return;
            if (_selected is DraggableText txt)
            {
                var mode = GetOrientationFromCombo();
                if (mode.HasValue)
                {
                    txt.SetOrientation(mode.Value);
                }

                PropertyUpdated?.Invoke(this, EventArgs.Empty);
                RefreshWHXYBoxes();
            }
        }



        private void LineToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingFields) return;
            ApplyCurrentProperties();
        }

        private void ApplyCurrentProperties()
        {
            if (_selected == null) return;

            // Held during the whole apply, so writing formatted text back and resetting
            // ChkLineVertical do not re-enter this method.
            _isUpdatingFields = true;

            // Name
            string name = TxtName.Text?.Trim() ?? "";
            // A blank name is ignored, and the previous name stays.
            if (!string.IsNullOrWhiteSpace(name)) _selected.DisplayName = name;

            // X
            if (double.TryParse(TxtX.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double x))
            {
                // X and Y accept any number, negatives included; "10.456" is stored and shown as
                // 10.46.
                x = Math.Round(x, 2);
                Canvas.SetLeft(_selected, x);
                TxtX.Text = FormatNumber(x);
            }
            // Y
            if (double.TryParse(TxtY.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
            {
                y = Math.Round(y, 2);
                Canvas.SetTop(_selected, y);
                TxtY.Text = FormatNumber(y);
            }
            // W
            if (double.TryParse(TxtW.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double w) && w > 0)
            {
                // Width and height must be positive, so "0" or "-5" is skipped, and
                // RefreshWHXYBoxes later puts the current size back into the box.
                w = Math.Round(w, 2);
                _selected.Width = w;
                TxtW.Text = FormatNumber(w);
            }
            // H
            if (double.TryParse(TxtH.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double h) && h > 0)
            {
                h = Math.Round(h, 2);
                _selected.Height = h;
                TxtH.Text = FormatNumber(h);
            }
            // Rotation
            if (double.TryParse(TxtRot.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double rot))
            {
                // Rotation accepts any number; text that does not parse stays in the box because
                // only X, Y, W and H are refreshed afterwards.
                rot = Math.Round(rot, 2);
                _selected.Rotation = rot;
                TxtRot.Text = FormatNumber(rot);
            }
            // Content
            string content = TxtContent.Text ?? "";
            // Content is written only when it differs by ordinal comparison, which avoids calling
            // SetContentText without a change.
            if (!string.Equals(_selected.GetContentText(), content, StringComparison.Ordinal))
            {
                _selected.SetContentText(content);
            }

            // Font props
            if (_selected is DraggableText txt)
            {
                if (double.TryParse(TxtFontSize.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double fs) && fs > 0)
                {
                    fs = Math.Round(fs, 2);
                    txt.SetFontSize(fs);
                    TxtFontSize.Text = FormatNumber(fs);
                }
                // With no font selected in the combo, the control's current family is used, so the
                // font is kept.
                string fontFamily = CmbFontFamily.SelectedItem as string ?? txt.GetFontFamily();
                if (!string.IsNullOrWhiteSpace(fontFamily))
                    txt.SetFontFamily(fontFamily);
                // An unchecked or indeterminate (null) box means not bold.
                txt.SetBold(ChkBold.IsChecked ?? false);
                // Alignment and orientation change only when their combos yield a value.
                var alignment = GetEnumFromAlignCombo();
                if (alignment.HasValue) txt.TextAlign = alignment.Value;
                var orientation = GetOrientationFromCombo();
                if (orientation.HasValue) txt.SetOrientation(orientation.Value);
            }

            // Border/stroke thickness
            if (_selected is DraggableRectangle rect)
            {
                // Stroke must be positive; invalid or non-positive text is left in the box
                // unchanged.
                if (double.TryParse(TxtStroke.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double stroke) && stroke > 0)
                {
                    stroke = Math.Round(stroke, 2);
                    rect.SetStrokeThickness(stroke);
                    TxtStroke.Text = FormatNumber(stroke);
                }
            }
            if (_selected is DraggableEllipse ellipse)
            {
                if (double.TryParse(TxtStroke.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double stroke) && stroke > 0)
                {
                    stroke = Math.Round(stroke, 2);
                    ellipse.SetStrokeThickness(stroke);
                    TxtStroke.Text = FormatNumber(stroke);
                }
            }
            if (_selected is DraggableLine line)
            {
                if (double.TryParse(TxtStroke.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double stroke) && stroke > 0)
                {
                    stroke = Math.Round(stroke, 2);
                    line.SetStrokeThickness(stroke);
                    TxtStroke.Text = FormatNumber(stroke);
                }
                // A null check state counts as not vertical, and the box is then set from the
                // property so it shows what the line accepted.
                line.IsVertical = ChkLineVertical.IsChecked ?? false;
                ChkLineVertical.IsChecked = line.IsVertical;
            }

           // Optional Data Field binding: only for controls with text
            if (_selected.SupportsDataBinding && LblDataField.Visibility == Visibility.Visible)
            {
                // The name is trimmed, and a blank entry becomes null, which clears the binding.
                // The condition also requires the data field row to be visible, and SetSelection
                // shows it only for controls that support binding.
                string dataField = (CmbDataField.Text ?? string.Empty).Trim();
                _selected.DataField = string.IsNullOrWhiteSpace(dataField) ? null : dataField;
            }
            else
            {
                // Controls without binding support have DataField cleared on every apply.
                _selected.DataField = null; // force nothing on shapes/images
            }

            // Runs while the flag is still set, so it overwrites rejected X, Y, W or H text with
            // the control's real values.
            RefreshWHXYBoxes(); // Reset from actual rendered/canvas values
            _isUpdatingFields = false;

            // Raised after the flag is cleared, so listeners that call back into the panel get
            // normal behavior.
            PropertyUpdated?.Invoke(this, EventArgs.Empty); // re-render etc.
        }
        // === Helper that re-reads X/Y/W/H straight from the control ===
        private void RefreshWHXYBoxes()
        {
            // Same NaN-to-zero handling as SetSelection, for the current selection.
            if (_selected == null) return;
            double left = Canvas.GetLeft(_selected); if (double.IsNaN(left)) left = 0;
            double top = Canvas.GetTop(_selected); if (double.IsNaN(top)) top = 0;
            TxtX.Text = FormatNumber(left);
            TxtY.Text = FormatNumber(top);
            TxtW.Text = FormatNumber(GetEffectiveWidth(_selected));
            TxtH.Text = FormatNumber(GetEffectiveHeight(_selected));
        }

        // Helper for safe w/h fetch
        private static double GetEffectiveWidth(FrameworkElement fe)
        {
            // An explicit positive Width comes first, then the laid-out ActualWidth, and finally
            // 1. An unsized control that has not been measured yet therefore shows "1".
            if (!double.IsNaN(fe.Width) && fe.Width > 0) return fe.Width;
            if (fe.ActualWidth > 0) return fe.ActualWidth;
            return 1;
        }
        private static double GetEffectiveHeight(FrameworkElement fe)
        {
            // Same order as the width: explicit Height, then ActualHeight, then 1.
            if (!double.IsNaN(fe.Height) && fe.Height > 0) return fe.Height;
            if (fe.ActualHeight > 0) return fe.ActualHeight;
            return 1;
        }

        // === UI helper methods ==============================================
        private void SetFontVisibility(bool visible)
        {
            FontPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }
        private void SetShapeVisibility(bool visible)
        {
            ShapePanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }
        private void SetLineControlsVisible(bool visible)
        {
            // Only the label and checkbox for the vertical toggle change; the rest of ShapePanel
            // follows SetShapeVisibility.
            var visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            LblLineVertical.Visibility = visibility;
            ChkLineVertical.Visibility = visibility;
        }

        private void SetDataFieldVisibility(bool visible)
        {
            // This label's visibility is also checked in ApplyCurrentProperties before a data
            // field is applied.
            var visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            LblDataField.Visibility = visibility;
            CmbDataField.Visibility = visibility;
        }

        public void UpdateDataColumns(IEnumerable<string> columns)
        {
            // The previous flag state is saved and restored rather than cleared, so a call made
            // while the fields are already being updated keeps the guard in place.
            bool previousUpdateState = _isUpdatingFields;
            _isUpdatingFields = true;

            // The current text is read first and written back after the item swap, so the typed or
            // bound field name stays in the box.
            string currentText = CmbDataField.Text;
            // Duplicates are removed case-insensitively, so "Name" and "name" keep whichever comes
            // first, and then the names are sorted; null input gives an empty list.
            _dataColumns = columns?.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c).ToList() ?? new List<string>();
            CmbDataField.ItemsSource = _dataColumns;
            if (currentText != null)
            {
                CmbDataField.Text = currentText;
            }

            _isUpdatingFields = previousUpdateState;
        }

        private void DataField_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Choosing a column from the list applies it at once.
            if (_isUpdatingFields) return;
            ApplyCurrentProperties();
        }

        private void DataField_LostFocus(object sender, RoutedEventArgs e)
        {
            // Typed column names are applied when the combo loses focus.
            if (_isUpdatingFields) return;
            ApplyCurrentProperties();
        }

        // --- DIRECTION HELPERS ---
        private void SetAlignComboFromEnum(TextAlignment ta)
        {
            // Indices 0, 1 and 2 match Left, Center and Right in that order; any other alignment,
            // such as Justify, falls back to index 0.
            switch (ta)
            {
                case TextAlignment.Left: CmbTextAlign.SelectedIndex = 0; break;
                case TextAlignment.Center: CmbTextAlign.SelectedIndex = 1; break;
                case TextAlignment.Right: CmbTextAlign.SelectedIndex = 2; break;
                default: CmbTextAlign.SelectedIndex = 0; break;
            }
        }
        private TextAlignment? GetEnumFromAlignCombo()
        {
            // The item's Tag is parsed case-insensitively, so a Tag of "center" gives Center; no
            // selection or an unparsable tag gives null.
            if (CmbTextAlign.SelectedItem is ComboBoxItem item)
            {
                var tag = item.Tag?.ToString();
                if (!string.IsNullOrWhiteSpace(tag) &&
                    Enum.TryParse<TextAlignment>(tag, true, out TextAlignment ta))
                    return ta;
            }
            return null;
        }

        private void SetOrientationCombo(DraggableText.TextOrientationMode mode)
        {
           // VerticalAntiClockwise selects index 1 and VerticalClockwise selects index 2; any
           // other mode selects index 0.
           switch (mode)
    {
        case DraggableText.TextOrientationMode.VerticalAntiClockwise: CmbOrientation.SelectedIndex = 1; break;
        case DraggableText.TextOrientationMode.VerticalClockwise: CmbOrientation.SelectedIndex = 2; break;
        default: CmbOrientation.SelectedIndex = 0; break;
    }
        }
        private DraggableText.TextOrientationMode? GetOrientationFromCombo()
        {
            if (CmbOrientation.SelectedItem is ComboBoxItem item)
            {
                // Tags are matched exactly and case-sensitively; an unknown or missing tag gives
                // null, so the orientation is left alone.
                string text = item.Tag?.ToString() ?? "";
                switch (text)
                {
                    case "VerticalAnti": return DraggableText.TextOrientationMode.VerticalAntiClockwise;
                    case "VerticalClock": return DraggableText.TextOrientationMode.VerticalClockwise;
                    case "Horizontal": return DraggableText.TextOrientationMode.Horizontal;
                    default: return null;
                }
            }
            return null;
        }
    }
}
