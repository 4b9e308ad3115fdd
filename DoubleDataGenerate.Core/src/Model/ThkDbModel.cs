/*
 * Database context built on a path passed to SQLiteDbContext, exposing four get-only DBTable
 * properties, one per row type, each created once when the context is constructed.
 */
using DoubleDataGenerate.Core;
using SQLite;

namespace DoubleDataGenerate.Core.Model
{
    public class ThkDbModel : SQLiteDbContext
    {
        public ThkDbModel(string dbPath) : base(dbPath)
        {
        }

        public DBTable<Db_Profile> TbProfile { get; } = new DBTable<Db_Profile>();
        public DBTable<Db_ScanData> TbScanData { get; } = new DBTable<Db_ScanData>();
        public DBTable<Db_SampleData> TbSampleData { get; } = new DBTable<Db_SampleData>();
        public DBTable<Db_BoltmapData> TbBoltmapData { get; } = new DBTable<Db_BoltmapData>();
    }
}
