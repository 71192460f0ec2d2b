/*
 * The constructor creates a table whose name contains a space and fills it with three rows, one of
 * them with a NULL note. The facts list tables and query rows through OdbcService, while the
 * theories check EffectiveSql and BuildConnectionString without a database. Dispose deletes the
 * file.
 */
using System.Data.Odbc;
using BarcodeLabelMaker.Models;
using BarcodeLabelMaker.Services;
using Xunit;

namespace BarcodeLabelMaker.Tests;

/// <summary>Runs against the SQLite3 ODBC driver (unixODBC) on a temporary database file.</summary>
public class OdbcTests : IDisposable
{
    /// <summary>
    /// A GUID in "N" format gives each test instance its own database file.
    /// </summary>
    readonly string _file = Path.Combine(Path.GetTempPath(), $"blm-{Guid.NewGuid():N}.db");
    readonly DataSourceSettings _settings;

    public OdbcTests()
    {
        _settings = new DataSourceSettings { Kind = DataSourceKind.OdbcConnectionString, ConnectionString = "Driver=SQLite3;Database=" + _file, Table = "stock items" };
        using var conn = OdbcService.Open(_settings, "");
        new OdbcCommand("CREATE TABLE \"stock items\" (sku TEXT, qty INTEGER, note TEXT)", conn).ExecuteNonQuery();
        foreach (var (sku, qty, note) in new[] { ("A1", 5, "first"), ("B2", 7, null), ("C3", 9, "third") })
        {
            // ODBC parameters are positional: the ? markers take their values in the order added,
            // not by name.
            var insert = new OdbcCommand("INSERT INTO \"stock items\" VALUES (?, ?, ?)", conn);
            insert.Parameters.AddWithValue("sku", sku);
            insert.Parameters.AddWithValue("qty", qty);
            // A null must go in as DBNull.Value for the row to hold SQL NULL.
            insert.Parameters.AddWithValue("note", (object?)note ?? DBNull.Value);
            insert.ExecuteNonQuery();
        }
    }

    public void Dispose() => File.Delete(_file);

    [Fact]
    public void TablesAndRowsComeBackAsText()
    {
        Assert.Contains("stock items", OdbcService.ListTables(_settings, ""));

        var all = OdbcService.Query(_settings, "");
        Assert.Equal(new[] { "sku", "qty", "note" }, all.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
        // Every value comes back as text: qty 7 as "7" and the NULL note as an empty string.
        Assert.Equal(new object[] { "B2", "7", "" }, all.Rows[1].ItemArray);

        _settings.MaxRows = 2;
        Assert.Equal(2, OdbcService.Query(_settings, "").Rows.Count);
        // MaxRows caps the query at 2 rows, and the explicit limit of 1 gives one row.
        Assert.Single(OdbcService.Query(_settings, "", 1).Rows);

        // Sql replaces the table; a duplicate name and an empty one become Column2 and Column3,
        // numbered by position.
        _settings.Sql = "SELECT sku, qty AS sku, '' AS \"\" FROM \"stock items\"";
        var named = OdbcService.Query(_settings, "");
        Assert.Equal(new[] { "sku", "Column2", "Column3" }, named.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
    }

    /// <summary>
    /// Sql wins once trimmed and drops the filter. A table name with a space is double-quoted
    /// unless already bracketed, and the filter is trimmed and added as WHERE.
    /// </summary>
    [Theory]
    [InlineData("items", null, null, "SELECT * FROM items")]
    [InlineData("stock items", null, "qty > 5 ", "SELECT * FROM \"stock items\" WHERE qty > 5")]
    [InlineData("[stock items]", null, null, "SELECT * FROM [stock items]")]
    [InlineData("items", " SELECT sku FROM items ", "qty > 5", "SELECT sku FROM items")]
    public void EffectiveSqlPrefersSqlAndFiltersTheTable(string table, string? sql, string? filter, string expected) =>
        Assert.Equal(expected, OdbcService.EffectiveSql(new DataSourceSettings { Table = table, Sql = sql, Filter = filter }));

    /// <summary>
    /// A missing trailing semicolon is added, an empty user or password is left out, and values
    /// containing ; or } are braced with } doubled.
    /// </summary>
    [Theory]
    [InlineData(DataSourceKind.OdbcDsn, "Labels", null, "", "", "DSN=Labels;")]
    [InlineData(DataSourceKind.OdbcConnectionString, null, "Driver=X;Database=y", "me", "pw", "Driver=X;Database=y;UID=me;PWD=pw;")]
    [InlineData(DataSourceKind.OdbcConnectionString, null, "Driver=X;", "", "pw", "Driver=X;PWD=pw;")]
    [InlineData(DataSourceKind.OdbcDsn, "Labels", null, "me;x", "p}w;", "DSN=Labels;UID={me;x};PWD={p}}w;};")]
    public void ConnectionStringsGainSeparatorUserAndPassword(DataSourceKind kind, string? dsn, string? cs, string user, string pw, string expected) =>
        Assert.Equal(expected, OdbcService.BuildConnectionString(new DataSourceSettings { Kind = kind, Dsn = dsn, ConnectionString = cs, User = user }, pw));
}
