/*
 * Tests that serve Demo objects from WebSocket servers on loopback ports and check clients against
 * them: the first load of properties, property changes both ways without echo, calls with replies,
 * pushed events, reconnection and the client manager's name-to-address files. Serve starts a
 * server and records it in servers so that Dispose can stop it after each test. Connect serves the
 * shared demo object and returns only once the client is connected and holds its values. WaitFor
 * from the base class polls until a condition holds and fails the test if it never does.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;
using WebSocketSharp.Server;
using WSCF;
using WSCF.Example;
using Xunit;

namespace DoubleDataGenerate.Tests
{
    public interface IWideDemo : IDemo
    {
        int Hidden { get; set; }
    }

    /// <summary>
    /// A served Demo with a property beyond IDemo, and a client built on a wider interface.
    /// </summary>
    public class WideDemo : Demo
    {
        public int Hidden { get; set; }
    }

    /// <summary>
    /// The client declares IWideDemo through InterfaceType, but the server serves a plain WideDemo,
    /// so Hidden exists on both sides. SetProperty_ReachesOnlyTheServedInterface expects a
    /// client-side Hidden set to leave the server's Hidden at 0.
    /// </summary>
    public class WideDemoClient : DemoClient, IWideDemo
    {
        protected override System.Type InterfaceType => typeof(IWideDemo);
        public int Hidden { get; set; }

        /// <summary>
        /// false with an address, where the manager test passes true with a connection name.
        /// </summary>
        public WideDemoClient(string addr) : base(false, addr)
        {
        }
    }

    public class WSCFTests : WorkFolder
    {
        /// <summary>
        /// Every Serve call adds its server here, so Dispose can stop all of them, including a
        /// server restarted on a reused port.
        /// </summary>
        readonly List<WebSocketServer> servers = new List<WebSocketServer>();
        readonly Demo demo = new Demo() { Number = 1 };

        public override void Dispose()
        {
            servers.ForEach(s => s.Stop());
            base.Dispose();
        }

        string Serve(Demo demo, int port = 0)
        {
            // 0 picks a free port; passing a port lets a test serve again on an address a client
            // already uses.
            port = port == 0 ? FreePort() : port;
            servers.Add(Program.Serve(port, demo));
            return "127.0.0.1:" + port;
        }

        DemoClient Connect()
        {
            // Set before serving, so the WaitFor below proves the client's first load carried the
            // nested value as well.
            demo.Sub.Text = "a";
            var client = new DemoClient(false, Serve(demo));
            WaitFor(() => client.IsConnected && client.Number == 1 && client.Sub.Text == "a");
            return client;
        }

        static List<string> Changes(System.ComponentModel.INotifyPropertyChanged obj)
        {
            var changes = new List<string>();
            // Locked because the events may be raised off the test thread.
            obj.PropertyChanged += (s, e) => { lock (changes) changes.Add(e.PropertyName); };
            return changes;
        }

        [Fact]
        public void Open_GetsAllProperties()
        {
            var client = Connect();
            Assert.Equal((1, "a"), (client.Number, client.Sub.Text));
        }

        [Fact]
        public void PropertyChanges_ReachTheOtherSide_WithoutEcho()
        {
            var client = Connect();
            var clientChanges = Changes(client);
            var serverChanges = Changes(demo);

            demo.Number = 2;
            demo.Number = 3;
            demo.Sub.Text = "b";
            WaitFor(() => client.Number == 3 && client.Sub.Text == "b");

            client.Number = 4;
            client.Number = 5;
            client.Sub.Text = "c";
            WaitFor(() => demo.Number == 5 && demo.Sub.Text == "c");
            // The pause gives any echo time to arrive before counting. Each side must see Number
            // change exactly four times: on the client 2 and 3 received and 4 and 5 set; on the
            // server 2 and 3 set and 4 and 5 received. An echo would push a count above 4.
            Thread.Sleep(300);
            Assert.Equal(4, clientChanges.Count(c => c == nameof(Demo.Number)));
            Assert.Equal(4, serverChanges.Count(c => c == nameof(Demo.Number)));
            Assert.Equal((5, 5), (demo.Number, client.Number));
        }

        [Fact]
        public void SetProperty_ReachesOnlyTheServedInterface()
        {
            var wide = new WideDemo() { Number = 1 };
            var client = new WideDemoClient(Serve(wide));
            WaitFor(() => client.IsConnected && client.Number == 1);
            client.Hidden = 5;
            client.Number = 2;
            WaitFor(() => wide.Number == 2);
            Assert.Equal(0, wide.Hidden);
        }

        [Fact]
        public void Call_GetsTheTypedReply()
        {
            var client = Connect();
            object reply = null, context = null;
            // The callback gets back the context passed last ("ctx") together with the reply, 20 +
            // 22 = 42.
            client.Add(20, 22, (asyncContext, retData) => { context = asyncContext; reply = retData; }, "ctx");
            WaitFor(() => reply != null);
            Assert.Equal((42, "ctx"), ((int)reply, context));
        }

        [Fact]
        public void PushEvent_RunsTheTrigger()
        {
            var client = Connect();
            TickedEventArgs args = null;
            client.Ticked += (s, e) => args = (TickedEventArgs)e;
            demo.Tick(7);
            WaitFor(() => args != null);
            Assert.Equal(7, args.Count);
        }

        [Fact]
        public void WebSocketClient_RetriesUntilTheServerIsBack_ReConnectMovesIt()
        {
            var client = Connect();
            var surplus = new List<int>();
            // Records each countdown value the client reports while it waits to retry.
            client.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(client.RetrySurplusSec)) surplus.Add(client.RetrySurplusSec); };
            int port = servers[0].Port;
            servers[0].Stop();
            WaitFor(() => !client.IsConnected);
            // With no server on the port for 2.5 s, the client must still be disconnected.
            Thread.Sleep(2500);
            Assert.False(client.IsConnected);
            Serve(demo, port);
            WaitFor(() => client.IsConnected);
            // The countdown to the retry, at 0 the retry.
            var countdown = surplus.TakeWhile(s => s > 0).ToList();
            Assert.NotEmpty(countdown);
            // The values before the first 0 must never rise.
            Assert.Equal(countdown.OrderByDescending(s => s), countdown);
            Assert.Contains(0, surplus);

            var demo2 = new Demo() { Number = 9 };
            client.ReConnect(Serve(demo2));
            WaitFor(() => client.IsConnected && client.Number == 9);
            // Past a retry period, the client is still connected to the new address.
            Thread.Sleep(6000);
            demo2.Number = 10;
            WaitFor(() => client.IsConnected && client.Number == 10);
        }

        [Fact]
        public void ClientManager_ConnectsByName_ReConnectsEveryClientOfAName_Saves_DisposeClosesForGood()
        {
            var demoB = new Demo() { Number = 2 };
            string addrA = Serve(demo), addrB = Serve(demoB);
            // The saved file maps "a" to demo, the default file maps "a" to a port with no
            // listener and "b" to demoB. clientA reaching Number 1 shows the saved entry for "a"
            // wins, while "b" is found only in the defaults.
            File.WriteAllText("serviceManager.json", new JObject() { ["ConnAddrs"] = new JArray(new JObject() { ["ConnName"] = "a", ["Addr"] = addrA }) }.ToString());
            Directory.CreateDirectory("default");
            File.WriteAllText("default/serviceManager.default.json", new JArray(
                new JObject() { ["ConnName"] = "a", ["Addr"] = "127.0.0.1:" + FreePort() },
                new JObject() { ["ConnName"] = "b", ["Addr"] = addrB }).ToString());

            var clientA = new DemoClient(true, "a");
            var clientsB = new[] { new DemoClient(true, "b"), new DemoClient(true, "b") };
            WaitFor(() => clientA.Number == 1 && clientsB.All(c => c.Number == 2));

            string addrC = Serve(new Demo() { Number = 3 });
            // Both "b" clients must move to addrC while clientA keeps Number 1.
            FObjServiceClientManager.Instance.ReConnect("b", addrC);
            WaitFor(() => clientsB.All(c => c.Number == 3));
            Assert.Equal(1, clientA.Number);

            // A disposed client stays closed, and its proxy lets go of the served object.
            var sessions = servers[0].WebSocketServices["/Demo"].Sessions;
            // The private field behind the Ticked event; it is non-null while a handler is
            // subscribed.
            var ticked = typeof(Demo).GetField(nameof(Demo.Ticked), BindingFlags.Instance | BindingFlags.NonPublic);
            Assert.NotNull(ticked.GetValue(demo));
            clientA.Dispose();
            WaitFor(() => sessions.Count == 0);
            Assert.Null(ticked.GetValue(demo));
            // Waits past the retry time: no session may come back.
            Thread.Sleep(6000);
            Assert.Equal(0, sessions.Count);

            FObjServiceClientManager.Instance.Save();
            var saved = JObject.Parse(File.ReadAllText("serviceManager.json"))["ConnAddrs"];
            // Save writes both names, with "b" now at addrC.
            Assert.Equal(new[] { "a " + addrA, "b " + addrC }, saved.Select(c => c["ConnName"] + " " + c["Addr"]));
        }
    }
}
