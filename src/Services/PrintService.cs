/*
 * Prints the designer's canvas once per selected data row, CopiesPerLabel times for each row. Each
 * row's values are pushed into the designer, and the layout is updated before PrintVisual. The
 * values that were current before printing are put back in a finally block, so the canvas returns
 * to its earlier record even if printing throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TelneVan.Models;
using TelneVan.Views;

namespace TelneVan.Services
{
    public static class PrintService
    {
        public static void Print(CanvasDesigner designer, DataIntegrationService dataService, PrintOptions options)
        {
            if (designer == null) throw new ArgumentNullException(nameof(designer));
            if (dataService == null) throw new ArgumentNullException(nameof(dataService));
            if (options == null) throw new ArgumentNullException(nameof(options));

            var dlg = new PrintDialog();
            // Cancelling the dialog returns before any state is read or changed.
            if (dlg.ShowDialog() != true) return;

            var canvas = designer.CanvasRoot;
            // Copied before printing, keeping case-insensitive lookup, because the loop changes
            // what the designer shows. It is null when no row was current.
            var originalValues = dataService.CurrentValues != null ? new Dictionary<string, string>(dataService.CurrentValues, StringComparer.OrdinalIgnoreCase) : null;
            // AllRecords lists every index from 0 to RowCount-1. Any other scope uses only the
            // current row, or no row when CurrentRowIndex is -1.
            IReadOnlyList<int> rowIndexes = options.Scope == PrintScope.AllRecords
                ? Enumerable.Range(0, dataService.RowCount).ToList()
                : dataService.CurrentRowIndex >= 0 ? new[] { dataService.CurrentRowIndex } : Array.Empty<int>();

            if (options.Scope == PrintScope.AllRecords && rowIndexes.Count == 0)
            {
                MessageBox.Show("No records are available to print.", "Nothing to Print", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // With no current row, the canvas prints as it stands, without applying any
                // record.
                if (options.Scope == PrintScope.CurrentRecord && rowIndexes.Count == 0)
                {
                    canvas.UpdateLayout();
                    PrintCopies(dlg, canvas, options.CopiesPerLabel);
                }
                else
                {
                    foreach (var rowIndex in rowIndexes)
                    {
                        var values = dataService.GetValuesForRow(rowIndex);
                        designer.ApplyDataRecord(values);
                        // The layout is updated after each record is applied, so the printed
                        // visual reflects the new values.
                        canvas.UpdateLayout();
                        PrintCopies(dlg, canvas, options.CopiesPerLabel);
                    }
                }
            }
            finally
            {
                designer.ApplyDataRecord(originalValues);
                canvas.UpdateLayout();
            }
        }

        private static void PrintCopies(PrintDialog dlg, Canvas canvas, int copies)
        {
            // Each copy is a separate PrintVisual call, and a copy count of 0 or below still
            // prints once.
            int copyCount = Math.Max(1, copies);
            for (int i = 0; i < copyCount; i++)
                dlg.PrintVisual(canvas, "Solnolin Label");
        }
    }
}
