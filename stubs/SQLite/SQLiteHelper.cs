// Stand-in for the maker's SQLite library, which no registry serves: only the members this project
// calls, on Microsoft.Data.Sqlite.
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace SQLite
{
    public class SQLiteHelper
    {
        readonly string connectionString;
        readonly object tranLocker = new object();
        Task lastTran = Task.CompletedTask;

        public SQLiteHelper(string dbPath)
        {
            connectionString = new SqliteConnectionStringBuilder { DataSource = System.IO.Path.GetFullPath(dbPath), Pooling = false }.ToString();
        }

        /// <summary>
        /// The properties of a row class that are columns, in their PropertyIndex order.
        /// </summary>
        public static PropertyInfo[] GetColumns(Type type)
        {
            return type.GetProperties()
                .Where(p => p.GetCustomAttribute<PropertyIndexAttribute>() != null)
                .OrderBy(p => p.GetCustomAttribute<PropertyIndexAttribute>().Index)
                .ToArray();
        }

        public static string GetTableName(Type type)
        {
            return type.GetCustomAttribute<TableAttribute>()?.Name ?? type.Name;
        }

        public static string GetInsertCommandText(object obj)
        {
            var columns = GetColumns(obj.GetType());
            return "INSERT INTO " + GetTableName(obj.GetType())
                + " (" + string.Join(",", columns.Select(c => "[" + c.Name + "]")) + ")"
                + " VALUES (" + string.Join(",", columns.Select(c => SQLiteFieldTypeExtern.ToStringOfSQLiteFieldType(c.GetValue(obj)))) + ")";
        }

        public static string GetUpdateCommandText(object obj, string condition)
        {
            var columns = GetColumns(obj.GetType());
            return "UPDATE " + GetTableName(obj.GetType())
                + " SET " + string.Join(",", columns.Select(c => "[" + c.Name + "]=" + SQLiteFieldTypeExtern.ToStringOfSQLiteFieldType(c.GetValue(obj))))
                + " " + condition;
        }

        /// <summary>
        /// Rows to objects: each column sets the property of its name, converted to the property's
        /// type; DBNull leaves the default.
        /// </summary>
        public static List<T> ToObjs<T>(DataTable dataTable) where T : new()
        {
            var list = new List<T>();
            foreach (DataRow row in dataTable.Rows)
            {
                T obj = new T();
                foreach (DataColumn column in dataTable.Columns)
                {
                    PropertyInfo property = typeof(T).GetProperty(column.ColumnName);
                    object value = row[column];
                    if (property == null || !property.CanWrite || value == DBNull.Value)
                        continue;
                    property.SetValue(obj, ConvertTo(value, property.PropertyType));
                }
                list.Add(obj);
            }
            return list;
        }

        static object ConvertTo(object value, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsInstanceOfType(value))
                return value;
            if (type == typeof(DateTime))
                return DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            if (type == typeof(bool) && value is string text)
                return bool.TryParse(text, out bool b) ? b : long.Parse(text, CultureInfo.InvariantCulture) != 0;
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Runs a query; each value is given as a parameter, @p0, @p1, ...
        /// </summary>
        public DataTable ExecuteReader(string commandText, params object[] parameters)
        {
            using (var conn = new SqliteConnection(connectionString))
            {
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = commandText;
                for (int i = 0; i < parameters.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, parameters[i]);
                var dataTable = new DataTable();
                using (var reader = cmd.ExecuteReader())
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                        dataTable.Columns.Add(reader.GetName(i), typeof(object));
                    while (reader.Read())
                    {
                        object[] values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        dataTable.Rows.Add(values);
                    }
                }
                return dataTable;
            }
        }

        /// <summary>
        /// Runs the statements in one transaction, one transaction at a time.
        /// </summary>
        public void QueryTran(List<string> commandTexts)
        {
            lock (tranLocker)
            {
                using (var conn = new SqliteConnection(connectionString))
                {
                    conn.Open();
                    using (var tran = conn.BeginTransaction())
                    {
                        foreach (string commandText in commandTexts)
                        {
                            var cmd = conn.CreateCommand();
                            cmd.Transaction = tran;
                            cmd.CommandText = commandText;
                            cmd.ExecuteNonQuery();
                        }
                        tran.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// QueryTran off the caller's thread, after the transactions queued before it.
        /// </summary>
        public Task QueryTranAsync(List<string> commandTexts)
        {
            lock (tranLocker)
            {
                lastTran = lastTran.ContinueWith(t => QueryTran(commandTexts));
                return lastTran;
            }
        }
    }
}
