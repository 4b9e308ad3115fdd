/*
 * Runs a background job that pairs scans from two remote devices, device 1 and device 0 further up
 * the line, and stores their difference in a local SQLite database. It pairs each new device-1
 * scan with the device-0 scan taken one travel time earlier, found as Distance divided by the
 * fastest device-1 velocity. It averages the last Mix scans on each side, aligns the two film
 * centres and subtracts. Instance creates the object and runs Init then Start; Start's loop calls
 * OnPoll every 10 seconds. OnPoll runs the fetch, match, difference, profile and save steps in
 * that order. The steps pass data through shared fields such as scanDataDiffPacks, so they must
 * run in that order. Status reaches callers through IsError, ErrMsg, Msg and LastScanDataId.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Misc;
using System.IO;
using DoubleDataGenerate.Core.Model;
using NLog;
using System.Data;
using System.Threading.Tasks;
using AutoMapper;
using System.Threading;
using RemoteSQLite;
using WSCF;
using Newtonsoft.Json;

namespace DoubleDataGenerate.Core
{
    /// <summary>
    /// Property change events are declared, but the setters shown never raise them; the IsConnected
    /// bindings in Init point the other way, from the clients into this object.
    /// </summary>
    public class DDGen : INotifyPropertyChanged, IDDGenService
    {
        #region static
        public const string Gage0Title = "设备0";
        public const string Gage1Title = "设备1";
        /// <summary>
        /// Holds the single instance; it is created on first read of Instance and never replaced.
        /// </summary>
        private static DDGen instance = null;
        private NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        #region property
        /// <summary>
        /// The first read constructs, initialises and starts the object, so this getter reads
        /// ddgen.json, opens the local database and starts the polling task.
        /// </summary>
        public static DDGen Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new DDGen();
                    instance.Init();
                    instance.Start();
                }
                return instance;
            }
        }

        /// <summary>
        /// Load in Init runs before the clients are built, so an address from ddgen.json takes
        /// effect; a later change needs another Init.
        /// </summary>
        public string Addr0 { get; set; } = "192.168.0.1:20000";
        public string Addr1 { get; set; } = "127.0.0.1:20000";
        /// <summary>
        /// Divided by velocity and taken as minutes to get DistanceTs; with 40 and a top velocity
        /// of 5 the lag is 8 minutes.
        /// </summary>
        public double Distance { get; set; } = 40.0;
        /// <summary>
        /// When even the fastest new device-1 scan is slower than this, the poll stops quietly with
        /// no error or message.
        /// </summary>
        public double MinVelocity { get; set; } = 3.0;
        /// <summary>
        /// The largest gap, in seconds, allowed between a device-0 scan and the time it must match;
        /// FindBestTarget returns -1 beyond it.
        /// </summary>
        public int SecondTolerance { get; set; } = 60;
        /// <summary>
        /// Number of consecutive scans averaged by CalMix; it also sets how far back the fetches
        /// reach, and anything below 1 becomes 1.
        /// </summary>
        public int Mix
        {
            get => mix;
            set
            {
                if (value < 1) value = 1;
                if (mix != value)
                {
                    mix = value;
                }
            }
        }
        private int mix = 6;
        /// <summary>
        /// The device-1 ID range is looked up over the last 3 × IntervalMin minutes.
        /// </summary>
        public int IntervalMin { get; set; } = 1;
        #endregion

        #region readonly property
        public bool IsError { get; private set; } = false;
        public string ErrMsg { get; private set; } = null;
        public string Msg { get; private set; } = null;
        /// <summary>
        /// Counts down from 10 to 1 during each wait before a poll.
        /// </summary>
        public int SurplusSec { get; private set; }
        /// <summary>
        /// ID of the last device-1 scan turned into a difference row; -1 until known, and reloaded
        /// from the local database on each poll.
        /// </summary>
        public long LastScanDataId { get; private set; } = -1;
        public DateTime LastScanDataTime { get; private set; }= default;
        public bool IsRunning { get; private set; } = false;
        public TimeSpan DistanceTs { get; private set; } = default;
        /// <summary>
        /// Set through the binding in Init, not by this class.
        /// </summary>
        public bool IsConnected0 { get; private set; } = false;
        public bool IsConnected1 { get; private set; } = false;
        #endregion

        #region data
        RemoteSQLite.SQLiteRemoteServiceClient sqliteRemoteService0;
        RemoteSQLite.SQLiteRemoteServiceClient sqliteRemoteService1;
        List<Db_Profile> db_Profiles0;
        List<Db_Profile> db_Profiles1;
        List<Lc_BoltmapData> lc_BoltmapDatas1;
        /// <summary>
        /// Row shape for the MIN/MAX query; nullable because MIN over no rows gives NULL, which
        /// marks an empty window.
        /// </summary>
        class MinMaxID
        {
            public long? MinID { get; set; } = null;
            public long? MaxID { get; set; } = null;
        }
        /// <summary>
        /// One device-1 scan with its matched device-0 scan, the Mix-averaged data of each and
        /// their difference; datadiff stays null when either film is under 10 wide, and save skips
        /// that pack.
        /// </summary>
        class ScanDataDiffPack
        {
            public Lc_ScanData scanData1 = null;
            public Lc_ScanData scanData0 = null;
            public double[] datadiff = null;
            public double[] datamix0 = null;
            public double[] datamix1 = null;
        }
        /// <summary>
        /// Rebuilt by OnPoll_getScanData1 in ascending ID order, then cut down by
        /// OnPoll_getScanData0 to matched packs only; the later steps read it.
        /// </summary>
        List<ScanDataDiffPack> scanDataDiffPacks;
        DiffDbModel dbModel;
        CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Holds the latest query text, which ExecuteReader2 puts into its error message.
        /// </summary>
        string commandText;
        /// <summary>
        /// Sent with every remote query.
        /// </summary>
        private string ConnectString => "Data Source=" + dbpath + ";Version=3;";
        #endregion

        #region const
        private string dbpath = @"D:\flydata\history.sqlite3";
        /// <summary>
        /// Used both as the remote call's timeout and as how long ExecuteReader waits for the
        /// reply.
        /// </summary>
        private int timeOutMs = 1000;
        private object executeReaderLocker = new object();
        #endregion

        /// <summary>
        /// Load must come first so the addresses from the file reach the clients. The local history
        /// is trimmed to six months at startup.
        /// </summary>
        public void Init()
        {
            Load();

            sqliteRemoteService0 = new RemoteSQLite.SQLiteRemoteServiceClient("SQLiteRemote", false, Addr0);
            sqliteRemoteService1 = new RemoteSQLite.SQLiteRemoteServiceClient("SQLiteRemote", false, Addr1);
            dbModel = new DiffDbModel(@"D:\flydata\diff_history.sqlite3");
            dbModel.Init();
            KeepDBSize(6);
            BindingOperations.SetBinding(this.sqliteRemoteService0, "IsConnected", this, "IsConnected0");
            BindingOperations.SetBinding(this.sqliteRemoteService1, "IsConnected", this, "IsConnected1");
        }
        /// <summary>
        /// Anything below 3 months becomes 3, and a month is taken as 30 days, so 6 removes
        /// profiles that ended and rows older than 180 days. Both deletes run in one transaction.
        /// </summary>
        public void KeepDBSize(int month)
        {
            if (month < 3)
                month = 3;

            DateTime historyTime = DateTime.Now - TimeSpan.FromDays(month * 30);
            var historyTimeStr = SQLite.SQLiteFieldTypeExtern.ToStringOfSQLiteFieldType(historyTime);
            List<string> sqls = new List<string>();
            sqls.Add("DELETE FROM " + dbModel.TbProfile.TableName + " WHERE EndTime < " + historyTimeStr);
            sqls.Add("DELETE FROM " + dbModel.TbDiffData.TableName + " WHERE Time < " + historyTimeStr);
            dbModel.sqliteHelper.QueryTran(sqls);
        }

        /// <summary>
        /// Gives IntervalMin in seconds, or 30 when IntervalMin is zero or negative; 2 gives 120.
        /// </summary>
        private int GetSurplusSec()
        {
            if (IntervalMin > 0)
                return IntervalMin * 60;
            else
                return 30;
        }

        bool InitDb()
        {
            return true;
        }
        /// <summary>
        /// Calling it while running does nothing.
        /// </summary>
        public void Start()
        {
            if (IsRunning)
                return;

            if (!InitDb())
            {
                IsError = true;
                return;
            }

            IsRunning = true;
            cancellationTokenSource = new CancellationTokenSource();
            // The loop counts down 10 s, publishing SurplusSec, and then polls. A failed poll is
            // logged and the loop keeps going; only cancellation ends it. The loop keeps its own
            // token, so a Start after Stop does not keep it going beside the new one.
            var cancellationToken = cancellationTokenSource.Token;
            Task.Factory.StartNew(() =>
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    int len = 10;
                    for (int i = 0; i < len; i++)
                    {
                        SurplusSec = len - i;
                        try
                        {
                            // Waiting on a cancelled delay throws an AggregateException, which
                            // ends the task; a Stop therefore takes effect within one second.
                            Task.Delay(1000, cancellationToken).Wait();
                        }
                        catch (AggregateException)
                        {
                            return;
                        }
                    }

                    try
                    {
                        // Blocking here keeps polls from overlapping. Wait wraps any failure in an
                        // AggregateException, so ErrMsg gets the wrapper's message while the
                        // logger gets the whole exception.
                        OnPoll().Wait();
                    }
                    catch (Exception e)
                    {
                        ErrMsg = e.Message;
                        IsError = true;
                        logger.Fatal(e);
                    }
                }
            });
        }

        /// <summary>
        /// Sends the query with a callback that stores the reply and cancels this call's token. A
        /// reply therefore shows up as the delay below being cancelled. Reaching the end of the
        /// full delay means no reply arrived.
        /// </summary>
        private async Task<System.Data.DataTable> ExecuteReader(RemoteSQLite.SQLiteRemoteServiceClient sqliteRemoteService, string commandText)
        {
            // Each query has its own wait and reply, so a late reply to a timed-out query cannot
            // end a later query's wait or stand in for its reply.
            var executeReaderCancellation = new CancellationTokenSource();
            ExecuteReaderReponse executeReaderReponse = null;
            sqliteRemoteService.ExecuteReader(ConnectString, commandText, timeOutMs, (asyncContext, retData) =>
            {
                executeReaderReponse = retData as ExecuteReaderReponse;
                executeReaderCancellation.Cancel();
            }, null);

            try
            {
                // Ends early, by throwing, only when the callback has cancelled the token.
                await Task.Delay(timeOutMs, executeReaderCancellation.Token);
            }
            catch (Exception)
            {
                // An error text in the reply is raised as an exception, so ExecuteReader2 records
                // it like any other failure.
                if (!string.IsNullOrEmpty(executeReaderReponse.ErrMsg))
                {
                    throw new Exception(executeReaderReponse.ErrMsg);
                }
                return executeReaderReponse.Ret;
            }

            // The full timeOutMs passed with no reply.
            throw new TimeoutException();
        }

        /// <summary>
        /// A failed query and an empty result both set IsError, record ErrMsg with msg as a prefix,
        /// log it and return null. Callers treat null as the end of this poll.
        /// </summary>
        private async Task<System.Data.DataTable> ExecuteReader2(RemoteSQLite.SQLiteRemoteServiceClient sqliteRemoteService, string commandText, string msg)
        {
            DataTable dataTable;
            try
            {
                dataTable = await ExecuteReader(sqliteRemoteService, commandText);
            }
            catch (Exception e)
            {
                IsError = true;
                ErrMsg = msg + " 数据异常: " + commandText + " " + e.Message;
                logger.Error(ErrMsg);
                return null;
            }

            if (dataTable.Rows.Count == 0)
            {
                IsError = true;
                ErrMsg = msg + " 数据异常:没有任何数据";
                logger.Error(ErrMsg);
                return null;
            }
            return dataTable;
        }

        /// <summary>
        /// A lost connection only sets the error text and the poll still goes on; the queries then
        /// fail or time out. With both links down, ErrMsg ends as the device-1 text.
        /// </summary>
        private async Task OnPoll()
        {
            if (!IsConnected0)
            {
                IsError = true;
                ErrMsg = "设备0 连接断开";
            }
            if (!IsConnected1)
            {
                IsError = true;
                ErrMsg = "设备1 连接断开";
            }

            // Each step returns false to stop the poll, leaving IsError, ErrMsg or Msg as that
            // step set them.
            if (!await OnPoll_getScanData1())
                return;

            if (!await OnPoll_getScanData0())
                return;

            OnPoll_calDiff();

            if (!await OnPoll_getProfile())
                return;

            OnPoll_save();

            // IsError is cleared only after the whole chain succeeds, and ErrMsg keeps its last
            // text.
            IsError = false;
            Msg = $"生成数据成功，最后一条{Gage1Title} ScanData.ID = {LastScanDataId}";
        }

        /// <summary>
        /// Finds the range of new device-1 scan IDs and loads them, plus Mix-1 older scans for
        /// averaging, into fresh packs. With IntervalMin 1, the ID range comes from the last 3
        /// minutes.
        /// </summary>
        private async Task<bool> OnPoll_getScanData1()
        {
            DateTime dt = DateTime.Now;
            DateTime beginTime = dt - TimeSpan.FromMinutes(IntervalMin * 3);
            commandText = "SELECT MIN([ID]) AS [MinID],MAX([ID]) AS [MaxID] FROM ScanData WHERE [Time] >= " + SQLite.SQLiteFieldTypeExtern.ToStringOfSQLiteFieldType(beginTime) + " ORDER BY [ID]";
            var dataTable = await ExecuteReader2(sqliteRemoteService1, commandText, "获取设备1");
            if (dataTable == null)
                return false;

            var mmid = SQLite.SQLiteHelper.ToObjs<MinMaxID>(dataTable).First();
            // No device-1 scan in the window; this is reported as success with no update.
            if (mmid.MinID == null)
            {
                IsError = false;
                Msg = "获取设备1 数据成功, 但没有数据更新";
                return false;
            }

            long fromId = mmid.MinID.Value;
            // The newest local difference row says which device-1 scan was handled last, replacing
            // the in-memory value.
            var db_DiffDatas = dbModel.TbDiffData.Last(1);
            if (db_DiffDatas.Count() == 0)
                LastScanDataId = -1;
            else
            {
                LastScanDataId = db_DiffDatas.Last().ID1;
                LastScanDataTime = db_DiffDatas.Last().Time;
            }
            if (LastScanDataId >= 0)
            {
                // The newest device scan has already been processed.
                if (LastScanDataId == mmid.MaxID)
                {
                    IsError = false;
                    Msg = "获取设备1 数据成功, 但没有数据更新";
                    return false;
                }
                else if (LastScanDataId > mmid.MaxID)
                {
                    LastScanDataId = fromId - 1;
                    fromId -= (Mix - 1);
                }
                else
                {
                    // Starts early enough to cover both the window and Mix-1 scans before the
                    // first unprocessed ID. With Mix 6, MinID 100 and last ID 110 this gives
                    // min(100, 106) = 100. With last ID 95 it gives 91, so scans 96 to 99 before
                    // the window are still processed.
                    fromId = Math.Min(fromId, LastScanDataId + 1 - (Mix - 1));
                }
            }
            else
            {
                // On a first run, scans from MinID on count as new, and Mix-1 earlier IDs are
                // fetched for averaging; MinID 100 with Mix 6 fetches from 95.
                LastScanDataId = fromId - 1;
                fromId -= (Mix - 1);
            }

            // Has no upper bound, so scans written after the MIN/MAX query are included too.
            commandText = $"SELECT * FROM ScanData WHERE [ID] >= {fromId} ORDER BY [ID]";
            dataTable = await ExecuteReader2(sqliteRemoteService1, commandText, "获取设备1");
            if (dataTable == null)
                return false;

            var db_ScanDatas = SQLite.SQLiteHelper.ToObjs<Db_ScanData>(dataTable);
            var lc_ScanDatas1 = ThkLcAutoMapperProfile.Mapper.Map<List<Lc_ScanData>>(db_ScanDatas);
            if (lc_ScanDatas1.Count == 0)
            {
                IsError = true;
                ErrMsg = "获取设备1 数据异常:不能翻译出任何数据";
                logger.Error(ErrMsg);
                return false;
            }

            scanDataDiffPacks = new List<ScanDataDiffPack>();
            // Walks from the newest scan back and stops at the first one already processed, so
            // only new scans get packs. Older rows stay in the list for CalMix to average.
            for (int i = 0; i < lc_ScanDatas1.Count; i++)
            {
                int index = lc_ScanDatas1.Count - i - 1;
                var scanData = lc_ScanDatas1[index];
                if (scanData.ID <= LastScanDataId)
                    break;

                var scanDataDiffPack = new ScanDataDiffPack()
                {
                    scanData1 = scanData,
                    datamix1 = CalMix(lc_ScanDatas1, index),
                };
                scanDataDiffPacks.Add(scanDataDiffPack);
            }

            // Puts the packs back in ascending ID order, which later steps use through First and
            // Last.
            scanDataDiffPacks.Reverse();
            return true;
        }

        /// <summary>
        /// Matches each pack to a device-0 scan one travel time earlier, and averages device-0 data
        /// the same way. Example: Distance 40 and a top velocity of 5 give DistanceTs = 8 min = 480
        /// s, and 10% is 48 s. Device-1 scans from 12:00:00 to 12:02:00 then query device 0 from
        /// 11:51:12 to 11:54:48.
        /// </summary>
        private async Task<bool> OnPoll_getScanData0()
        {
            var beginTime1 = scanDataDiffPacks.First().scanData1.Time;
            var endTime1 = scanDataDiffPacks.Last().scanData1.Time;
            var velocity = scanDataDiffPacks.Max(sddp => sddp.scanData1.Velocity);
            if (velocity < MinVelocity)
            {
                return false;
            }
            DistanceTs = TimeSpan.FromMinutes(Distance / velocity);
            var beginTime0 = beginTime1 - DistanceTs - TimeSpan.FromSeconds(DistanceTs.TotalSeconds * 0.1);
            var endTime0 = endTime1 - DistanceTs + TimeSpan.FromSeconds(DistanceTs.TotalSeconds * 0.1);

            commandText = "SELECT * FROM ScanData WHERE [Time] >= " + SQLite.SQLiteFieldTypeExtern.ToStringOfSQLiteFieldType(beginTime0)
                + " AND [Time] <= " + SQLite.SQLiteFieldTypeExtern.ToStringOfSQLiteFieldType(endTime0) + " ORDER BY [ID]";
            var dataTable = await ExecuteReader2(sqliteRemoteService0, commandText, "获取设备0");
            if (dataTable == null)
                return false;

            var db_ScanDatas = SQLite.SQLiteHelper.ToObjs<Db_ScanData>(dataTable);
            var lc_ScanDatas0 = ThkLcAutoMapperProfile.Mapper.Map<List<Lc_ScanData>>(db_ScanDatas);
            if (lc_ScanDatas0.Count == 0)
            {
                IsError = true;
                ErrMsg = "获取设备0 数据异常:不能翻译出任何数据";
                logger.Error(ErrMsg);
                return false;
            }

            bool isFirst = true;
            for (int i = 0; i < scanDataDiffPacks.Count; i++)
            {
                var scanData = scanDataDiffPacks[i].scanData1;
                var targetDt = scanData.Time - DistanceTs;
                // Unmatched packs keep a null scanData0 and are removed after the loop.
                int index = FindBestTarget(lc_ScanDatas0, targetDt, SecondTolerance);
                if(index < 0)
                {
                    continue;
                }

                // Only the first matched pack is checked for enough device-0 history. If fewer
                // than Mix-1 rows come before it, the missing earlier IDs are fetched and put in
                // front. Example: Mix 6, index 2 and first ID 500 fetch IDs 497 to 499, and index
                // becomes 5. If that fetch fails, CalMix averages fewer scans.
                if(isFirst)
                {
                    isFirst = false;
                    int fromIndex = index - Mix + 1;
                    if (fromIndex < 0)
                    {
                        long fromId = lc_ScanDatas0.First().ID + fromIndex;
                        long toId = lc_ScanDatas0.First().ID - 1;
                        var lc_ScanDatas = await GetScanData0(fromId, toId);
                        if(lc_ScanDatas != null)
                        {
                            lc_ScanDatas0.InsertRange(0, lc_ScanDatas);
                            index += lc_ScanDatas.Count;
                        }
                    }
                }

                // Each pack gets its own copy, as OnPoll_calDiff moves its film edges.
                scanDataDiffPacks[i].scanData0 = ThkLcAutoMapperProfile.Mapper.Map<Lc_ScanData>(lc_ScanDatas0[index]);

                scanDataDiffPacks[i].datamix0 = CalMix(lc_ScanDatas0, index);
            }

            // Keeps only packs with a device-0 match; all later steps assume scanData0 is set.
            scanDataDiffPacks.RemoveAll(sddp => sddp.scanData0 == null);
            if (scanDataDiffPacks.Count == 0)
            {
                IsError = true;
                ErrMsg = "获取设备0 数据异常:没有时间匹配的数据";
                logger.Error(ErrMsg);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Loads device-0 rows by ID range. Unlike ExecuteReader2, a failed, empty or
        /// untranslatable result returns null without touching IsError or ErrMsg.
        /// </summary>
        private async Task<List<Lc_ScanData>> GetScanData0(long fromId, long toId)
        {
            commandText = $"SELECT * FROM ScanData WHERE [ID] >= {fromId} AND [ID] <= {toId} ORDER BY [ID]";
            DataTable dataTable;
            try
            {
                dataTable = await ExecuteReader(sqliteRemoteService0, commandText);
            }
            catch (Exception)
            {
                return null;
            }

            if (dataTable.Rows.Count > 0)
            {
                var db_ScanDatas = SQLite.SQLiteHelper.ToObjs<Db_ScanData>(dataTable);
                var lc_ScanDatas = ThkLcAutoMapperProfile.Mapper.Map<List<Lc_ScanData>>(db_ScanDatas);
                if (lc_ScanDatas.Count == 0)
                {
                    return null;
                }
                return lc_ScanDatas;
            }
            return null;
        }

        private void OnPoll_calDiff()
        {
            //差分
            for (int i = 0; i < scanDataDiffPacks.Count; i++)
            {
                var scanData0 = scanDataDiffPacks[i].scanData0;
                var scanData1 = scanDataDiffPacks[i].scanData1;

                // A film narrower than 10 on either side leaves datadiff null, so OnPoll_save
                // skips the pack.
                if (scanData1.FilmEnd - scanData1.FilmBegin < 10)
                {
                    continue;
                }
                int center1 = (scanData1.FilmEnd + scanData1.FilmBegin) / 2;

                if (scanData0.FilmEnd - scanData0.FilmBegin < 10)
                {
                    continue;
                }
                int center0 = (scanData0.FilmEnd + scanData0.FilmBegin) / 2;

                // Shifts device 0 so both film centres line up. Example: edges 100–900 give centre
                // 500, and edges 80–860 give 470, so the offset is 30.
                int offset = center1 - center0;
                // This changes the pack's own copy of the device 0 scan, so another pack matched to
                // the same scan still finds its unshifted edges.
                scanDataDiffPacks[i].scanData0.FilmBegin += offset;
                scanDataDiffPacks[i].scanData0.FilmEnd += offset;

                // One data point is taken per 10 position units, so an offset of 30 moves 3
                // points. Math.Round rounds halves to even, so 25 gives 2 and 35 gives 4.
                int offset_points = (int)Math.Round(offset / 10.0);
                // Also fits datamix0 to datamix1's length, which the two-argument CalDiff needs.
                scanDataDiffPacks[i].datamix0 = Move(scanDataDiffPacks[i].datamix0, offset_points, scanDataDiffPacks[i].datamix1.Count());

                scanDataDiffPacks[i].datadiff = CalDiff(scanDataDiffPacks[i].datamix1, scanDataDiffPacks[i].datamix0);
            }
        }

        /// <summary>
        /// Loads the profiles of both devices and device 1's BoltmapData for the ID span of the
        /// packs into fields for OnPoll_save. Each range runs from the first pack's profile ID to
        /// the last pack's.
        /// </summary>
        private async Task<bool> OnPoll_getProfile()
        {
            commandText = $"SELECT * FROM Profile" +
                            $" WHERE [ID] >= {scanDataDiffPacks.First().scanData1.ProfileID}" +
                            $" AND [ID] <= {scanDataDiffPacks.Last().scanData1.ProfileID}";
            var dataTable = await ExecuteReader2(sqliteRemoteService1, commandText, "获取设备1");
            if (dataTable == null)
                return false;
            db_Profiles1 = SQLite.SQLiteHelper.ToObjs<Db_Profile>(dataTable);

            // The BoltmapData range comes from the first and last rows the Profile query returned.
            commandText = $"SELECT * FROM BoltmapData" +
                            $" WHERE [ProfileID] >= {db_Profiles1.First().ID}" +
                            $" AND [ProfileID] <= {db_Profiles1.Last().ID}";
            dataTable = await ExecuteReader2(sqliteRemoteService1, commandText, "获取设备1");
            if (dataTable == null)
                return false;
            var db_BoltmapDatas1 = SQLite.SQLiteHelper.ToObjs<Db_BoltmapData>(dataTable);
            lc_BoltmapDatas1 = ThkLcAutoMapperProfile.Mapper.Map<List<Db_BoltmapData>, List<Lc_BoltmapData>>(db_BoltmapDatas1);

            commandText = $"SELECT * FROM Profile" +
                            $" WHERE [ID] >= {scanDataDiffPacks.First().scanData0.ProfileID}" +
                            $" AND [ID] <= {scanDataDiffPacks.Last().scanData0.ProfileID}";
            dataTable = await ExecuteReader2(sqliteRemoteService0, commandText, "获取设备0");
            if (dataTable == null)
                return false;
            db_Profiles0 = SQLite.SQLiteHelper.ToObjs<Db_Profile>(dataTable);
            return true;
        }

        /// <summary>
        /// Writes one difference row per usable pack and keeps one difference profile per device-1
        /// profile. The newest stored profile is the starting point. Packs with no difference, or
        /// with a missing profile or BoltmapData, are skipped without error.
        /// </summary>
        private void OnPoll_save()
        {
            Lc_DiffProfile lc_DiffProfile = null;
            var curres = dbModel.TbProfile.Last(1);
            if (curres.Count() > 0)
                lc_DiffProfile = DiffLcAutoMapperProfile.Mapper.Map<Lc_DiffProfile>(curres.Last());
            List<string> sqls = new List<string>();
            for (int i = 0; i < scanDataDiffPacks.Count; i++)
            {
                ScanDataDiffPack scanDataDiffPack = scanDataDiffPacks[i];
                if (scanDataDiffPack.datadiff == null)
                {
                    continue;
                }
                var lc_DiffData = new Lc_DiffData()
                {
                    Time = scanDataDiffPack.scanData1.Time,
                    K = scanDataDiffPack.scanData1.K,
                    B = scanDataDiffPack.scanData1.B,
                    IsND = scanDataDiffPack.scanData1.IsND,
                    Position = scanDataDiffPack.scanData1.Position,
                    Velocity = scanDataDiffPack.scanData1.Velocity,
                    FilmBegin = scanDataDiffPack.scanData1.FilmBegin,
                    FilmEnd = scanDataDiffPack.scanData1.FilmEnd,
                    Datas = Round(scanDataDiffPack.datadiff, 2),
                    ID0 = scanDataDiffPack.scanData0.ID,
                    ID1 = scanDataDiffPack.scanData1.ID,
                    Time0 = scanDataDiffPack.scanData0.Time,
                    K0 = scanDataDiffPack.scanData0.K,
                    B0 = scanDataDiffPack.scanData0.B,
                    Datas0 = Round(scanDataDiffPack.datamix0, 2),
                    Datas1 = Round(scanDataDiffPack.datamix1, 2),
                    Avg = Round(Average(scanDataDiffPack.datadiff), 2),
                    Avg0 = Round(Average(scanDataDiffPack.datamix0), 2),
                    Avg1 = Round(Average(scanDataDiffPack.datamix1), 2),
                };

                var profile0 = db_Profiles0.Find(p => p.ID == scanDataDiffPack.scanData0.ProfileID);
                if (profile0 == null)
                {
                    continue;
                }
                var profile1 = db_Profiles1.Find(p => p.ID == scanDataDiffPack.scanData1.ProfileID);
                if (profile1 == null)
                {
                    continue;
                }
                var lc_Boltmap = lc_BoltmapDatas1.Find(b => b.ProfileID == profile1.ID);
                if (lc_Boltmap == null)
                {
                    continue;
                }

                // Target holds device 1's target minus device 0's; the other header fields come
                // from device 1.
                var lc_DiffProfile1 = new Lc_DiffProfile()
                {
                    PName = profile1.PName,
                    Batch = profile1.Batch,
                    Number = profile1.Number,
                    BSD = profile1.BSD,
                    StartTime = profile1.StartTime,
                    EndTime = profile1.EndTime,
                    FilmLength = profile1.FilmLength,
                    IsFinished = profile1.IsFinished,
                    Target = profile1.Target - profile0.Target,
                    Tolerance = profile1.Tolerance,
                    CtrlLine = profile1.CtrlLine,
                    SRBegin = profile1.SRBegin,
                    SREnd = profile1.SREnd,

                    FilmWidth = lc_Boltmap.FilmWidth,
                    Map = lc_Boltmap.Map,

                    Target0 = profile0.Target,
                    Tolerance0 = profile0.Tolerance,
                    CtrlLine0 = profile0.CtrlLine,
                    Target1 = profile1.Target,
                    Tolerance1 = profile1.Tolerance,
                    CtrlLine1 = profile1.CtrlLine,
                };

                // A new profile row is started when none exists, when the last one is finished, or
                // when device 1's profile start time has changed. Otherwise the current row is
                // updated, and its ID is kept so later packs in the same loop update it as well.
                bool isInsert = false;
                if (lc_DiffProfile == null)
                {
                    isInsert = true;
                }
                else
                {
                    if (lc_DiffProfile.IsFinished)
                    {
                        isInsert = true;
                    }
                    else if (lc_DiffProfile.StartTime != profile1.StartTime)
                    {
                        isInsert = true;
                    }
                }

                if (isInsert)
                {
                    lc_DiffProfile1.ID = dbModel.TbProfile.FreeID;
                    lc_DiffProfile = lc_DiffProfile1;
                    var db_DiffProfile = DiffLcAutoMapperProfile.Mapper.Map<Db_DiffProfile>(lc_DiffProfile);
                    sqls.Add(SQLite.SQLiteHelper.GetInsertCommandText(db_DiffProfile));
                }
                else
                {
                    lc_DiffProfile1.ID = lc_DiffProfile.ID;
                    lc_DiffProfile = lc_DiffProfile1;
                    var db_DiffProfile = DiffLcAutoMapperProfile.Mapper.Map<Db_DiffProfile>(lc_DiffProfile);
                    sqls.Add(SQLite.SQLiteHelper.GetUpdateCommandText(db_DiffProfile, $"WHERE ID={db_DiffProfile.ID}"));
                }

                lc_DiffData.ID = dbModel.TbDiffData.FreeID;
                lc_DiffData.ProfileID = lc_DiffProfile.ID;
                var db_DiffData = DiffLcAutoMapperProfile.Mapper.Map<Db_DiffData>(lc_DiffData);
                sqls.Add(SQLite.SQLiteHelper.GetInsertCommandText(db_DiffData));

                // Advances only for packs actually saved, so skipped packs don't move the marker.
                LastScanDataId = lc_DiffData.ID1;
                LastScanDataTime = lc_DiffData.Time;
            }
            // Every statement for this poll goes in one transaction call. It isn't awaited, so the
            // method returns before the write finishes.
            dbModel.sqliteHelper.QueryTranAsync(sqls);
        }

        /// <summary>
        /// Rounds each value and keeps NaN as NaN; 3.14159 with 2 decimals gives 3.14.
        /// </summary>
        double[] Round(double[] datas, int decimals)
        {
            double[] retDatas = new double[datas.Count()];
            for (int i = 0; i < datas.Count(); i++)
            {
                if (!double.IsNaN(datas[i]))
                {
                    retDatas[i] = Math.Round(datas[i], decimals);
                }
                else
                {
                    retDatas[i] = double.NaN;
                }
            }
            return retDatas;
        }
        double Round(double data, int decimals)
        {
            if (!double.IsNaN(data))
            {
                return Math.Round(data, decimals);
            }
            else
            {
                return double.NaN;
            }
        }

        /// <summary>
        /// Subtracts datas0 read datas0_offset places further on, so offset 2 gives diff[0] =
        /// datas1[0] − datas0[2]. Indices outside datas0 and NaN inputs give NaN.
        /// </summary>
        double[] CalDiff(double[] datas1, double[] datas0, int datas0_offset)
        {
            double[] datas_diff = new double[datas1.Count()];
            for (int i = 0; i < datas_diff.Count(); i++)
            {
                int index = i + datas0_offset;
                if (index < 0)
                {
                    datas_diff[i] = double.NaN;
                    continue;
                }
                if (index >= datas0.Count())
                {
                    datas_diff[i] = double.NaN;
                    continue;
                }
                if (double.IsNaN(datas1[i]) || double.IsNaN(datas0[index]))
                {
                    datas_diff[i] = double.NaN;
                }
                else
                {
                    datas_diff[i] = datas1[i] - datas0[index];
                }
            }
            return datas_diff;
        }

        /// <summary>
        /// Element-wise datas1 − datas0 over datas1's length, so datas0 must be at least that long.
        /// NaN on either side gives NaN.
        /// </summary>
        double[] CalDiff(double[] datas1, double[] datas0)
        {
            double[] datas_diff = new double[datas1.Count()];
            for (int i = 0; i < datas_diff.Count(); i++)
            {
                if (double.IsNaN(datas1[i]) || double.IsNaN(datas0[i]))
                {
                    datas_diff[i] = double.NaN;
                }
                else
                {
                    datas_diff[i] = datas1[i] - datas0[i];
                }
            }
            return datas_diff;
        }

        /// <summary>
        /// Builds an array of the given size where element i takes datas_org[i − offset], so a
        /// positive offset shifts data toward higher indices. Offset 2, size 5 and [a,b,c,d,e] give
        /// [NaN,NaN,a,b,c].
        /// </summary>
        double[] Move(double[] datas_org, int offset, int size)
        {
            double[] datas_moved = new double[size];
            for(int i =0; i < datas_moved.Count(); i++)
            {
                int index = i - offset;
                if (index < 0)
                    datas_moved[i] = double.NaN;
                else if (index >= datas_org.Count())
                    datas_moved[i] = double.NaN;
                else
                    datas_moved[i] = datas_org[index];
            }
            return datas_moved;
        }

        /// <summary>
        /// Assumes the list is in time order and stops once the gap starts growing. Times :00, :20
        /// and :40 with target :25 give gaps of 25, 5 and 15, so it returns index 1. Equal gaps
        /// keep the earlier scan. An empty list, or a best gap over secTol, gives -1.
        /// </summary>
        int FindBestTarget(List<Lc_ScanData> lc_ScanDatas, DateTime targetDt, double secTol)
        {
            double diffMin = double.MaxValue;
            int index = -1;
            for (int i = 0; i < lc_ScanDatas.Count; i++)
            {
                Lc_ScanData scanData = lc_ScanDatas[i];
                var diff = Math.Abs((scanData.Time - targetDt).TotalSeconds);
                if (diff < diffMin)
                {
                    diffMin = diff;
                    index = i;
                }
                else if (diff > diffMin)
                {
                    break;
                }
            }
            if (diffMin > secTol)
                return -1;
            return index;
        }

        /// <summary>
        /// Averages up to Mix scans ending at index, walking backwards. It stops at the start of
        /// the list or at the first scan whose data length differs. NaN values are left out per
        /// element, so 2, NaN and 4 give 3, and an element with no valid values gives NaN.
        /// </summary>
        double[] CalMix(List<Lc_ScanData> lc_ScanDatas, int index)
        {
            double[] datas_mix = new double[lc_ScanDatas[index].Datas.Count()];
            int[] datas_count = new int[datas_mix.Count()];
            for (int i = 0; i < Mix; i++)
            {
                int index1 = index - i;
                if (index1 < 0)
                {
                    break;
                }
                Lc_ScanData lc_ScanData1 = lc_ScanDatas[index1];
                if (lc_ScanData1.Datas.Count() != datas_mix.Count())
                {
                    break;
                }
                for (int j = 0; j < datas_mix.Count(); j++)
                {
                    double data = lc_ScanData1.Datas[j];
                    if (!double.IsNaN(data))
                    {
                        datas_mix[j] += data;
                        datas_count[j]++;
                    }
                }
            }
            for (int i = 0; i < datas_mix.Count(); i++)
            {
                if (datas_count[i] > 0)
                    datas_mix[i] = datas_mix[i] / datas_count[i];
                else
                    datas_mix[i] = double.NaN;
            }
            return datas_mix;
        }

        /// <summary>
        /// The loop ends at its next delay or loop check. A poll already running finishes, because
        /// OnPoll doesn't see the token. IsRunning is cleared at once, so Start can begin a new
        /// loop.
        /// </summary>
        public void Stop()
        {
            if (!IsRunning)
                return;

            cancellationTokenSource.Cancel();
            IsRunning = false;
        }

        /// <summary>
        /// NaN values are ignored; if nothing is left, the result is NaN rather than an exception.
        /// </summary>
        private double Average(IEnumerable<double> array)
        {
            var arrayNoNan = array.Where(d =>
            {
                if (double.IsNaN(d)) return false;
                return true;
            });

            if (arrayNoNan.Count() == 0)
                return double.NaN;

            return arrayNoNan.Average();
        }

        /// <summary>
        /// Copies settings from ddgen.json in the working directory onto this object. Any failure,
        /// a missing file included, returns false and leaves the current values.
        /// </summary>
        public bool Load()
        {
            try
            {
                string jsonStr = File.ReadAllText("ddgen.json");
                JsonConvert.PopulateObject(jsonStr, this);
                return true;
            }
            catch(Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the settings mapped to a DDGenJsonDb as indented JSON, to the same file Load
        /// reads; any failure returns false.
        /// </summary>
        public bool Save()
        {
            try
            {
                var dddb = DDGenJsonDb.Mapper.Map<DDGenJsonDb>(this);
                File.WriteAllText("ddgen.json", JsonConvert.SerializeObject(dddb, Formatting.Indented));
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }
    }
}
