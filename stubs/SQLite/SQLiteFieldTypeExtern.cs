// Stand-in for the maker's SQLite library, which no registry serves: only the members this project calls.
using System;
using System.Globalization;

namespace SQLite
{
    public static class SQLiteFieldTypeExtern
    {
        /// <summary>
        /// The SQL literal of a value. DateTime is quoted sortable text, so that text comparison
        /// orders it by time; null and NaN give NULL.
        /// </summary>
        public static string ToStringOfSQLiteFieldType(object value)
        {
            switch (value)
            {
                case null:
                case DBNull _:
                    return "NULL";
                case DateTime dt:
                    return "'" + dt.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
                case bool b:
                    return b ? "1" : "0";
                case string s:
                    return "'" + s.Replace("'", "''") + "'";
                case double d when double.IsNaN(d):
                    return "NULL";
                case float f when float.IsNaN(f):
                    return "NULL";
                case double d:
                    return d.ToString("R", CultureInfo.InvariantCulture);
                case IFormattable number:
                    return number.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return ToStringOfSQLiteFieldType(value.ToString());
            }
        }
    }
}
