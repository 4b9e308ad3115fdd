/*
 * Maps one row of the BoltmapData table, with ID marked as the key; the fields match
 * Lc_BoltmapData except Map, which is stored here as a string rather than a Misc.Range array.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using SQLite;

namespace DoubleDataGenerate.Core.Model
{
    /// <summary>
    /// 实时数据
    /// </summary>
    [Table("BoltmapData")]
    public class Db_BoltmapData
    {
        [Key]
        [PropertyIndex(0)]
        public long ID { get; set; }

        [PropertyIndex(1)]
        public long ProfileID { get; set; }

        /// <summary>
        /// 当前板形规格膜宽，单位：毫米
        /// </summary>
        [PropertyIndex(2)]
        public int FilmWidth { get; set; }

        [PropertyIndex(3)]
        public string Map { get; set; }
    }
}
