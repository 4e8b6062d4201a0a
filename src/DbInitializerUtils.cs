/*
 * Sets up a new application database and reports every outcome, including exceptions, as a
 * DbActionResult instead of throwing. It opens a server-level connection, stops if a database with
 * the configured name already exists, and creates it empty. It then runs the bundled create script
 * for the engine over a separate connection from ConnectionUtils.GetConnection. In every helper,
 * dbType 1 means PostgreSQL, 2 means MySQL, and any other value means MSSQL.
 */
using System.Text.RegularExpressions;
using Dapper;

namespace GarroVia;

/// <summary>
/// Creates a new database and runs the initialization SQL script.
/// </summary>
internal static class DbInitializerUtils
{
    /// <summary>
    /// Carries the outcome: a Success flag, a localized Summary, and a Details text that may span
    /// several lines.
    /// </summary>
    internal sealed class DbActionResult
    {
        public bool Success { get; set; }
        public string? Summary { get; set; }
        public string? Details { get; set; }
    }

    /// <summary>
    /// Create a new database using settings from AppSettings (after ApplyConfigOverride).
    /// </summary>
    internal static DbActionResult CreateNewDatabase(AppSettings settings)
    {
        var result = new DbActionResult();

        if (string.IsNullOrWhiteSpace(settings.baseSQL))
        {
            result.Success = false;
            result.Summary = LocaleManager._("Database name is not specified");
            result.Details = LocaleManager._("Fill in the 'Database' field and try again.");
            return result;
        }

        try
        {
            // The system connection is disposed before the script runs, so creation and script use
            // two different connections.
            using (var systemConn = GetSystemConnection(settings))
            {
                systemConn.Open();

                if (DatabaseExists(systemConn, settings))
                {
                    result.Success = false;
                    result.Summary = LocaleManager._("Database already exists");
                    result.Details = LocaleManager._("Database name:") + " " + settings.baseSQL;
                    return result;
                }

                CreateEmptyDatabase(systemConn, settings);
            }
            // If this throws, the empty database created just above is left in place and the catch
            // only reports the error.
            RunMigrationScripts(settings);

            result.Success = true;
            result.Summary = LocaleManager._("Database created successfully");
            // For example, dbType 1, server db1 and database shop give three lines: DB Type:
            // PostgreSQL, Server: db1, Database: shop, with the labels localized.
            result.Details = LocaleManager._("DB Type:") + " " + GetDbTypeName(settings.dbType) + Environment.NewLine +
                             LocaleManager._("Server:") + " " + settings.serverSQL + Environment.NewLine +
                             LocaleManager._("Database:") + " " + settings.baseSQL;
            return result;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Summary = LocaleManager._("Error while creating database");
            result.Details = LocaleManager._(ex.Message);
            return result;
        }
    }

    // ── Private helpers ──────────────────────────────────────────────────

    private static bool DatabaseExists(System.Data.Common.DbConnection conn, AppSettings settings)
    {
        string checkSql = settings.dbType switch
        {
            2 => "SELECT SCHEMA_NAME FROM INFORMATION_SCHEMA.SCHEMATA WHERE SCHEMA_NAME = @name",
            1 => "SELECT 1 FROM pg_database WHERE datname = @name",
            _ => "SELECT database_id FROM sys.databases WHERE name = @name",
        };
        // The quoted CREATE DATABASE keeps the name's case, so PostgreSQL is asked for it as given.
        var name = settings.baseSQL;
        if (settings.dbType == 2)
        {
            // MySQL's query returns the schema name as text, so a string is read. The other
            // queries select a number, read as a nullable int, and no matching row gives null.
            return conn.ExecuteScalar<string>(checkSql, new { name }) is not null;
        }
        var exists = conn.ExecuteScalar<int?>(checkSql, new { name }) is not null;
        return exists;
    }

    private static void CreateEmptyDatabase(System.Data.Common.DbConnection conn, AppSettings settings)
    {
        // The database name cannot be a parameter here, so each engine's closing quote character
        // is doubled inside it. For example, the MSSQL name a]b becomes [a]]b].
        string sql = settings.dbType switch
        {
            2 => $"CREATE DATABASE `{settings.baseSQL.Replace("`", "``")}`",
            1 => $"CREATE DATABASE \"{settings.baseSQL.Replace("\"", "\"\"")}\"",
            _ => $"CREATE DATABASE [{settings.baseSQL.Replace("]", "]]")}]",
        };
        conn.Execute(sql);
    }

    private static string RunMigrationScripts(AppSettings settings)
    {
        var prefix = settings.dbType switch
        {
            1 => "postgres",
            2 => "mysql",
            _ => "mssql",
        };
        // For example, dbType 1 reads SQL/create_postgres.sql under the application base
        // directory.
        var scriptFileName = $"create_{prefix}.sql";
        var scriptPath = Path.Combine(AppContext.BaseDirectory, "SQL", scriptFileName);
        if (!File.Exists(scriptPath))
        {
            throw new FileNotFoundException(LocaleManager._("SQL initialization file not found: {0}", scriptPath));
        }
        var sql = File.ReadAllText(scriptPath);
        using var conn = ConnectionUtils.GetConnection(settings);
        conn.Open();
        if (prefix == "mssql")
        {
            // MSSQL scripts are split on lines holding only GO, matched case-insensitively, and
            // each piece runs as its own batch. Blank pieces, such as the one after a trailing GO,
            // are skipped.
            foreach (var batch in Regex.Split(sql, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(batch))
                    conn.Execute(batch);
            }
        }
        else if (!string.IsNullOrWhiteSpace(sql))
        {
            // Other engines receive the whole script in one Execute call.
            conn.Execute(sql);
        }
        return scriptPath;
    }

    // ── Connection helpers ───────────────────────────────────────────────

    private static System.Data.Common.DbConnection GetSystemConnection(AppSettings settings)
    {
        var connStr = ConnectionUtils.GetSystemConnectionString(settings);
        // Picks the provider class by dbType using the same mapping as the other switches.
        return settings.dbType switch
        {
            1 => new Npgsql.NpgsqlConnection(connStr),
            2 => new MySql.Data.MySqlClient.MySqlConnection(connStr),
            _ => new Microsoft.Data.SqlClient.SqlConnection(connStr),
        };
    }

    private static string GetDbTypeName(int dbType) => dbType switch
    {
        1 => "PostgreSQL",
        2 => "MySQL",
        _ => "MSSQL",
    };
}
