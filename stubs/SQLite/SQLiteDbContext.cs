// Stand-in for the maker's SQLite library, which no registry serves: only the members this project calls.
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace SQLite
{
    /// <summary>
    /// One SQLite file; each DBTable&lt;T&gt; property of a subclass is one of its tables.
    /// </summary>
    public class SQLiteDbContext
    {
        public SQLiteHelper sqliteHelper;

        public SQLiteDbContext(string dbPath)
        {
            sqliteHelper = new SQLiteHelper(dbPath);
        }

        /// <summary>
        /// Creates the file, and each table that is missing.
        /// </summary>
        public void Init()
        {
            foreach (PropertyInfo property in GetType().GetProperties())
            {
                if (property.GetValue(this) is IDBTable table)
                    table.Init(sqliteHelper);
            }
        }
    }

    interface IDBTable
    {
        void Init(SQLiteHelper sqliteHelper);
    }

    public class DBTable<T> : IDBTable where T : new()
    {
        SQLiteHelper sqliteHelper;
        PropertyInfo key;
        long freeID;

        public string TableName { get; } = SQLiteHelper.GetTableName(typeof(T));

        /// <summary>
        /// The next unused ID; each read takes one.
        /// </summary>
        public long FreeID => Interlocked.Increment(ref freeID) - 1;

        void IDBTable.Init(SQLiteHelper sqliteHelper)
        {
            this.sqliteHelper = sqliteHelper;
            var columns = SQLiteHelper.GetColumns(typeof(T));
            key = columns.First(c => c.GetCustomAttribute<KeyAttribute>() != null);
            var columnTexts = columns.Select(c => "[" + c.Name + "] " + GetSQLiteType(c) + (c == key ? " PRIMARY KEY" : ""));
            sqliteHelper.QueryTran(new List<string>
            {
                "CREATE TABLE IF NOT EXISTS " + TableName + " (" + string.Join(",", columnTexts) + ")"
            });
            var dataTable = sqliteHelper.ExecuteReader("SELECT MAX([" + key.Name + "]) FROM " + TableName);
            freeID = dataTable.Rows[0][0] is long maxID ? maxID + 1 : 0;
        }

        static string GetSQLiteType(PropertyInfo property)
        {
            var type = property.PropertyType;
            if (type == typeof(double) || type == typeof(float))
                return "REAL";
            if (type == typeof(long) || type == typeof(int) || type == typeof(bool))
                return "INTEGER";
            return "TEXT";
        }

        /// <summary>
        /// The newest n rows, ascending by ID.
        /// </summary>
        public List<T> Last(int n)
        {
            var dataTable = sqliteHelper.ExecuteReader(
                "SELECT * FROM (SELECT * FROM " + TableName + " ORDER BY [" + key.Name + "] DESC LIMIT @p0) ORDER BY [" + key.Name + "]", n);
            return SQLiteHelper.ToObjs<T>(dataTable);
        }
    }
}
