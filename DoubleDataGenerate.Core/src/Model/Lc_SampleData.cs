using System;

namespace DoubleDataGenerate.Core.Model
{
    /// <summary>
    /// 传感器原始数据
    /// </summary>
    public class Lc_SampleData
    {
        /// <summary>
        /// 数据编号
        /// </summary>
        public long ID { get; set; }
        /// <summary>
        /// 时间
        /// </summary>
        public DateTime Time { get; set; }
        /// <summary>
        /// Per-channel sensor values; the stored row keeps these as one string.
        /// </summary>
        public int[] SampleADs { get; set; }
    }
}
