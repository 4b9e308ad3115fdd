// Stand-in for the maker's SQLite library, which no registry serves: only the members this project calls.
using System;

namespace SQLite
{
    /// <summary>
    /// The column's place in the table.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class PropertyIndexAttribute : Attribute
    {
        public int Index { get; }
        public PropertyIndexAttribute(int index)
        {
            Index = index;
        }
    }
}
