/*
 * Stand-in for EF Core's SQL Server provider (Microsoft.EntityFrameworkCore.SqlServer), because SQL
 * Server does not run on these machines. UseSqlServer opens a SQLite database file named after the
 * connection string's initial catalog (IADB.db for IADB), in the folder that the environment
 * variable SQLSERVER_STANDIN_DIR names, or in the current folder when it is unset. Like the real
 * provider, it brings Microsoft.Data.SqlClient along.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Microsoft.EntityFrameworkCore;

public static class SqlServerDbContextOptionsExtensions
{
    public static DbContextOptionsBuilder UseSqlServer(this DbContextOptionsBuilder optionsBuilder, string connectionString)
    {
        var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
        var catalog = builder.TryGetValue("initial catalog", out var name) || builder.TryGetValue("database", out name) ? (string)name : "master";
        var folder = Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_DIR");
        var file = Path.Combine(string.IsNullOrEmpty(folder) ? Environment.CurrentDirectory : folder, catalog + ".db");
        return optionsBuilder.UseSqlite(new SqliteConnectionStringBuilder { DataSource = file }.ToString());
    }
}
