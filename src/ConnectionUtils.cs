/*
 * Builds ADO.NET connections and connection strings for one of three database engines, chosen by
 * the integer settings.dbType: 1 selects PostgreSQL through Npgsql, 2 selects MySQL, and any other
 * value falls through to SQL Server. GetConnectionString is the single place that turns
 * AppSettings into a provider-specific string. GetConnection and GetSystemConnectionString both
 * start from it, so a change there reaches all of them. GetLogSql gives a one-line description of
 * the target for logs and leaves credentials out.
 */
using Microsoft.Data.SqlClient;
using MySql.Data.MySqlClient;
using Npgsql;
using System.Data.Common;

namespace GarroVia
{
    internal static class ConnectionUtils
    {
        /// <summary>
        /// Returns a new connection that is not yet open, so the caller must open and dispose it.
        /// Any dbType other than 1 or 2, for example 0 or 5, gets a SqlConnection.
        /// </summary>
        public static DbConnection GetConnection(AppSettings settings)
        {
            string str = GetConnectionString(settings);
            if (settings.dbType == 1)
            {
                return new NpgsqlConnection(str);
            }
            if (settings.dbType == 2)
            {
                return new MySqlConnection(str);
            }
            return new SqlConnection(str);
        }

        /// <summary>
        /// Reuses the full connection string, keeping host, port and credentials, and swaps only
        /// the database for a server-level one. That is "postgres" for PostgreSQL, no database for
        /// MySQL and "master" for SQL Server, so connecting does not need settings.baseSQL to
        /// exist.
        /// </summary>
        public static string GetSystemConnectionString(AppSettings settings)
        {
            if (settings.dbType == 1)
            {
                var builder = new NpgsqlConnectionStringBuilder(GetConnectionString(settings));
                builder.Database = "postgres";
                return builder.ConnectionString;
            }
            if (settings.dbType == 2)
            {
                var builder = new MySqlConnectionStringBuilder(GetConnectionString(settings));
                builder.Database = string.Empty;
                return builder.ConnectionString;
            }
            var masterBuilder = new SqlConnectionStringBuilder(GetConnectionString(settings));
            masterBuilder.InitialCatalog = "master";
            return masterBuilder.ConnectionString;
        }

        public static string GetConnectionString(AppSettings settings)
        {
            if (settings.dbType == 1)
            {
                var builder = new NpgsqlConnectionStringBuilder();
                builder.Host = settings.serverSQL;
                // A portSQL of 0 or less counts as unset and leaves the provider's default port in
                // place.
                if (settings.portSQL > 0)
                {
                    builder.Port = settings.portSQL;
                }
                builder.Database = settings.baseSQL;
                builder.Username = settings.userSQL;
                builder.Password = settings.passwordSQL;
                return builder.ConnectionString;
            }

            if (settings.dbType == 2)
            {
                var builder = new MySqlConnectionStringBuilder();
                builder.Server = settings.serverSQL;
                if (settings.portSQL > 0)
                {
                    // The check above guarantees portSQL is positive here, so the cast to uint
                    // cannot wrap a negative value.
                    builder.Port = (uint)settings.portSQL;
                }
                builder.Database = settings.baseSQL;
                builder.UserID = settings.userSQL;
                builder.Password = settings.passwordSQL;
                // AllowUserVariables lets SQL text use @name session variables without the driver
                // treating them as missing parameters. utf8mb4 selects full four-byte UTF-8.
                builder.AllowUserVariables = true;
                builder.CharacterSet = "utf8mb4";
                return builder.ConnectionString;
            }

            // This branch never reads portSQL, so a non-default SQL Server port has to be given
            // inside serverSQL. IntegratedSecurity follows WindowsAuthentication, while user and
            // password are set either way. Encrypt with TrustServerCertificate false requires a
            // server certificate that validates.
            var connectionStringBuilder = new SqlConnectionStringBuilder()
            {
                DataSource = settings.serverSQL,
                InitialCatalog = settings.baseSQL,
                IntegratedSecurity = settings.WindowsAuthentication,
                UserID = settings.userSQL,
                Password = settings.passwordSQL,
                Encrypt = true,
                TrustServerCertificate = false
            };

            return connectionStringBuilder.ConnectionString;
        }

        public static bool IsPostgreSql(AppSettings settings)
        {
            return settings.dbType == 1;
        }

        public static bool IsMySql(AppSettings settings)
        {
            return settings.dbType == 2;
        }

        /// <summary>
        /// Produces "engine: server:port db: name" without the password. The port is printed even
        /// when it is 0 or not used, so dbType 1 with server "h", port 0 and base "b" gives
        /// "PostgreSQL: h:0 db: b".
        /// </summary>
        public static string GetLogSql(AppSettings settings)
        {
            if (settings.dbType == 1)
            {
                return "PostgreSQL: " + settings.serverSQL + ":" + settings.portSQL.ToString() + " db: " + settings.baseSQL;
            }

            if (settings.dbType == 2)
            {
                return "MySQL: " + settings.serverSQL + ":" + settings.portSQL.ToString() + " db: " + settings.baseSQL;
            }

            return "MSSQL: " + settings.serverSQL + ":" + settings.portSQL.ToString() + " db: " + settings.baseSQL;
        }
    }
}
