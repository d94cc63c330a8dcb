// Host stand-in: one record of a table, as the host hands it to a plug-in, kept in the stand-in's database.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using OBRIVIA.Data;
using OBRIVIA.Reporting;
using OBRIVIA.Security;
using OBRIVIA.Utilities.General;

namespace OBRIVIA.Objects.Settings
{
    public class ObjectSettings
    {
        public enum eUpdateType { Standard }
    }
}

namespace OBRIVIA.Objects
{
    using OBRIVIA.Objects.Settings;

    public class EntityObject
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        readonly string key, query;
        readonly List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();

        // "what" is a whole select, a where clause or the value of the table's key; blank gives a new record.
        public EntityObject(string name, string what, ConfToken token)
        {
            Name = name;
            DataManager = new DataManager(name);
            DataTable columns = DataManager.Query("select name, pk from pragma_table_info($table)", new[] { new KeyValuePair<string, object>("$table", name) });
            foreach (DataRow column in columns.Rows)
            {
                values[(string)column["name"]] = DBNull.Value;
            }
            key = columns.Rows.Cast<DataRow>().Where(c => (int)c["pk"] == 1).Select(c => (string)c["name"]).FirstOrDefault();
            query = "select * from [" + name + "]";
            IsNew = true;
            if (Util.IsBlank(what))
            {
                return;
            }
            if (what.TrimStart().StartsWith("select", StringComparison.OrdinalIgnoreCase))
            {
                query = Where = what;
            }
            else if (what.IndexOfAny("=<> ".ToCharArray()) >= 0)
            {
                Where = what;
                query += " where " + what;
            }
            else
            {
                query += " where [" + key + "] = $key";
                parameters.Add(new KeyValuePair<string, object>("$key", what));
            }
            DataTable found = DataManager.Query(query, parameters);
            if (found.Rows.Count > 0)
            {
                Load(found);
            }
            else if (Where == null)
            {
                values[key] = what;
            }
        }

        public string Name { get; }

        public string TableName => Name;

        public string Where { get; }

        public bool IsNew { get; private set; }

        // The host's insert privilege for the signed-in user, set by the host's part.
        public bool CanInsert { get; set; }

        public Exception LastException { get; private set; }

        public DataManager DataManager { get; }

        public object this[string column]
        {
            get => values.TryGetValue(column, out object value) ? value : throw new ArgumentException("No column " + column + " in " + Name);
            set => values[column] = value ?? DBNull.Value;
        }

        public bool InsertProcess(string tableName, ObjectSettings.eUpdateType updateType, bool reload = false)
        {
            try
            {
                Load(DataManager.Insert(tableName, values.Where(v => v.Value != DBNull.Value), "*"));
                return true;
            }
            catch (Exception ex)
            {
                LastException = ex;
                return false;
            }
        }

        public bool Update(bool insertNew = false)
        {
            if (IsNew)
            {
                if (insertNew)
                {
                    return InsertProcess(Name, ObjectSettings.eUpdateType.Standard);
                }
                LastException = new InvalidOperationException("No record of " + Name + " to update");
                return false;
            }
            try
            {
                var set = values.ToList();
                DataManager.Query("update [" + Name + "] set " + string.Join(", ", set.Select((v, i) => "[" + v.Key + "] = $p" + i)) + " where [" + key + "] = $key",
                                  set.Select((v, i) => new KeyValuePair<string, object>("$p" + i, v.Value)).Append(new KeyValuePair<string, object>("$key", values[key])));
                return true;
            }
            catch (Exception ex)
            {
                LastException = ex;
                return false;
            }
        }

        public DataTable GetDataView(string filter, int start, int count)
        {
            return DataManager.Query("select * from (" + query + ") where " + filter + " limit $count offset $start",
                                     parameters.Concat(new Dictionary<string, object> { ["$count"] = count, ["$start"] = start }));
        }

        // Stands in for the host's report renderer: the "document" names the report and the record.
        public Stream GetCrystalReportDocumentStream(string reportName, string selection, eReportModes mode)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes("%PDF-1.4 stand-in report " + reportName + " of " + Name + " " + Where));
        }

        void Load(DataTable found)
        {
            values.Clear();
            foreach (DataColumn column in found.Columns)
            {
                values[column.ColumnName] = found.Rows[0][column];
            }
            IsNew = false;
        }
    }
}
