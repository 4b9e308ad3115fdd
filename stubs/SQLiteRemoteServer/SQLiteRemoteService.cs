// Stand-in for the gauge's remote SQLite service, a server program: it serves ISQLiteRemoteService
// through WSCF on ws://127.0.0.1:PORT/SQLiteRemote and runs each query on a SQLite file of its data
// folder. Usage: SQLiteRemoteServer PORT DATA_FOLDER
using RemoteSQLite;
using SQLite;
using System;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using WebSocketSharp.Server;
using WSCF;

namespace SQLiteRemoteServer
{
    public class SQLiteRemoteService : ISQLiteRemoteService
    {
        readonly string dataFolder;

        public SQLiteRemoteService(string dataFolder)
        {
            this.dataFolder = dataFolder;
        }

        /// <summary>
        /// The file that the connection string's Data Source names (a Windows path too) is looked
        /// up by its name in the data folder.
        /// </summary>
        public void ExecuteReader(string connectionString, string commandText, int timeOutMs, AsyncCBHandler asyncDelegate, object asyncContext)
        {
            var reponse = new ExecuteReaderReponse();
            try
            {
                var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
                string path = Path.Combine(dataFolder, builder["Data Source"].ToString().Split('\\', '/').Last());
                if (!File.Exists(path))
                    throw new FileNotFoundException("没有数据库文件 " + path);
                reponse.Ret = new SQLiteHelper(path).ExecuteReader(commandText);
            }
            catch (Exception e)
            {
                reponse.ErrMsg = e.Message;
            }
            asyncDelegate(asyncContext, reponse);
        }

        public static WebSocketServer Start(int port, string dataFolder)
        {
            var service = new SQLiteRemoteService(dataFolder);
            var server = new WebSocketServer(IPAddress.Loopback, port);
            server.AddWebSocketService<Reflect_Proxy>("/SQLiteRemote", proxy => proxy.Init(typeof(ISQLiteRemoteService), service));
            server.Start();
            return server;
        }

        static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args[1]);
            Console.WriteLine($"SQLiteRemote: ws://127.0.0.1:{args[0]}/SQLiteRemote, {Path.GetFullPath(args[1])}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
