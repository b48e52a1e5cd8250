/*
 * xUnit tests for how DataIntegrationService loads CSV files and SQLite databases: column naming,
 * row navigation, events, and failures that leave the loaded data in place. Each test instance
 * works in its own temporary folder, and Dispose deletes that folder after SQLite's pooled
 * connections are released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using TelneVan.Services;
using Xunit;

namespace TelneVan.Tests
{
    public class DataIntegrationServiceTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("laxbel-data-").FullName;

        public void Dispose()
        {
            // Pooled connections can keep database files open, and deleting the folder could fail
            // while they do, so the pools are cleared first.
            SqliteConnection.ClearAllPools();
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void LoadCsv_ParsesQuotesHeadersShortRowsAndBlankLines()
        {
            var path = Path.Combine(_dir, "people.csv");
            // The input has two headers that differ only in case, a quoted field holding a comma
            // and doubled quotes, a blank line, and a short row. The test expects the second
            // header renamed to name_2, the blank line skipped and the missing cell read as "".
            File.WriteAllText(path, "Name,name,City\n\"Smith, \"\"Jo\"\"\",j,Oslo\n\nAnn\n");
            var data = new DataIntegrationService();

            data.LoadCsv(path);

            Assert.Equal(2, data.RowCount);
            Assert.Equal(new[] { "Name", "name_2", "City" }, data.Columns);
            Assert.Equal("Smith, \"Jo\"", data.CurrentValues!["Name"]);
            Assert.Equal("j", data.CurrentValues["name_2"]);
            Assert.Equal("Oslo", data.CurrentValues["City"]);

            data.MoveLast();
            // MoveNext past the last row leaves the current row where it is, still row 2 of 2.
            data.MoveNext();
            Assert.Equal("Ann", data.CurrentValues!["Name"]);
            Assert.Equal("", data.CurrentValues["City"]);
            Assert.Equal("Row 2 of 2", data.RowStatus);

            // Loading a file that does not exist throws FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => data.LoadCsv(Path.Combine(_dir, "missing.csv")));
        }

        [Fact]
        public void LoadSqlite_LoadsFirstTableSwitchesTablesAndKeepsDataOnEmptyDatabase()
        {
            var path = Path.Combine(_dir, "labels.db");
            Execute(path, "CREATE TABLE products (code TEXT, price REAL); INSERT INTO products VALUES ('P1', NULL);" +
                          "CREATE TABLE customers (name TEXT); INSERT INTO customers VALUES ('Ann'), ('Bo');");
            var data = new DataIntegrationService();

            data.LoadSqlite(path);

            // Tables are listed sorted by name, and the first in that order is selected, even
            // though it was created second.
            Assert.Equal(new[] { "customers", "products" }, data.AvailableTables);
            Assert.Equal("customers", data.SelectedTable);
            Assert.Equal(2, data.RowCount);

            string? shownCode = null;
            // Both events are expected to fire on the table switch, and CurrentValues must already
            // show the new table when they do.
            data.DataSetChanged += (_, __) => shownCode = data.CurrentValues?.GetValueOrDefault("code");
            string? recordCode = null;
            data.CurrentRecordChanged += (_, __) => recordCode = data.CurrentValues?.GetValueOrDefault("code");
            data.SelectedTable = "products";
            Assert.Equal("P1", shownCode);
            Assert.Equal("P1", recordCode);
            Assert.Equal(new[] { "code", "price" }, data.Columns);
            Assert.Equal("P1", data.CurrentValues!["code"]);
            // A SQL NULL is read as "".
            Assert.Equal("", data.CurrentValues["price"]);

            var empty = Path.Combine(_dir, "empty.db");
            Execute(empty, "PRAGMA user_version = 1;");
            Assert.Throws<InvalidOperationException>(() => data.LoadSqlite(empty));
            // The failed load leaves the previously selected table and row unchanged.
            Assert.Equal("products", data.SelectedTable);
            Assert.Equal("P1", data.CurrentValues!["code"]);
        }

        private static void Execute(string path, string sql)
        {
            using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path }.ToString());
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }
    }
}
