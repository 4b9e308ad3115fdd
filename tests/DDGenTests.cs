/*
 * xUnit tests for DDGen, run in the working folder that WorkFolder provides. They cover saving and
 * loading the settings, pruning of the diff database, and the poll that pairs each device-1 scan
 * with the device-0 scan of the same film and writes diff rows. Helpers build gauge databases with
 * ThkDbModel, serve each one through SQLiteRemoteService on a free port, write ddgen.json and
 * create and initialise a DDGen. Dispose stops every DDGen and then every server a test created. A
 * poll is detected through SurplusSec changes, and diff rows are read back from one fixed database
 * path.
 */
using DoubleDataGenerate.Core;
using DoubleDataGenerate.Core.Model;
using Newtonsoft.Json.Linq;
using SQLite;
using SQLiteRemoteServer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using WebSocketSharp.Server;
using Xunit;

namespace DoubleDataGenerate.Tests
{
    public class DDGenTests : WorkFolder
    {
        /// <summary>
        /// The diff database is opened at this fixed absolute path rather than under folder.
        /// </summary>
        const string DiffDbPath = @"D:\flydata\diff_history.sqlite3";
        /// <summary>
        /// Truncated to whole seconds, so times written to the databases and read back compare
        /// equal; 12:00:05.734 becomes 12:00:05.
        /// </summary>
        readonly DateTime now = new DateTime(DateTime.Now.Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond);
        readonly List<WebSocketServer> servers = new List<WebSocketServer>();
        readonly List<DDGen> ddGens = new List<DDGen>();

        public override void Dispose()
        {
            // The DDGens stop before the servers they poll, and the base class cleans up last.
            ddGens.ForEach(d => d.Stop());
            servers.ForEach(s => s.Stop());
            base.Dispose();
        }

        /// <summary>
        /// A gauge's history.sqlite3 in its own folder, made with ThkDbModel, served by the stand-in
        /// service; returns its address.
        /// </summary>
        string Gauge(string name, params object[] rows)
        {
            // Each gauge needs its own folder, because the service looks files up by name and
            // every gauge database is called history.sqlite3.
            string gaugeFolder = Path.Combine(folder, name);
            Directory.CreateDirectory(gaugeFolder);
            var model = Model(gaugeFolder);
            model.Init();
            Add(model, rows);
            int port = FreePort();
            servers.Add(SQLiteRemoteService.Start(port, gaugeFolder));
            return "127.0.0.1:" + port;
        }

        static void Add(ThkDbModel model, params object[] rows)
        {
            // All rows go in one transaction; GetInsertCommandText takes the table from each row's
            // type, so profiles, boltmaps and scans can be mixed in one call.
            model.sqliteHelper.QueryTran(rows.Select(SQLiteHelper.GetInsertCommandText).ToList());
        }

        static ThkDbModel Model(string gaugeFolder) => new ThkDbModel(Path.Combine(gaugeFolder, "history.sqlite3"));

        /// <summary>
        /// The arguments are id, profile, time, velocity in m/min, film begin and end, then the
        /// data points.
        /// </summary>
        static Db_ScanData Scan(long id, long profileID, DateTime time, double velocity, int filmBegin, int filmEnd, params double[] datas)
        {
            return ThkLcAutoMapperProfile.Mapper.Map<Db_ScanData>(new Lc_ScanData()
            {
                ID = id, ProfileID = profileID, Time = time, Velocity = velocity, FilmBegin = filmBegin, FilmEnd = filmEnd, Datas = datas
            });
        }

        Db_Profile Profile(long id, double target, DateTime startTime, bool isFinished = false)
        {
            // EndTime is always now; only the ID, StartTime, Target and IsFinished vary between
            // profiles.
            return new Db_Profile() { ID = id, PName = "P" + id, StartTime = startTime, EndTime = now, Target = target, IsFinished = isFinished };
        }

        static Db_BoltmapData Boltmap(long id, long profileID, int filmWidth)
        {
            // Every boltmap holds the single range 1 to 5, which the poll test reads back as
            // Map[0].
            return ThkLcAutoMapperProfile.Mapper.Map<Db_BoltmapData>(new Lc_BoltmapData()
            {
                ID = id, ProfileID = profileID, FilmWidth = filmWidth, Map = new[] { new Misc.Range() { Begin = 1, End = 5 } }
            });
        }

        DDGen Start(string addr0, string addr1)
        {
            // Distance 40 and Mix 2 are the values that the poll test's worked numbers assume.
            File.WriteAllText("ddgen.json", new JObject() { ["Addr0"] = addr0, ["Addr1"] = addr1, ["Distance"] = 40, ["Mix"] = 2 }.ToString());
            // A new DDGen rather than DDGen.Instance, so every test, and each of the four DDGens
            // in the error test, has its own state.
            var ddGen = new DDGen();
            ddGen.Init();
            ddGens.Add(ddGen);
            return ddGen;
        }

        /// <summary>
        /// Waits until the loop has finished its next poll (SurplusSec counts down from 10 again).
        /// </summary>
        static void WaitPoll(params DDGen[] ddGens)
        {
            int polled = 0;
            foreach (var ddGen in ddGens)
            {
                bool counting = false;
                // A cycle counts only when SurplusSec reaches 1 and then comes back to 10. A
                // countdown already under way when the handler is added is therefore counted only
                // once it has run through a full cycle.
                ddGen.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName != nameof(DDGen.SurplusSec)) return;
                    if (ddGen.SurplusSec == 1) counting = true;
                    else if (ddGen.SurplusSec == 10 && counting)
                    {
                        counting = false;
                        Interlocked.Increment(ref polled);
                    }
                };
            }
            // Waits for as many counted cycles as there are DDGens passed, with 30 given to
            // WaitFor as its limit.
            WaitFor(() => polled >= ddGens.Length, 30);
        }

        static (List<Lc_DiffProfile>, List<Lc_DiffData>) DiffRows(int count)
        {
            var model = new DiffDbModel(DiffDbPath);
            model.Init();
            // Waits for at least count data rows, then maps the newest 100 profiles and data rows
            // to their Lc_ forms.
            WaitFor(() => model.TbDiffData.Last(100).Count >= count);
            return (DiffLcAutoMapperProfile.Mapper.Map<List<Lc_DiffProfile>>(model.TbProfile.Last(100)),
                DiffLcAutoMapperProfile.Mapper.Map<List<Lc_DiffData>>(model.TbDiffData.Last(100)));
        }

        [Fact]
        public void Settings_SaveWritesFourMembers_LoadReadsThemBack()
        {
            var ddGen = new DDGen();
            // There is no ddgen.json in the fresh folder, so Load returns false and the defaults
            // stay.
            Assert.False(ddGen.Load());
            Assert.Equal("192.168.0.1:20000", ddGen.Addr0);
            Assert.Equal(6, ddGen.Mix);

            ddGen.Addr0 = "127.0.0.1:1";
            ddGen.MinVelocity = 9;
            Assert.True(ddGen.Save());
            var json = JObject.Parse(File.ReadAllText("ddgen.json"));
            // MinVelocity was set too, but only these four keys are written.
            Assert.Equal(new[] { "Addr0", "Addr1", "Distance", "Mix" }, json.Properties().Select(p => p.Name).OrderBy(n => n));
            Assert.Equal("127.0.0.1:1", (string)json["Addr0"]);

            json["Addr1"] = "127.0.0.1:2";
            json["Distance"] = 55.5;
            json["Mix"] = 0;
            File.WriteAllText("ddgen.json", json.ToString());
            var loaded = new DDGen();
            Assert.True(loaded.Load());
            // Mix was written as 0 and is expected to load as 1.
            Assert.Equal(("127.0.0.1:1", "127.0.0.1:2", 55.5, 1), (loaded.Addr0, loaded.Addr1, loaded.Distance, loaded.Mix));
            // The 9 was set on the other instance and never saved, so this one has 3.0.
            Assert.Equal(3.0, loaded.MinVelocity);
        }

        [Fact]
        public void KeepDBSize_DeletesRowsOlderThanMonthsOfThirtyDays_AtLeastThree()
        {
            // Both addresses are free ports with no server behind them; this test only calls
            // KeepDBSize.
            var ddGen = Start("127.0.0.1:" + FreePort(), "127.0.0.1:" + FreePort());
            var model = new DiffDbModel(DiffDbPath);
            model.Init();
            var sqls = new List<string>();
            // With months of 30 days and at least three kept, KeepDBSize(1) cuts at 90 days: the
            // 100-day rows go and the 80-day rows stay.
            foreach (int days in new[] { 100, 80 })
            {
                sqls.Add(SQLiteHelper.GetInsertCommandText(new Db_DiffProfile() { ID = days, EndTime = now.AddDays(-days) }));
                sqls.Add(SQLiteHelper.GetInsertCommandText(new Db_DiffData() { ID = days, Time = now.AddDays(-days) }));
            }
            model.sqliteHelper.QueryTran(sqls);

            ddGen.KeepDBSize(1);

            Assert.Equal(new long[] { 80 }, model.TbProfile.Last(10).Select(p => p.ID));
            Assert.Equal(new long[] { 80 }, model.TbDiffData.Last(10).Select(d => d.ID));
        }

        [Fact]
        public void Poll_WritesDiffRows_ThenResumesAfterLastScanDataId()
        {
            DateTime start1 = now.AddHours(-1);
            // Device 1 scans at -60, -50 and -40 s; 40 m at 20 m/min is 120 s, so they match
            // device 0's scans at -180 and -170 s.
            string addr1 = Gauge("g1", Profile(1, 25, start1), Boltmap(1, 1, 1000),
                Scan(1, 1, now.AddSeconds(-60), 20, 0, 100, 10, 10, 10, 10),
                Scan(2, 1, now.AddSeconds(-50), 20, 0, 100, 14, 14, 14, 14),
                Scan(3, 1, now.AddSeconds(-40), 20, 0, 5, 18, 18, 18, 18));
            // Distance 40 m at 20 m/min: device 0 scanned the same film 2 minutes earlier, its film
            // centre 10 to the right, one data point.
            string addr0 = Gauge("g0", Profile(1, 20, start1),
                Scan(1, 1, now.AddSeconds(-180), 20, 10, 110, 1, 2, 3, 4),
                Scan(2, 1, now.AddSeconds(-170), 20, 10, 110, 3, 4, 5, 6),
                Scan(3, 1, now.AddSeconds(-160), 20, 10, 110, 5, 6, 7, 8),
                Scan(4, 1, now.AddSeconds(-150), 20, 10, 110, 1, 1, 1, 1),
                Scan(5, 1, now.AddSeconds(-140), 20, 10, 110, 1, 1, 1, 1));
            var ddGen = Start(addr0, addr1);
            ddGen.Start();
            WaitPoll(ddGen);

            // Waits for two diff rows, from scans 1 and 2.
            var (profiles, datas) = DiffRows(2);
            Assert.Equal("生成数据成功，最后一条设备1 ScanData.ID = 2", ddGen.Msg);
            Assert.False(ddGen.IsError);
            Assert.True(ddGen.IsConnected0 && ddGen.IsConnected1);
            // Scan 3 was not saved, and the recorded last ID and time are those of scan 2.
            Assert.Equal((2, now.AddSeconds(-50)), (ddGen.LastScanDataId, ddGen.LastScanDataTime));
            var profile = Assert.Single(profiles);
            // The diff target is 25 - 20 = 5; the width and the map come from device 1's boltmap.
            Assert.Equal((5.0, 20.0, 25.0, 1000, 1, 5), (profile.Target, profile.Target0, profile.Target1, profile.FilmWidth, profile.Map[0].Begin, profile.Map[0].End));
            // Scan 3's film is under 10 wide: it is not saved.
            Assert.Equal(new long[] { 1, 2 }, datas.Select(d => d.ID1));
            Assert.Equal(new long[] { 1, 2 }, datas.Select(d => d.ID0));
            Assert.Equal(new[] { 10.0, 10, 10, 10 }, datas[0].Datas1);
            // Device 0's [1, 2, 3, 4] is shifted left by one point to line it up with device 1,
            // which leaves NaN at the end.
            Assert.Equal(new[] { 2.0, 3, 4, double.NaN }, datas[0].Datas0);
            // The difference is device 1 minus device 0: 10 - 2, 10 - 3, 10 - 4, then NaN.
            Assert.Equal(new[] { 8.0, 7, 6, double.NaN }, datas[0].Datas);
            // Scan 2 averages itself with scan 1 (Mix 2) on both sides.
            Assert.Equal(new[] { 12.0, 12, 12, 12 }, datas[1].Datas1);
            // Mixing scans 1 and 2 of device 0 gives [2, 3, 4, 5], and after the shift [3, 4, 5,
            // NaN].
            Assert.Equal(new[] { 3.0, 4, 5, double.NaN }, datas[1].Datas0);
            Assert.Equal(new[] { 9.0, 8, 7, double.NaN }, datas[1].Datas);
            // 8 is the mean of 9, 8 and 7 with NaN left out; 4 is the mean of 3, 4 and 5.
            Assert.Equal((8.0, 4.0, 12.0), (datas[1].Avg, datas[1].Avg0, datas[1].Avg1));
            // Time0 is the time of the matched device-0 scan, 120 s before device 1's scan at -50
            // s.
            Assert.Equal(now.AddSeconds(-170), datas[1].Time0);

            // Scan 4 updates the unfinished profile; scan 5 has a new StartTime, and scan 6 follows a
            // finished profile: each gets a new one.
            var model1 = Model(Path.Combine(folder, "g1"));
            // The target of unfinished profile 1 changes to 26, which scan 4 then picks up.
            model1.sqliteHelper.QueryTran(new List<string> { SQLiteHelper.GetUpdateCommandText(Profile(1, 26, start1), "WHERE ID=1") });
            Add(model1, Profile(2, 30, now.AddMinutes(-1), true), Boltmap(2, 2, 900),
                Scan(4, 1, now.AddSeconds(-30), 20, 0, 100, 10, 10, 10, 10),
                Scan(5, 2, now.AddSeconds(-20), 20, 0, 100, 10, 10, 10, 10),
                Scan(6, 2, now.AddSeconds(-10), 20, 0, 100, 10, 10, 10, 10));
            WaitPoll(ddGen);

            (profiles, datas) = DiffRows(5);
            Assert.Equal("生成数据成功，最后一条设备1 ScanData.ID = 6", ddGen.Msg);
            Assert.Equal(new long[] { 1, 2, 4, 5, 6 }, datas.Select(d => d.ID1));
            // Diff profile IDs count from 0: scans 1, 2 and 4 share the first, and scans 5 and 6
            // each start a new one.
            Assert.Equal(new long[] { 0, 0, 0, 1, 2 }, datas.Select(d => d.ProfileID));
            // Scans 5 and 6 both match device 0 scan 5, and both rows are lined up alike.
            Assert.Equal(new long[] { 1, 2, 4, 5, 5 }, datas.Select(d => d.ID0));
            // Device 1's 10s minus device 0's mixed 1s gives 9, with the last point NaN after the
            // shift.
            Assert.All(datas.Skip(3), d => Assert.Equal(new[] { 9.0, 9, 9, double.NaN }, d.Datas));
            // 26 - 20 for the updated first profile, and 30 - 20 for both profiles made from
            // profile 2.
            Assert.Equal(new[] { 6.0, 10, 10 }, profiles.Select(p => p.Target));
            Assert.Equal(new[] { 1000, 900, 900 }, profiles.Select(p => p.FilmWidth));

            // A poll with no new scans: the last ID stays 6 and no row is added.
            WaitPoll(ddGen);
            Assert.Equal("获取设备1 数据成功, 但没有数据更新", ddGen.Msg);
            Assert.Equal((6, now.AddSeconds(-10)), (ddGen.LastScanDataId, ddGen.LastScanDataTime));
            Assert.Equal(5, DiffRows(5).Item2.Count);

            ddGen.Stop();
            // After Stop the countdown is expected to freeze, so SurplusSec keeps its value
            // through 1.5 seconds.
            int surplusSec = ddGen.SurplusSec;
            Thread.Sleep(1500);
            Assert.Equal((false, surplusSec), (ddGen.IsRunning, ddGen.SurplusSec));
        }

        [Fact]
        public void Poll_ErrorPaths_WriteNoRows()
        {
            // Nothing listens on this port, so every poll of it fails.
            string deadAddr = "127.0.0.1:" + FreePort();
            var unreachable = Start(deadAddr, deadAddr);
            // Its only device-1 scan is an hour old, and the poll is expected to find nothing new.
            var noNewScans = Start(deadAddr, Gauge("old", Profile(1, 20, now), Scan(1, 1, now.AddHours(-1), 20, 0, 100, 1)));
            // 2.9 m/min is under the default MinVelocity of 3.
            var slow = Start(deadAddr, Gauge("slow", Profile(1, 20, now), Scan(1, 1, now.AddSeconds(-30), 2.9, 0, 100, 1)));
            // At 3 m/min device 0 scanned the film 800 s earlier; its only scan is 70 s off that.
            var noMatch = Start(Gauge("far0", Profile(1, 20, now), Scan(1, 1, now.AddSeconds(-760), 3, 0, 100, 1)),
                Gauge("far1", Profile(1, 20, now), Scan(1, 1, now.AddSeconds(-30), 3, 0, 100, 1)));
            // A Stop and Start during unreachable's first poll leave one loop, failing once a cycle.
            int failedPolls = 0;
            bool restarted = false;
            // Only ErrMsg values with the prefix asserted below are counted. The first ErrMsg
            // without that prefix makes the handler Stop and Start the DDGen from inside itself,
            // once.
            unreachable.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName != nameof(DDGen.ErrMsg)) return;
                if (unreachable.ErrMsg.StartsWith("获取设备1")) Interlocked.Increment(ref failedPolls);
                else if (!restarted)
                {
                    restarted = true;
                    unreachable.Stop();
                    unreachable.Start();
                }
            };
            // All four start together, so the first poll of each runs in parallel.
            ddGens.ForEach(d => d.Start());
            WaitPoll(unreachable, noNewScans, slow, noMatch);

            Assert.True(unreachable.IsError);
            Assert.StartsWith("获取设备1 数据异常", unreachable.ErrMsg);
            Assert.False(unreachable.IsConnected1);
            Assert.False(noNewScans.IsError, noNewScans.ErrMsg);
            Assert.Equal("获取设备1 数据成功, 但没有数据更新", noNewScans.Msg);
            // Under MinVelocity the poll ends before it works out the travel time.
            Assert.Equal(TimeSpan.Zero, slow.DistanceTs);
            Assert.Null(slow.Msg);
            // 40 m at 3 m/min is 800 s, compared to three decimal places.
            Assert.Equal(800, noMatch.DistanceTs.TotalSeconds, 3);
            Assert.True(noMatch.IsError);
            var model = new DiffDbModel(DiffDbPath);
            model.Init();
            // No DDGen here wrote a diff row.
            Assert.Empty(model.TbDiffData.Last(1));
            // Waits for two counted failures, with 15 given to WaitFor as its limit.
            WaitFor(() => failedPolls >= 2, 15);
            Thread.Sleep(2000);
            // Still exactly 2 after two more seconds, which is what a single loop left by the
            // restart gives.
            Assert.Equal(2, failedPolls);
        }

        [Fact]
        public void ThkDbModel_FillsAndReadsBackSampleData()
        {
            var model = Model(folder);
            model.Init();
            // The values include a negative and one beyond 16 bits, so the round trip has to keep
            // both sign and magnitude.
            var sample = new Lc_SampleData() { ID = 3, Time = now, SampleADs = new[] { 1, -2, 300000 } };
            Add(model, ThkLcAutoMapperProfile.Mapper.Map<Db_SampleData>(sample));

            // Read back through the table and mapped to the Lc_ form, so both mapping directions
            // are exercised.
            var read = ThkLcAutoMapperProfile.Mapper.Map<Lc_SampleData>(model.TbSampleData.Last(1).Single());
            Assert.Equal((3, now), (read.ID, read.Time));
            Assert.Equal(new[] { 1, -2, 300000 }, read.SampleADs);
        }
    }
}
