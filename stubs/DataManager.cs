// Host stand-in: the host's data layer, over one SQLite database whatever connection name is asked for.
// SQL runs as given, but for SQL Server's "select top N", which becomes "limit N".
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using OBRIVIA.Utilities.General;

namespace OBRIVIA.Data
{
    public class Connector
    {
        public DbParameter GetDbParameter(string name, DbType type, int size) => new SqliteParameter(name, null) { DbType = type, Size = size };
    }

    public class DataManager
    {
        static readonly Regex Top = new Regex(@"^\s*select\s+top\s+(\d+)\s+(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static string connectionString;

        public readonly Connector _connector = new Connector();

        public DataManager(string connectionName, bool autoClose = true) { }

        public Exception LastException { get; private set; }

        // Opens the database file; a new one is made from the host's tables and the plug-in's schema.
        public static void Open(string file)
        {
            bool isNew = !File.Exists(file);
            connectionString = new SqliteConnectionStringBuilder { DataSource = file }.ToString();
            if (isNew)
            {
                foreach (string script in new[] { "Host.sql", "Schema.sql" })
                {
                    Run(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, script)), null, command => command.ExecuteNonQuery());
                }
            }
        }

        public object GetValue(string sql, List<DbParameter> parameters = null)
        {
            DataTable table = Query(sql, parameters?.Select(p => new KeyValuePair<string, object>(p.ParameterName, p.Value)));
            return table.Rows.Count == 0 ? null : table.Rows[0][0];
        }

        // A procedure is a view of its name whose INSTEAD OF INSERT trigger does the work.
        public bool ExecuteStored(string name, BaseCollection parameters)
        {
            try
            {
                Insert(name, parameters, null);
                return true;
            }
            catch (Exception ex)
            {
                LastException = ex;
                return false;
            }
        }

        public bool ExecuteStoredResult(string name, BaseCollection parameters, ref DataTable table)
        {
            try
            {
                table = Query("select * from [" + name + "]", null);
                return true;
            }
            catch (Exception ex)
            {
                LastException = ex;
                return false;
            }
        }

        // Every call opens its own connection, so there is nothing to close.
        public void Close() { }

        internal static DataTable Insert(string table, IEnumerable<KeyValuePair<string, object>> values, string returning)
        {
            var set = values.ToList();
            return Query("insert into [" + table + "] (" + string.Join(", ", set.Select(v => "[" + v.Key + "]")) + ") values ("
                         + string.Join(", ", set.Select((v, i) => "$p" + i)) + ")" + (returning == null ? "" : " returning " + returning),
                         set.Select((v, i) => new KeyValuePair<string, object>("$p" + i, v.Value)));
        }

        // Integers come back as int, columns declared bit as bool.
        internal static DataTable Query(string sql, IEnumerable<KeyValuePair<string, object>> parameters)
        {
            return Run(sql, parameters, command =>
            {
                using var reader = command.ExecuteReader();
                var table = new DataTable();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    table.Columns.Add(reader.GetName(i), typeof(object));
                }
                while (reader.Read())
                {
                    table.Rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => Read(reader, i)).ToArray());
                }
                return table;
            });
        }

        static object Read(SqliteDataReader reader, int i)
        {
            if (reader.IsDBNull(i))
            {
                return DBNull.Value;
            }
            object value = reader.GetValue(i);
            if (reader.GetDataTypeName(i).Equals("bit", StringComparison.OrdinalIgnoreCase))
            {
                return Convert.ToInt64(value) != 0;
            }
            return value is long number && number >= int.MinValue && number <= int.MaxValue ? (int)number : value;
        }

        static T Run<T>(string sql, IEnumerable<KeyValuePair<string, object>> parameters, Func<SqliteCommand, T> run)
        {
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = Top.Replace(sql, "select $2 limit $1");
            foreach (var parameter in parameters ?? Enumerable.Empty<KeyValuePair<string, object>>())
            {
                command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
            }
            return run(command);
        }
    }
}
