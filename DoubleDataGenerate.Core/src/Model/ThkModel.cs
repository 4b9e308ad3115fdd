/*
 * Declares the rows of the Profile and ScanData tables. Db_Profile holds a profile's name, batch
 * and number, its start and end times, length, finished flag, target values and the SRBegin/SREnd
 * distances. It also implements property change notification. Db_ScanData holds one scan. It
 * refers to its profile through ProfileID and keeps its readings as JSON text in Datas. The scan
 * row pairs with Lc_ScanData through ThkLcAutoMapperProfile.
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
    /// PropertyChanged is raised by the auto properties as PropertyChanged.Fody weaves them.
    /// </summary>
    [Table("Profile")]
    public class Db_Profile : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Needed by INotifyPropertyChanged; no member written in this class invokes it directly.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Primary key; ScanData rows refer to this value through ProfileID.
        /// </summary>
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
        /// <summary>
        /// 清扫单元 - 测厚单元 距离
        /// </summary>
        [PropertyIndex(12)]
        public int SRBegin { set; get; }
        /// <summary>
        /// 测厚单元 - 厚被透光 距离
        /// </summary>
        [PropertyIndex(13)]
        public int SREnd { set; get; }
    }

    /// <summary>
    /// Holds the same columns 0 to 10, with the same names and types, as the first eleven of
    /// Db_DiffData.
    /// </summary>
    [Table("ScanData")]
    public class Db_ScanData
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
        /// JSON text of the scan's double array; ThkLcAutoMapperProfile parses it back to double[]
        /// for Lc_ScanData.
        /// </summary>
        [PropertyIndex(10)]
        public string Datas { set; get; }
    }
    #endregion
}
