using System;

namespace DoubleDataGenerate.Core.Model
{
    /// <summary>
    /// 每次测量的结果
    /// </summary>
    public class Lc_ScanData
    {
        /// <summary>
        /// 当前数据行ID
        /// </summary>
        public long ID { get; set; }
        /// <summary>
        /// 所属规格行ID
        /// </summary>
        public long ProfileID { get; set; }
        /// <summary>
        /// 时间
        /// </summary>
        public DateTime Time { get; set; }
        /// <summary>
        /// 横梁速度的斜率
        /// </summary>
        public double K { get; set; }
        /// <summary>
        /// 横梁速度线性拟合的偏移
        /// </summary>
        public double B { get; set; }
        /// <summary>
        /// 是否存在锯齿波波段
        /// </summary>
        public bool IsND { get; set; }
        /// <summary>
        /// 横梁位置
        /// </summary>
        public double Position { get; set; }
        /// <summary>
        /// 横梁速度
        /// </summary>
        public double Velocity { get; set; }
        /// <summary>
        /// 带钢区域开始偏移
        /// </summary>
        public int FilmBegin { get; set; }
        /// <summary>
        /// 带钢区域结束偏移
        /// </summary>
        public int FilmEnd { get; set; }
        /// <summary>
        /// 检测结果
        /// </summary>
        public double[] Datas { get; set; }
    }
}
