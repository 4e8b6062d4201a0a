// Stand-in for the Dapper.Contrib package, which the NuGet registry here does not serve.
// Written on Dapper with only the attributes and IDbConnection extensions that GarroVia calls:
// Get<T>, Insert<T> (returns the new key) and Update<T>, the table named by [Table] and the key
// by [Key] or else by the property named id.
using System.Data;
using System.Reflection;
using Dapper;

namespace Dapper.Contrib.Extensions
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute : Attribute
    {
        public TableAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class KeyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class WriteAttribute : Attribute
    {
        public WriteAttribute(bool write)
        {
            Write = write;
        }

        public bool Write { get; }
    }

    public static class SqlMapperExtensions
    {
        public static T Get<T>(this IDbConnection connection, object id, IDbTransaction? transaction = null) where T : class
        {
            string sql = "select * from " + TableName(typeof(T)) + " where " + KeyProperty(typeof(T)).Name + " = @id";
            return connection.QueryFirstOrDefault<T>(sql, new { id }, transaction);
        }

        public static long Insert<T>(this IDbConnection connection, T entity, IDbTransaction? transaction = null) where T : class
        {
            PropertyInfo key = KeyProperty(typeof(T));
            List<string> columns = WritableColumns(typeof(T), key);
            string sql = "insert into " + TableName(typeof(T)) + " (" + string.Join(", ", columns) + ") values (" +
                         string.Join(", ", columns.Select(c => "@" + c)) + ")";

            string providerName = connection.GetType().Name;
            if (providerName.StartsWith("Npgsql", StringComparison.Ordinal))
            {
                sql += " returning " + key.Name;
            }
            else if (providerName.StartsWith("MySql", StringComparison.Ordinal))
            {
                sql += "; select LAST_INSERT_ID()";
            }
            else
            {
                sql += "; select cast(SCOPE_IDENTITY() as bigint)";
            }

            // The new key is only returned here; Dapper.Contrib also writes it back to the
            // entity's key property.
            return connection.ExecuteScalar<long>(sql, entity, transaction);
        }

        public static bool Update<T>(this IDbConnection connection, T entity, IDbTransaction? transaction = null) where T : class
        {
            PropertyInfo key = KeyProperty(typeof(T));
            List<string> columns = WritableColumns(typeof(T), key);
            string sql = "update " + TableName(typeof(T)) + " set " + string.Join(", ", columns.Select(c => c + " = @" + c)) +
                         " where " + key.Name + " = @" + key.Name;
            return connection.Execute(sql, entity, transaction) > 0;
        }

        private static string TableName(Type type)
        {
            // Without [Table] the bare type name is used here, whereas Dapper.Contrib appends an s
            // to it.
            return type.GetCustomAttribute<TableAttribute>()?.Name ?? type.Name;
        }

        private static PropertyInfo KeyProperty(Type type)
        {
            PropertyInfo[] properties = type.GetProperties();
            return properties.FirstOrDefault(p => p.GetCustomAttribute<KeyAttribute>() != null)
                ?? properties.FirstOrDefault(p => string.Equals(p.Name, "id", StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("No key property on " + type.Name);
        }

        private static List<string> WritableColumns(Type type, PropertyInfo key)
        {
            return type.GetProperties()
                .Where(p => p != key && p.CanRead && p.CanWrite && (p.GetCustomAttribute<WriteAttribute>()?.Write ?? true))
                .Select(p => p.Name)
                .ToList();
        }
    }
}
