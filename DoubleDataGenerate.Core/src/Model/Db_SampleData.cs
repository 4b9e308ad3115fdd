/*
 * Maps one row of the SampleData table, with ID marked as the key; SampleADs is stored as a
 * string, while Lc_SampleData holds it as an int array.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using SQLite;

namespace DoubleDataGenerate.Core.Model
{
    [Table("SampleData")]
    public class Db_SampleData
    {
        [Key]
        [PropertyIndex(0)]
        public long ID { get; set; }
        [PropertyIndex(1)]
        public DateTime Time { get; set; }

        /// <summary>
        /// 储存：传感器每通道量纲数组
        /// </summary>
        [PropertyIndex(2)]
        public string SampleADs { get; set; }
    }
}
