using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Timers;
using WebSocketSharp;


namespace WSCF
{
    public class WebSocketClient : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Set only by the socket's open and close handlers; Reflect_SeviceClient reads it to drop
        /// sends while disconnected.
        /// </summary>
        public bool IsConnected { get; private set; }

        /// <summary>
        /// Whole seconds left before the next reconnect attempt, truncated: 4.3 s left reads 4, and
        /// it stays 0 once an attempt is due.
        /// </summary>
        public int RetrySurplusSec { get; private set; }

        public string ServerName;
        protected WebSocket ws;

        Timer retry_timer;
        Stopwatch retry_stopwatch = new Stopwatch();


        Timer ping_timer;
        /// <summary>
        /// These flags make a tick return at once while a previous one still runs, since
        /// System.Timers.Timer can raise Elapsed again on another thread.
        /// </summary>
        bool ping_timer_ing = false;
        bool retry_timer_ing = false;
        public WebSocketClient(string serverName)
        {

            retry_timer = new Timer();
            retry_timer.AutoReset = true;
            retry_timer.Interval = 1000;
            retry_timer.Elapsed += Retry_timer_Elapsed;


            ping_timer = new Timer();
            ping_timer.AutoReset = true;
            ping_timer.Interval = 1000 * 10;
            ping_timer.Elapsed += Ping_timer_Elapsed;

            ServerName = serverName;
        }

        protected void Init(string addr)
        {

            ws = new WebSocket("ws://" + addr + "/" + ServerName);
            ws.OnMessage += Ws_OnMessage;
            ws.OnOpen += Ws_OnOpen;
            ws.OnClose += Ws_OnClose;
            // The countdown starts before connecting, so a connect that never opens is tried again
            // after five seconds.
            Retry();
            // Connect blocks until the handshake ends, so it runs off the caller's thread.
            Task.Factory.StartNew(() =>
            {
                ws.Connect();
            });
        }

        public void InitByConnName(string connName)
        {
            var addr = FObjServiceClientManager.Instance.Connect_to_Another_OBJSys(connName, this);
            Init(addr);
        }
        private void Ping_timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (ping_timer_ing)
                return;
            ping_timer_ing = true;
            ws.Ping();
            ping_timer_ing = false;
        }

        private void Retry_timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (retry_timer_ing)
                return;
            retry_timer_ing = true;
            try
            {
                if (UpdateRetryStatus())
                {
                    Retry();
                    // Here Connect runs on the timer thread; later ticks return until it finishes,
                    // and the Retry just before it restarts the five-second countdown.
                    ws.Connect();
                }
            }
            finally
            {
                retry_timer_ing = false;
            }
        }

        /// <summary>
        /// Restarting moves the next ping to ten seconds after the latest send; this is the only
        /// place the ping timer starts.
        /// </summary>
        public void TouchPing()
        {
            ping_timer.Stop();
            ping_timer.Start();
        }

        void StopPing()
        {
            ping_timer.Stop();
        }

        public void ReConnect(string addr)
        {


            if (ws == null)
            {
                Init(addr);
            }
            else
            {
                // The old socket's handlers are removed once it is closed, so a late event of its
                // own cannot mark the client disconnected or start a retry on the new socket.
                ws.Close();
                ws.OnMessage -= Ws_OnMessage;
                ws.OnOpen -= Ws_OnOpen;
                ws.OnClose -= Ws_OnClose;
                ws = new WebSocket("ws://" + addr + "/" + ServerName);
                ws.OnMessage += Ws_OnMessage;
                ws.OnOpen += Ws_OnOpen;
                ws.OnClose += Ws_OnClose;
                Retry();
                Task.Factory.StartNew(() =>
                {
                    ws.Connect();
                });
            }

        }

        void Retry()
        {
            retry_stopwatch.Restart();
            UpdateRetryStatus();
            retry_timer.Stop();
            retry_timer.Start();
        }

        void StopRetry()
        {
            retry_stopwatch.Stop();
            retry_timer.Stop();
        }
        /// <summary>
        /// Returns true once five seconds have passed since Retry: at 3.4 s elapsed it stores 1 and
        /// returns false, and at 5.2 s it stores 0 and returns true.
        /// </summary>
        bool UpdateRetryStatus()
        {
            TimeSpan ts = TimeSpan.FromSeconds(5) - retry_stopwatch.Elapsed;
            this.RetrySurplusSec = (int)(ts > TimeSpan.Zero ? ts : TimeSpan.Zero).TotalSeconds;
            return RetrySurplusSec <= 0;
        }

        private void Ws_OnClose(object sender, CloseEventArgs e)
        {
            IsConnected = false;
            // Restarting the countdown here makes reconnect attempts repeat every five seconds
            // until Dispose stops them.
            Retry();
            StopPing();
            OnClose();
        }

        private void Ws_OnOpen(object sender, EventArgs e)
        {
            IsConnected = true;
            StopRetry();
            // websocket-sharp drops a connection whose first message reaches either side while that
            // side is still opening it (it calls Delegate.BeginInvoke, which .NET does not support),
            // so OnOpen, which sends, runs a moment later.
            Task.Delay(100).ContinueWith(t => OnOpen());
        }

        private void Ws_OnMessage(object sender, MessageEventArgs e)
        {
            // Binary frames are dropped; only text reaches OnMessage.
            if (!e.IsText)
                return;
            OnMessage(e.Data);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void Dispose()
        {
            ws.Close();
            // Ws_OnClose, or a failed connect before it, has a retry counting down; a disposed client
            // stays closed.
            StopRetry();
            StopPing();
            FObjServiceClientManager.Instance.ObjClientDisponse(this);


        }

        protected void Send(string data)
        {
            // Each send counts as activity for the ping timer.
            ws.Send(data);
            TouchPing();
        }
    
        protected virtual void OnMessage(string msg)
        {

        }

        protected virtual void OnOpen()
        {

        }

        protected virtual void OnClose()
        {

        }


    }
}
