/*
 * Runs WSCF end to end on the loopback address: a Demo is served over WebSocketSharp and a
 * DemoClient opens it by connection name. A series of steps each ends in Wait, which polls a
 * condition and prints the outcome. In order, the steps check the snapshot on open, pushes from
 * server to client, sets from client to server, an Add call and a Ticked push. They then check
 * reconnection after the server restarts, and a switch to a second server with ReConnect, before
 * Save writes the settings. Each step starts from the state the previous one left.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using WebSocketSharp.Server;

namespace WSCF.Example
{
    /// <summary>
    /// Serves a Demo on 127.0.0.1:24001 (and later 24002) and drives a client made by the connection
    /// name "demo" (default/serviceManager.default.json) through WSCF's jobs.
    /// </summary>
    public class Program
    {
        public static WebSocketServer Serve(int port, Demo demo)
        {
            var server = new WebSocketServer(IPAddress.Loopback, port);
            // WebSocketSharp creates a Reflect_Proxy for each session, and this initializer binds
            // every one of them to the same demo instance.
            server.AddWebSocketService<Reflect_Proxy>("/Demo", proxy => proxy.Init(typeof(IDemo), demo));
            server.Start();
            return server;
        }

        static void Wait(Func<string> what, Func<bool> done)
        {
            // Polls every 100 ms for at most 200 rounds, so a step waits up to about 20 seconds.
            for (int i = 0; i < 200 && !done(); i++)
                Thread.Sleep(100);
            // done is checked again so that a step that finished during the last sleep is not
            // reported as timed out; what runs only now, so it prints the values as they are at
            // the end of the wait.
            Console.WriteLine((done() ? "" : "(timed out) ") + what());
        }

        static void Main(string[] args)
        {
            // Each run starts from default/serviceManager.default.json; Save() below writes serviceManager.json.
            File.Delete("serviceManager.json");
            var demo = new Demo() { Number = 1 };
            demo.Sub.Text = "hello";
            var server = Serve(24001, demo);

            var client = new DemoClient(true, "demo");
            // Looks up the changed property by name on the client through reflection, to print its
            // current value.
            client.PropertyChanged += (s, e) => Console.WriteLine($"  client: {e.PropertyName} = {client.GetType().GetProperty(e.PropertyName).GetValue(client)}");
            client.Ticked += (s, e) => Console.WriteLine($"  client: Ticked, Count = {((TickedEventArgs)e).Count}");

            // Nothing has been changed yet, so Number 1 and Text "hello" can only have come from
            // the served demo.
            Wait(() => $"snapshot on open: Number = {client.Number}, Sub.Text = {client.Sub.Text}", () => client.Number == 1 && client.Sub.Text == "hello");

            demo.Number = 2;
            demo.Sub.Text = "pushed";
            // Only Sub.Text is awaited; Number is printed as it stands when the wait ends.
            Wait(() => $"server change pushed: Number = {client.Number}, Sub.Text = {client.Sub.Text}", () => client.Sub.Text == "pushed");

            client.Number = 3;
            client.Sub.Text = "set by client";
            Wait(() => $"client set sent: server Number = {demo.Number}, Sub.Text = {demo.Sub.Text}", () => demo.Sub.Text == "set by client");

            int sum = 0;
            // The callback stores the reply, cast to int, the type named by the Call attribute on
            // IDemo.Add.
            client.Add(20, 22, (context, ret) => sum = (int)ret, null);
            Wait(() => $"call: Add(20, 22) = {sum}", () => sum == 42);

            demo.Tick(7);
            // Nothing is awaited for the tick: the fixed pause gives the client's Ticked handler
            // time to print before the server stops.
            Thread.Sleep(500);

            server.Stop();
            Wait(() => $"server stopped: IsConnected = {client.IsConnected}, RetrySurplusSec = {client.RetrySurplusSec}", () => !client.IsConnected);
            // The same port and the same demo are served again, so the client can reconnect with
            // its settings unchanged.
            server = Serve(24001, demo);
            Wait(() => $"server back: IsConnected = {client.IsConnected}", () => client.IsConnected);

            var demo2 = new Demo() { Number = 100 };
            var server2 = Serve(24002, demo2);
            // demo2 starts with Number 100, so a client Number of 100 shows that it now mirrors
            // the second server.
            FObjServiceClientManager.Instance.ReConnect("demo", "127.0.0.1:24002");
            Wait(() => $"ReConnect(\"demo\", 127.0.0.1:24002): IsConnected = {client.IsConnected}, Number = {client.Number}", () => client.Number == 100);

            // The file written here is printed, and Main deletes it at the start of the next run.
            FObjServiceClientManager.Instance.Save();
            Console.WriteLine("Save(): serviceManager.json = " + File.ReadAllText("serviceManager.json"));
            server.Stop();
            server2.Stop();
        }
    }
}
