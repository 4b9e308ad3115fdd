using System;

namespace DoubleDataGenerate.Core
{
    /// <summary>
    /// Contract for the service that aligns data from two gauge databases and reports its state.
    /// </summary>
    public interface IDDGenService
    {
        /// <summary>
        /// Addr0 and Addr1 name the two source databases to be lined up.
        /// </summary>
        string Addr0 { get; set; }
        string Addr1 { get; set; }
        double Distance { get; set; }
        double MinVelocity { get; set; }
        int SecondTolerance { get; set; }
        int Mix { get; set; }
        int IntervalMin { get; set; }
        /// <summary>
        /// 是否发生错误（为true时查询 ErrMsg）
        /// </summary>
        bool IsError { get; }
        /// <summary>
        /// 错误信息
        /// </summary>
        string ErrMsg { get; }
        /// <summary>
        /// 消息文本
        /// </summary>
        string Msg { get; }
        /// <summary>
        /// Seconds remaining, reported while the service waits.
        /// </summary>
        int SurplusSec { get; }
        /// <summary>
        /// 最后一条检测记录编号
        /// </summary>
        long LastScanDataId { get; }
        /// <summary>
        /// 上一条检测记录的时间
        /// </summary>
        DateTime LastScanDataTime { get; }
        /// <summary>
        /// 服务是否正在运行
        /// </summary>
        bool IsRunning { get; }
    }
}
