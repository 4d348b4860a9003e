using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Mono.Data.Sqlite;

namespace BravaRex.Common.Database
{
    /// <summary>
    /// Stores objects in a database file, one row per object: a table is named by the caller and
    /// its columns are T's public read/write properties of simple type, enums as their numbers
    /// (lists are skipped). Tables and columns are made when first used. The file is SQLite; a
    /// file that is not (an older SQL Server Compact database) reads as empty and IsOldDatabase is
    /// set, so the caller can recreate it. Values always go in as parameters.
    /// </summary>
    public class SqlCompactAdapter : IDisposable
    {
        private static readonly byte[] SqliteHeader = Encoding.ASCII.GetBytes("SQLite format 3\0");

        /// <summary>
        /// Properties left out of every table, per type, as RemoveProperties set them.
        /// </summary>
        private static readonly Dictionary<Type, HashSet<string>> removedProperties = new Dictionary<Type, HashSet<string>>();

        private SqliteConnection connection;

        public SqlCompactAdapter(string path, bool createIfMissing)
        {
            IsOldDatabase = File.Exists(path) && !HasSqliteHeader(path);
            Open(IsOldDatabase ? ":memory:" : path, createIfMissing);
        }

        public bool IsOldDatabase { get; private set; }

        /// <summary>
        /// Replaces the file at path with an empty database and works on it from now on.
        /// </summary>
        public bool CreateDatabase(string path)
        {
            connection.Dispose();
            File.Delete(path);
            Open(path, true);
            return true;
        }

        /// <summary>
        /// Later reads and writes of T, through any adapter, leave these properties out.
        /// </summary>
        public void RemoveProperties<T>(string[] names)
        {
            lock (removedProperties)
            {
                if (!removedProperties.TryGetValue(typeof(T), out HashSet<string> removed))
                {
                    removedProperties[typeof(T)] = removed = new HashSet<string>();
                }

                removed.UnionWith(names);
            }
        }

        public void AddMissingColumnsInTable<T>(string table)
        {
            EnsureTable<T>(table);
        }

        public List<T> Retrieve<T>(string table) where T : new()
        {
            return Select<T>(table, new string[0]);
        }

        /// <summary>
        /// The rows whose columns equal the values, in the same order.
        /// </summary>
        public List<T> Select<T>(string table, string[] columns, params object[] values) where T : new()
        {
            EnsureTable<T>(table);
            List<T> items = new List<T>();
            Dictionary<string, PropertyInfo> properties = Columns<T>().ToDictionary(p => p.Name);
            using (SqliteCommand command = Command("SELECT * FROM " + Quote(table) + Where(columns), values))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    T item = new T();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        if (properties.TryGetValue(reader.GetName(i), out PropertyInfo property) && !reader.IsDBNull(i))
                        {
                            property.SetValue(item, ToPropertyType(reader.GetValue(i), property.PropertyType));
                        }
                    }

                    items.Add(item);
                }
            }

            return items;
        }

        public void Insert<T>(T item, string table)
        {
            Insert(new List<T> { item }, table);
        }

        public void Insert<T>(List<T> items, string table)
        {
            EnsureTable<T>(table);
            List<PropertyInfo> properties = Columns<T>();
            string sql = "INSERT INTO " + Quote(table) + " (" + string.Join(", ", properties.Select(p => Quote(p.Name))) +
                         ") VALUES (" + string.Join(", ", properties.Select((p, i) => "@p" + i)) + ")";
            foreach (T item in items)
            {
                Execute(sql, properties.Select(p => p.GetValue(item)).ToArray());
            }
        }

        /// <summary>
        /// Makes the table hold exactly these items (none for null).
        /// </summary>
        public void Store<T>(List<T> items, string table)
        {
            EnsureTable<T>(table);
            Execute("DELETE FROM " + Quote(table));
            Insert(items ?? new List<T>(), table);
        }

        /// <summary>
        /// Writes each item over the row with the same keyColumn value.
        /// </summary>
        public void Update<T>(List<T> items, string table, string keyColumn)
        {
            EnsureTable<T>(table);
            List<PropertyInfo> properties = Columns<T>().Where(p => p.Name != keyColumn).ToList();
            PropertyInfo key = typeof(T).GetProperty(keyColumn);
            string sql = "UPDATE " + Quote(table) + " SET " + string.Join(", ", properties.Select((p, i) => Quote(p.Name) + " = @p" + i)) +
                         " WHERE " + Quote(keyColumn) + " = @p" + properties.Count;
            foreach (T item in items)
            {
                Execute(sql, properties.Select(p => p.GetValue(item)).Concat(new[] { key.GetValue(item) }).ToArray());
            }
        }

        public void Delete<T>(string table, string column, object value)
        {
            EnsureTable<T>(table);
            Execute("DELETE FROM " + Quote(table) + Where(new[] { column }), value);
        }

        public void Dispose()
        {
            connection.Dispose();
        }

        private static bool HasSqliteHeader(string path)
        {
            byte[] header = new byte[SqliteHeader.Length];
            using (FileStream file = File.OpenRead(path))
            {
                return file.Length == 0 || (file.Read(header, 0, header.Length) == header.Length && header.SequenceEqual(SqliteHeader));
            }
        }

        private static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        private static string Where(string[] columns)
        {
            return columns.Length == 0 ? string.Empty : " WHERE " + string.Join(" AND ", columns.Select((c, i) => Quote(c) + " = @p" + i));
        }

        private static List<PropertyInfo> Columns<T>()
        {
            lock (removedProperties)
            {
                removedProperties.TryGetValue(typeof(T), out HashSet<string> removed);
                return typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                                .Where(p => p.CanRead && p.CanWrite && ColumnType(p.PropertyType) != null && (removed == null || !removed.Contains(p.Name)))
                                .ToList();
            }
        }

        /// <summary>
        /// The declared type of a column; null for a property that is not stored.
        /// </summary>
        private static string ColumnType(Type type)
        {
            if (type == typeof(Guid))
            {
                return "GUID";
            }

            if (type == typeof(DateTime))
            {
                return "DATETIME";
            }

            if (type == typeof(bool))
            {
                return "BIT";
            }

            if (type == typeof(int) || type == typeof(uint) || type.IsEnum)
            {
                return "INTEGER";
            }

            if (type == typeof(decimal))
            {
                return "NUMERIC";
            }

            return type == typeof(string) ? "TEXT" : null;
        }

        private static object ToPropertyType(object value, Type type)
        {
            if (type == typeof(Guid) && !(value is Guid))
            {
                return value is byte[] bytes ? new Guid(bytes) : Guid.Parse(value.ToString());
            }

            if (type.IsEnum)
            {
                return Enum.ToObject(type, value);
            }

            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        private void Open(string path, bool createIfMissing)
        {
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder { DataSource = path, FailIfMissing = !createIfMissing };
            connection = new SqliteConnection(builder.ConnectionString);
            connection.Open();
        }

        /// <summary>
        /// Creates the table when it is missing and adds the columns it lacks.
        /// </summary>
        private void EnsureTable<T>(string table)
        {
            List<PropertyInfo> properties = Columns<T>();
            Execute("CREATE TABLE IF NOT EXISTS " + Quote(table) + " (" +
                    string.Join(", ", properties.Select(p => Quote(p.Name) + " " + ColumnType(p.PropertyType))) + ")");
            HashSet<string> existing = new HashSet<string>();
            using (SqliteCommand command = Command("PRAGMA table_info(" + Quote(table) + ")"))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    existing.Add(reader["name"].ToString());
                }
            }

            foreach (PropertyInfo property in properties.Where(p => !existing.Contains(p.Name)))
            {
                Execute("ALTER TABLE " + Quote(table) + " ADD COLUMN " + Quote(property.Name) + " " + ColumnType(property.PropertyType));
            }
        }

        private void Execute(string sql, params object[] values)
        {
            using (SqliteCommand command = Command(sql, values))
            {
                command.ExecuteNonQuery();
            }
        }

        private SqliteCommand Command(string sql, params object[] values)
        {
            SqliteCommand command = new SqliteCommand(sql, connection);
            for (int i = 0; i < values.Length; i++)
            {
                command.Parameters.Add(new SqliteParameter("@p" + i, values[i] ?? DBNull.Value));
            }

            return command;
        }
    }
}
