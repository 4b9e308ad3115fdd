/*
 * In-memory counterpart of Db_BoltmapData, holding Map as a Misc.Range array instead of the stored
 * string.
 */
using Misc;
using System;

namespace DoubleDataGenerate.Core.Model
{
    /// <summary>
    /// 实时数据
    /// </summary>
    public class Lc_BoltmapData
    {
        public long ID { get; set; }

        public long ProfileID { get; set; }

        /// <summary>
        /// 当前板形规格膜宽，单位：毫米
        /// </summary>
        public int FilmWidth { get; set; }

        public Misc.Range[] Map { get; set; }
    }
}
