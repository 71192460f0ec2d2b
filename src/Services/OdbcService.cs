using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Linq;
using System.Text;
using BarcodeLabelMaker.Models;
using Microsoft.Win32;

namespace BarcodeLabelMaker.Services;

/// <summary>
/// Connects to anything that speaks ODBC:
///  • enumerates the DSNs / drivers the machine actually has (HKLM/HKCU ODBC.INI + WOW6432Node),
///  • opens any DSN, or accepts a raw connection string the user types, and
///  • discovers tables generically via the schema API.
/// </summary>
public static class OdbcService
{
    public record DsnInfo(string Name, string Driver, string Scope);

    /// <summary>All DSNs the machine has, across the registry locations ODBC consults.</summary>
    public static List<DsnInfo> ListDsns()
    {
        var list = new List<DsnInfo>();
        // Registry failures are logged per scope, so one unreadable hive still leaves the other's
        // DSNs in the list.
        void Read(RegistryKey root, string scope)
        {
            try
            {
                using var key = root.OpenSubKey(@"Software\ODBC\ODBC.INI\ODBC Data Sources");
                if (key is null) return;
                foreach (var name in key.GetValueNames())
                    list.Add(new DsnInfo(name, key.GetValue(name)?.ToString() ?? "", scope));
            }
            catch (Exception ex) { AppPaths.Log("ListDsns " + scope + ": " + ex.Message); }
        }
        // The user DSNs are read first. A name present in both the User and System scopes appears
        // twice, once per scope.
        Read(Registry.CurrentUser, "User");
        Read(Registry.LocalMachine, "System");

        // 32-bit DSNs registered under WOW6432Node, added unless a DSN of that name is already listed.
        try
        {
            // The 32-bit list is only added when a name is not already present, so a 64-bit or
            // user DSN with the same name hides it.
            using var wow = Registry.LocalMachine.OpenSubKey(@"Software\WOW6432Node\ODBC\ODBC.INI\ODBC Data Sources");
            if (wow is not null)
                foreach (var name in wow.GetValueNames())
                    if (!list.Any(d => d.Name == name))
                        list.Add(new DsnInfo(name, wow.GetValue(name)?.ToString() ?? "", "System (32-bit)"));
        }
        catch { }

        return list.OrderBy(d => d.Name).ToList();
    }

    /// <summary>All installed ODBC drivers (to help build a connection string by hand).</summary>
    public static List<string> ListDrivers()
    {
        var list = new List<string>();
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"Software\ODBC\ODBCINST.INI\ODBC Drivers");
            if (key is not null) list.AddRange(key.GetValueNames());
        }
        catch { }
        return list;
    }

    /// <summary>Assemble the connection string for a settings block: DSN= (or the raw string the
    /// user typed), plus UID and PWD when present.</summary>
    public static string BuildConnectionString(DataSourceSettings s, string password)
    {
        // For the raw kind, a null string becomes empty. The result is then just the UID/PWD
        // pairs.
        string cs = s.Kind == DataSourceKind.OdbcDsn ? "DSN=" + s.Dsn + ";" : s.ConnectionString ?? "";
        // The separator is guaranteed before appending, so UID does not run into the user's last
        // value.
        if (!cs.EndsWith(";")) cs += ";";
        // UID and PWD follow ODBC's quoting rules, so a ';' or brace stays inside the value.
        var sb = new StringBuilder(cs);
        if (!string.IsNullOrEmpty(s.User)) { DbConnectionStringBuilder.AppendKeyValuePair(sb, "UID", s.User, true); sb.Append(';'); }
        if (!string.IsNullOrEmpty(password)) { DbConnectionStringBuilder.AppendKeyValuePair(sb, "PWD", password, true); sb.Append(';'); }
        return sb.ToString();
    }

    /// <summary>Open a connection described by the settings, using the given password.</summary>
    public static OdbcConnection Open(DataSourceSettings s, string password)
    {
        var conn = new OdbcConnection(BuildConnectionString(s, password));
        conn.Open();
        return conn;
    }

    /// <summary>List user tables (and views) via the schema API — no hardcoded catalog per database.</summary>
    public static List<string> ListTables(DataSourceSettings s, string password)
    {
        using var conn = Open(s, password);
        DataTable schema = conn.GetSchema("Tables");
        var names = new List<string>();
        foreach (DataRow row in schema.Rows)
        {
            // Some drivers leave out TABLE_TYPE. All rows are then kept, because no type can match
            // SYSTEM.
            string type   = schema.Columns.Contains("TABLE_TYPE") ? row["TABLE_TYPE"]?.ToString() ?? "" : "";
            if (type.Contains("SYSTEM", StringComparison.OrdinalIgnoreCase)) continue;   // hide the catalog itself
            string? name  = row["TABLE_NAME"]?.ToString();
            if (!string.IsNullOrEmpty(name)) names.Add(name);
        }
        // The same name can come from several schemas or catalogs, so it is listed once. Schema
        // qualifiers are not kept.
        return names.Distinct().OrderBy(n => n).ToList();
    }

    /// <summary>Build the final query: an explicit SQL wins; otherwise SELECT * FROM &lt;table&gt;,
    /// with the filter appended as a WHERE clause.</summary>
    public static string EffectiveSql(DataSourceSettings s)
    {
        string baseQ = !string.IsNullOrWhiteSpace(s.Sql) ? s.Sql.Trim() : "SELECT * FROM " + QuoteIfNeeded(s.Table ?? "");
        // The filter only applies to the table form. With explicit SQL it is ignored, because the
        // user's query may already have its own WHERE.
        if (!string.IsNullOrWhiteSpace(s.Filter) && string.IsNullOrWhiteSpace(s.Sql))
            baseQ = baseQ + " WHERE " + s.Filter.Trim();
        return baseQ;
    }

    /// <summary>Wrap a table name containing spaces in double quotes, unless the user already quoted it.</summary>
    private static string QuoteIfNeeded(string table) =>
        table.Contains(' ') && !table.StartsWith("[") && !table.StartsWith("\"") ? "\"" + table + "\"" : table;

    /// <summary>Run the effective query and return up to <paramref name="limit"/> (or MaxRows) rows,
    /// every value as text.</summary>
    public static DataTable Query(DataSourceSettings s, string password, int? limit = null)
    {
        using var conn = Open(s, password);
        using var cmd  = conn.CreateCommand();
        cmd.CommandText    = EffectiveSql(s);
        // The timeout is in seconds.
        cmd.CommandTimeout = 120;
        using var rdr = cmd.ExecuteReader();

        var result = new DataTable();
        for (int i = 0; i < rdr.FieldCount; i++)
        {
            string name = rdr.GetName(i);
            // DataTable needs unique, non-empty column names. A blank or repeated name becomes its
            // 1-based position, for example the third column becomes Column3.
            if (string.IsNullOrEmpty(name) || result.Columns.Contains(name)) name = $"Column{i + 1}";
            result.Columns.Add(name, typeof(string));
        }
        // An explicit limit overrides MaxRows. A cap of 0 or less returns the columns with no
        // rows.
        int cap = limit ?? s.MaxRows, read = 0;
        while (rdr.Read() && read < cap)
        {
            var row = result.NewRow();
            for (int i = 0; i < rdr.FieldCount; i++)
                // DB NULL becomes an empty string.
                row[i] = rdr.IsDBNull(i) ? "" : Convert.ToString(rdr.GetValue(i)) ?? "";
            result.Rows.Add(row);
            read++;
        }
        return result;
    }
}
