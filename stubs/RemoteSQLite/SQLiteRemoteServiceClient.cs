// Stand-in for the maker's RemoteSQLite library, which no registry serves: only the members this
// project calls. The client reaches the gauge's SQLite service through WSCF.
using System;
using System.Data;
using WSCF;

namespace RemoteSQLite
{
    public class ExecuteReaderReponse
    {
        public string ErrMsg { get; set; }
        public DataTable Ret { get; set; }
    }

    public interface ISQLiteRemoteService
    {
        /// <summary>
        /// Runs commandText on the database that connectionString names; the reply is an
        /// ExecuteReaderReponse.
        /// </summary>
        [Call(typeof(ExecuteReaderReponse))]
        void ExecuteReader(string connectionString, string commandText, int timeOutMs, AsyncCBHandler asyncDelegate, object asyncContext);
    }

    public class SQLiteRemoteServiceClient : Reflect_SeviceClient, ISQLiteRemoteService
    {
        protected override Type InterfaceType => typeof(ISQLiteRemoteService);

        public SQLiteRemoteServiceClient(string serverName, bool isByConnName, string addrOrConnName)
            : base(serverName, isByConnName, addrOrConnName)
        {
        }

        public void ExecuteReader(string connectionString, string commandText, int timeOutMs, AsyncCBHandler asyncDelegate, object asyncContext)
        {
            Call(nameof(ExecuteReader), new { connectionString, commandText, timeOutMs }, asyncDelegate, asyncContext);
        }
    }
}
