/*
 * Loads tabular data from a CSV file or a SQLite table into one in-memory DataTable of strings,
 * and tracks a current row for binding. Both loaders finish in SetTable, which stores the table,
 * raises notifications, selects the first row through SetCurrentRowIndex and then raises
 * DataSetChanged. Every row move also goes through SetCurrentRowIndex, which rebuilds
 * CurrentValues as a case-insensitive map from column to text. The SQLite file path is remembered,
 * so choosing another table reloads from the same file. Loading a CSV or clearing the data forgets
 * that path.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;

namespace TelneVan.Services
{
    public class DataIntegrationService : INotifyPropertyChanged
    {
        /// <summary>
        /// The loaded table, or null when nothing is loaded. Every cell is stored as a string.
        /// </summary>
        private DataTable? _table;
        private IReadOnlyDictionary<string, string>? _currentValues;
        private string _sourceDescription = "No data loaded";
        /// <summary>
        /// A value of -1 means there is no current row. Otherwise SetCurrentRowIndex keeps it
        /// within 0..RowCount-1.
        /// </summary>
        private int _currentRowIndex = -1;
        /// <summary>
        /// Set only while a SQLite file is the source. SetSelectedTable does nothing while it is
        /// null.
        /// </summary>
        private string? _sqlitePath;
        private string? _selectedTable;
        private List<string> _columns = new();
        private List<string> _availableTables = new();

        public event PropertyChangedEventHandler? PropertyChanged;
        public event EventHandler? DataSetChanged;
        public event EventHandler? CurrentRecordChanged;

        /// <summary>
        /// The table's default view for grid binding, or null when no table is loaded.
        /// </summary>
        public DataView? DataView => _table?.DefaultView;

        public string SourceDescription
        {
            get => _sourceDescription;
            private set
            {
                if (_sourceDescription == value) return;
                _sourceDescription = value;
                OnPropertyChanged(nameof(SourceDescription));
            }
        }

        public int RowCount => _table?.Rows.Count ?? 0;

        public int CurrentRowIndex
        {
            get => _currentRowIndex;
            // Assignments go through the same clamping as the Move methods, so setting 99 on a
            // 10-row table selects index 9.
            set => SetCurrentRowIndex(value);
        }

        public IReadOnlyDictionary<string, string>? CurrentValues => _currentValues;
        public IReadOnlyList<string> Columns => _columns;
        public IReadOnlyList<string> AvailableTables => _availableTables;

        public string? SelectedTable
        {
            get => _selectedTable;
            // Assigning a table name reloads rows from the remembered SQLite file.
            // SetSelectedTable lists the values it ignores.
            set => SetSelectedTable(value);
        }

        public bool HasData => _table != null && _table.Rows.Count > 0;

        /// <summary>
        /// Shows a 1-based position, so index 0 of 12 rows reads "Row 1 of 12".
        /// </summary>
        public string RowStatus
        {
            get
            {
                if (!HasData) return "No rows";
                return $"Row {CurrentRowIndex + 1} of {RowCount}";
            }
        }

        /// <summary>
        /// Builds a fresh map for any row without moving the current row. Returns null when the
        /// index is out of range.
        /// </summary>
        public IReadOnlyDictionary<string, string>? GetValuesForRow(int index)
        {
            return CreateValuesForRow(index);
        }

        /// <summary>
        /// Reads the first line as headers and each later non-blank line as a row, keeping all
        /// values as text. A missing file throws FileNotFoundException, and an empty file clears
        /// all data.
        /// </summary>
        public void LoadCsv(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("CSV file not found.", path);

            using (var reader = new StreamReader(path))
            {
                var headerLine = reader.ReadLine();
                if (headerLine == null)
                {
                    ClearData();
                    return;
                }

                // An empty header line parses to one empty field, which MakeUniqueHeaders renames
                // Column1.
                var headers = ParseCsvLine(headerLine);
                if (headers.Count == 0)
                    headers.Add("Column1");

                var safeHeaders = MakeUniqueHeaders(headers);
                var table = new DataTable(Path.GetFileName(path));

                foreach (var header in safeHeaders)
                    table.Columns.Add(header);

                string? line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(line))
                        continue;

                    var values = ParseCsvLine(line);
                    var row = table.NewRow();
                    // Short rows are padded with empty strings, and fields beyond the header count
                    // are dropped. With headers a,b,c the line "1" gives 1, "" and "".
                    for (int i = 0; i < table.Columns.Count; i++)
                        row[i] = i < values.Count ? values[i] : string.Empty;
                    table.Rows.Add(row);
                }

                // SQLite state is cleared before SetTable, so listeners of SetTable's events
                // already see no tables, and later SelectedTable assignments are ignored.
                _sqlitePath = null;
                _availableTables = new List<string>();
                OnPropertyChanged(nameof(AvailableTables));
                _selectedTable = null;
                OnPropertyChanged(nameof(SelectedTable));

                SetTable(table, "CSV: " + Path.GetFileName(path));
            }
        }

        /// <summary>
        /// Lists user tables in name order, skipping SQLite's internal sqlite_ tables, and then
        /// loads the first one. With no user tables it throws before touching any state, so the
        /// data loaded before stays in place.
        /// </summary>
        public void LoadSqlite(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("SQLite database not found.", path);

            var connectionString = new SqliteConnectionStringBuilder { DataSource = path }.ToString();
            using (var connection = new SqliteConnection(connectionString))
            {
                connection.Open();

                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%' ORDER BY name";
                    var tables = new List<string>();
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var name = reader.GetString(0);
                            if (!string.IsNullOrWhiteSpace(name))
                                tables.Add(name);
                        }
                    }

                    if (tables.Count == 0)
                        throw new InvalidOperationException("The selected database does not contain any user tables.");

                    _sqlitePath = path;
                    _availableTables = tables;
                    OnPropertyChanged(nameof(AvailableTables));
                    var first = tables[0];
                    _selectedTable = first;
                    OnPropertyChanged(nameof(SelectedTable));

                    // The table loads while the listing connection is still open, because the
                    // internal loader opens its own connection.
                    LoadSqliteTableInternal(path, first);
                }
            }
        }

        /// <summary>
        /// Reads every row of one table into a new DataTable whose columns all hold text. A blank
        /// column name becomes Column plus its 1-based position. NULL cells become empty strings,
        /// and other values are converted with invariant culture, so a REAL 1.5 gives "1.5" under
        /// any locale.
        /// </summary>
        private void LoadSqliteTableInternal(string path, string tableName)
        {
            var connectionString = new SqliteConnectionStringBuilder { DataSource = path }.ToString();
            using (var connection = new SqliteConnection(connectionString))
            {
                connection.Open();
                // The table name is quoted into the SQL text rather than passed as a parameter,
                // because SQL parameters cannot stand for table names.
                var sql = "SELECT * FROM " + QuoteIdentifier(tableName);
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    using (var reader = command.ExecuteReader())
                    {
                        var table = new DataTable(tableName);
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            var colName = reader.GetName(i);
                            if (string.IsNullOrWhiteSpace(colName))
                                colName = $"Column{i + 1}";
                            table.Columns.Add(colName);
                        }

                        while (reader.Read())
                        {
                            var row = table.NewRow();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                row[i] = reader.IsDBNull(i)
                                    ? string.Empty
                                    : (Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture) ?? string.Empty);
                            }
                            table.Rows.Add(row);
                        }

                        SourceDescription = $"SQLite: {Path.GetFileName(path)} ({tableName})";
                        SetTable(table, SourceDescription);
                    }
                }
            }
        }

        /// <summary>
        /// Resets every field to the no-data state and raises a change notice for each exposed
        /// property. It then raises both DataSetChanged and CurrentRecordChanged, so listeners
        /// redraw with no record.
        /// </summary>
        public void ClearData()
        {
            _table = null;
            _columns = new List<string>();
            _availableTables = new List<string>();
            _currentRowIndex = -1;
            _currentValues = null;
            _sqlitePath = null;
            _selectedTable = null;
            OnPropertyChanged(nameof(DataView));
            OnPropertyChanged(nameof(Columns));
            OnPropertyChanged(nameof(AvailableTables));
            OnPropertyChanged(nameof(SelectedTable));
            OnPropertyChanged(nameof(RowCount));
            OnPropertyChanged(nameof(CurrentRowIndex));
            OnPropertyChanged(nameof(HasData));
            OnPropertyChanged(nameof(RowStatus));
            SourceDescription = "No data loaded";
            DataSetChanged?.Invoke(this, EventArgs.Empty);
            CurrentRecordChanged?.Invoke(this, EventArgs.Empty);
        }

        public void MoveFirst()
        {
            // Each move is ignored when there are no rows. Otherwise SetCurrentRowIndex clamps the
            // index, so MovePrevious on row 0 stays at 0.
            if (!HasData) return;
            SetCurrentRowIndex(0);
        }

        public void MovePrevious()
        {
            if (!HasData) return;
            SetCurrentRowIndex(CurrentRowIndex - 1);
        }

        public void MoveNext()
        {
            if (!HasData) return;
            SetCurrentRowIndex(CurrentRowIndex + 1);
        }

        public void MoveLast()
        {
            if (!HasData) return;
            SetCurrentRowIndex(RowCount - 1);
        }

        /// <summary>
        /// Installs a loaded table. Column names are captured in their order, notifications are
        /// raised, and the first row is selected, or -1 for a table with no rows.
        /// </summary>
        private void SetTable(DataTable table, string description)
        {
            _table = table;
            _columns = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
            OnPropertyChanged(nameof(DataView));
            OnPropertyChanged(nameof(Columns));
            OnPropertyChanged(nameof(RowCount));
            OnPropertyChanged(nameof(HasData));
            SourceDescription = description;

            if (table.Rows.Count > 0)
                SetCurrentRowIndex(0);
            else
                SetCurrentRowIndex(-1);

            // Raised after the row is set, so listeners read the new table's values.
            DataSetChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Out-of-range requests are clamped rather than rejected, so MoveNext on the last row
        /// stays on it. The values are rebuilt and CurrentRecordChanged raised even when the index is
        /// unchanged, because the table may have been replaced under the same index.
        /// </summary>
        private void SetCurrentRowIndex(int index)
        {
            // With 5 rows, 7 becomes 4 and -3 becomes 0. With no table, or a table with no rows,
            // any request becomes -1.
            int requested = index;
            if (_table == null || _table.Rows.Count == 0)
            {
                requested = -1;
            }
            else
            {
                if (requested < 0) requested = 0;
                if (requested >= _table.Rows.Count) requested = _table.Rows.Count - 1;
            }

            // CurrentRowIndex is announced only on a real change, but RowStatus and
            // CurrentRecordChanged are raised every time.
            bool changed = _currentRowIndex != requested;
            _currentRowIndex = requested;
            UpdateCurrentValues();
            if (changed)
                OnPropertyChanged(nameof(CurrentRowIndex));
            OnPropertyChanged(nameof(RowStatus));
            CurrentRecordChanged?.Invoke(this, EventArgs.Empty);
        }

        private void UpdateCurrentValues()
        {
            _currentValues = CreateValuesForRow(_currentRowIndex);
        }

        /// <summary>
        /// Builds a new case-insensitive map from column to text for one row, so lookups by "name"
        /// and "NAME" both hit. Each call returns a separate dictionary. Returns null when there is
        /// no table or the index is out of range.
        /// </summary>
        private IReadOnlyDictionary<string, string>? CreateValuesForRow(int index)
        {
            if (_table == null || index < 0 || index >= _table.Rows.Count)
                return null;

            var row = _table.Rows[index];
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataColumn column in _table.Columns)
            {
                var value = row[column];
                values[column.ColumnName] = value?.ToString() ?? string.Empty;
            }
            return values;
        }

        /// <summary>
        /// Ignores the request when no SQLite file is loaded, when the name equals the current one
        /// under an ordinal, case-sensitive comparison, or when a non-null name is not in
        /// AvailableTables. Otherwise it records and announces the name, then reloads the rows. A
        /// null name is recorded but loads nothing, so the previous rows stay.
        /// </summary>
        private void SetSelectedTable(string? tableName)
        {
            if (_sqlitePath == null)
                return;

            if (string.Equals(_selectedTable, tableName, StringComparison.Ordinal))
                return;

            if (tableName != null && !_availableTables.Contains(tableName))
                return;

            _selectedTable = tableName;
            OnPropertyChanged(nameof(SelectedTable));

            if (!string.IsNullOrWhiteSpace(_sqlitePath) && !string.IsNullOrWhiteSpace(tableName))
            {
                LoadSqliteTableInternal(_sqlitePath, tableName);
            }
        }

        /// <summary>
        /// Splits one line on commas outside double quotes. Inside quotes, a doubled quote gives
        /// one literal quote, so a,"b,c","d""e" gives a, then b,c, then d"e. A trailing comma
        /// yields a final empty field, and an empty line yields one empty field.
        /// </summary>
        private static List<string> ParseCsvLine(string? line)
        {
            var fields = new List<string>();
            if (line == null) return fields;

            // A trailing carriage return is removed so it does not end up in the last field.
            line = line.TrimEnd('\r');
            var current = new StringBuilder();
            bool inQuotes = false;

            for (int i = 0; i < line.Length; i++)
            {
                var c = line[i];
                if (c == '"')
                {
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = !inQuotes;
                    }
                }
                else if (c == ',' && !inQuotes)
                {
                    fields.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }

            fields.Add(current.ToString());
            return fields;
        }

        /// <summary>
        /// Gives each header a name that differs from every earlier one regardless of case. This
        /// matters because CreateValuesForRow keys its map case-insensitively, so same-named
        /// columns would otherwise overwrite each other.
        /// </summary>
        private static List<string> MakeUniqueHeaders(IReadOnlyList<string> headers)
        {
            var names = new List<string>();
            var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < headers.Count; i++)
            {
                var raw = headers[i];
                // A blank header takes a position name before the repeat check runs, so a header
                // "Column2" followed by a blank second header gives Column2 and Column2_2.
                if (string.IsNullOrWhiteSpace(raw))
                    raw = $"Column{i + 1}";

                // Repeats get a counter suffix that ignores case, so "Name,name,Name" gives Name,
                // name_2, Name_3; a suffixed name already taken by another header is skipped.
                if (seen.TryGetValue(raw, out int count))
                {
                    do count++; while (seen.ContainsKey($"{raw}_{count}"));
                    seen[raw] = count;
                    raw = $"{raw}_{count}";
                    seen[raw] = 1;
                }
                else
                {
                    seen[raw] = 1;
                }

                names.Add(raw);
            }

            return names;
        }

        /// <summary>
        /// Wraps the name in double quotes and doubles any quote inside it, so my"tab becomes
        /// "my""tab".
        /// </summary>
        private static string QuoteIdentifier(string identifier)
        {
            if (identifier.Contains('"'))
                identifier = identifier.Replace("\"", "\"\"");
            return "\"" + identifier + "\"";
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
