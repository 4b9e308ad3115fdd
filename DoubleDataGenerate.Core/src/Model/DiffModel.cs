/*
 * Defines diff profile and diff data records in two shapes. The Lc_ classes keep arrays for
 * in-memory use. The Db_ classes are rows of the SQLite tables DiffProfile and DiffData, where
 * each array becomes a JSON string, converted by DiffLcAutoMapperProfile. AutoMapper pairs members
 * by name, so a property added to one shape must be added with the same name to the other. A data
 * record refers to its profile through ProfileID. DiffDbModel opens the database file at a given
 * path and exposes both tables.
 */
using Newtonsoft.Json;
using SQLite;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DoubleDataGenerate.Core.Model
{
    #region 轮廓基本
    /// <summary>
    /// Holds the same members as Db_DiffProfile, except that Map is a typed array here rather than
    /// JSON text.
    /// </summary>
    public class Lc_DiffProfile
    {
        public long ID { set; get; }
        public string PName { set; get; }
        public string Batch { set; get; }
        public string Number { set; get; }
        public int BSD { set; get; }
        public DateTime StartTime { set; get; }
        public DateTime EndTime { set; get; }
        public double FilmLength { set; get; }
        public bool IsFinished { set; get; }
        public double Target { set; get; }
        public double Tolerance { set; get; }
        public double CtrlLine { set; get; }
        public int SRBegin { set; get; }
        public int SREnd { set; get; }
        public int FilmWidth { set; get; }
        /// <summary>
        /// Turned into a JSON string by the mapper for the Map column, so the array's contents must
        /// be serialisable by Newtonsoft.Json.
        /// </summary>
        public Misc.Range[] Map { set; get; }
        /// <summary>
        /// The 0- and 1-suffixed values repeat Target, Tolerance and CtrlLine as separate values,
        /// and each is copied to its own column.
        /// </summary>
        public double Target0 { set; get; }
        public double Tolerance0 { set; get; }
        public double CtrlLine0 { set; get; }
        public double Target1 { set; get; }
        public double Tolerance1 { set; get; }
        public double CtrlLine1 { set; get; }
    }

    /// <summary>
    /// ProfileID holds the ID of the profile record this data belongs to.
    /// </summary>
    public class Lc_DiffData
    {
        public long ID { set; get; }
        public long ProfileID { set; get; }
        public DateTime Time { set; get; }
        public double K { set; get; }
        public double B { set; get; }
        public bool IsND { set; get; }
        public double Position { set; get; }
        public double Velocity { set; get; }
        public int FilmBegin { set; get; }
        public int FilmEnd { set; get; }
        /// <summary>
        /// Becomes the JSON text column Datas; a null array is written as the text "null".
        /// </summary>
        public double[] Datas { set; get; }

        /// <summary>
        /// The second group of IDs, a time, a K/B pair, two more arrays and three averages maps
        /// one-to-one onto Db_DiffData columns 11 to 20.
        /// </summary>
        public long ID0 { set; get; }
        public long ID1 { set; get; }
        public DateTime Time0 { set; get; }
        public double K0 { set; get; }
        public double B0 { set; get; }
        public double[] Datas0 { set; get; }
        public double[] Datas1 { set; get; }
        public double Avg { set; get; }
        public double Avg0 { set; get; }
        public double Avg1 { set; get; }
    }

    /// <summary>
    /// Stored row of a profile; PropertyIndex numbers run from 0 to 21 in declaration order, and ID
    /// is the key.
    /// </summary>
    [Table("DiffProfile")]
    public class Db_DiffProfile
    {
        [Key, PropertyIndex(0)]
        public long ID { set; get; }
        [PropertyIndex(1)]
        public string PName { set; get; }
        [PropertyIndex(2)]
        public string Batch { set; get; }
        [PropertyIndex(3)]
        public string Number { set; get; }
        [PropertyIndex(4)]
        public int BSD { set; get; }
        [PropertyIndex(5)]
        public DateTime StartTime { set; get; }
        [PropertyIndex(6)]
        public DateTime EndTime { set; get; }
        [PropertyIndex(7)]
        public double FilmLength { set; get; }
        [PropertyIndex(8)]
        public bool IsFinished { set; get; }
        [PropertyIndex(9)]
        public double Target { set; get; }
        [PropertyIndex(10)]
        public double Tolerance { set; get; }
        [PropertyIndex(11)]
        public double CtrlLine { set; get; }
        [PropertyIndex(12)]
        public int SRBegin { set; get; }
        [PropertyIndex(13)]
        public int SREnd { set; get; }
        [PropertyIndex(14)]
        public int FilmWidth { set; get; }
        /// <summary>
        /// JSON text of Lc_DiffProfile.Map; read it through the mapper's reverse map to get
        /// Misc.Range[] back.
        /// </summary>
        [PropertyIndex(15)]
        public string Map { set; get; }
        [PropertyIndex(16)]
        public double Target0 { set; get; }
        [PropertyIndex(17)]
        public double Tolerance0 { set; get; }
        [PropertyIndex(18)]
        public double CtrlLine0 { set; get; }
        [PropertyIndex(19)]
        public double Target1 { set; get; }
        [PropertyIndex(20)]
        public double Tolerance1 { set; get; }
        [PropertyIndex(21)]
        public double CtrlLine1 { set; get; }
    }

    /// <summary>
    /// Stored row of a data record; PropertyIndex numbers run from 0 to 20, with ID as the key and
    /// ProfileID pointing to a DiffProfile row.
    /// </summary>
    [Table("DiffData")]
    public class Db_DiffData
    {
        [Key, PropertyIndex(0)]
        public long ID { set; get; }

        [PropertyIndex(1)]
        public long ProfileID { set; get; }
        [PropertyIndex(2)]
        public DateTime Time { set; get; }
        [PropertyIndex(3)]
        public double K { set; get; }
        [PropertyIndex(4)]
        public double B { set; get; }

        [PropertyIndex(5)]
        public bool IsND { set; get; }
        [PropertyIndex(6)]
        public double Position { set; get; }
        [PropertyIndex(7)]
        public double Velocity { set; get; }
        [PropertyIndex(8)]
        public int FilmBegin { set; get; }
        [PropertyIndex(9)]
        public int FilmEnd { set; get; }
        /// <summary>
        /// JSON text of a double array, for example "[1.0,2.5]", parsed back to double[] by the
        /// reverse map.
        /// </summary>
        [PropertyIndex(10)]
        public string Datas { set; get; }

        [PropertyIndex(11)]
        public long ID0 { set; get; }
        [PropertyIndex(12)]
        public long ID1 { set; get; }
        [PropertyIndex(13)]
        public DateTime Time0 { set; get; }
        [PropertyIndex(14)]
        public double K0 { set; get; }
        [PropertyIndex(15)]
        public double B0 { set; get; }
        /// <summary>
        /// Datas0 and Datas1 are JSON text like Datas, each from its own array.
        /// </summary>
        [PropertyIndex(16)]
        public string Datas0 { set; get; }
        [PropertyIndex(17)]
        public string Datas1 { set; get; }

        [PropertyIndex(18)]
        public double Avg { set; get; }
        [PropertyIndex(19)]
        public double Avg0 { set; get; }
        [PropertyIndex(20)]
        public double Avg1 { set; get; }
    }
    #endregion

    #region 数据文件
    /// <summary>
    /// Database context for one SQLite file; TbProfile holds Db_DiffProfile rows and TbDiffData
    /// holds Db_DiffData rows.
    /// </summary>
    public class DiffDbModel : SQLiteDbContext
    {
        public DBTable<Db_DiffProfile> TbProfile { get; } = new DBTable<Db_DiffProfile>();
        public DBTable<Db_DiffData> TbDiffData { get; } = new DBTable<Db_DiffData>();
        /// <summary>
        /// dbPath is passed unchanged to SQLiteDbContext, which decides how the file is opened.
        /// </summary>
        public DiffDbModel(string dbPath) : base(dbPath)
        {
        }
    }
    #endregion
}
