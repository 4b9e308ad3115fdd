/*
 * Declares the contract that a served object and its WSCF client share, and one implementation for
 * each side. IDemo has a number, a sub-object, an asynchronous Add and a Ticked event. Demo is the
 * object that Program serves. DemoClient forwards Add through the base class's Call and raises
 * Ticked locally when Trigger_Ticked is called.
 */
using System;
using System.ComponentModel;
using WSCF;

namespace WSCF.Example
{
    public interface IDemo : INotifyPropertyChanged
    {
        int Number { get; set; }

        [PropertyPush]
        DemoSub Sub { get; }

        /// <summary>
        /// The reply does not come back as a return value: it reaches asyncDelegate together with
        /// asyncContext, and the attribute names int as its type.
        /// </summary>
        [Call(typeof(int))]
        void Add(int a, int b, AsyncCBHandler asyncDelegate, object asyncContext);

        [Push(typeof(TickedEventArgs))]
        event EventHandler Ticked;
    }

    public class DemoSub : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public string Text { get; set; }
    }

    public class TickedEventArgs : EventArgs
    {
        public int Count { get; set; }
    }

    /// <summary>
    /// The served object.
    /// </summary>
    public class Demo : IDemo
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler Ticked;
        public int Number { get; set; }
        public DemoSub Sub { get; } = new DemoSub();

        public void Add(int a, int b, AsyncCBHandler asyncDelegate, object asyncContext)
        {
            // The callback runs on the caller's thread before Add returns, so Add(20, 22) hands 42
            // to it at once.
            asyncDelegate(asyncContext, a + b);
        }

        public void Tick(int count)
        {
            // Ticked is a plain EventHandler, so receivers cast the EventArgs back to
            // TickedEventArgs, as Program does.
            Ticked?.Invoke(this, new TickedEventArgs() { Count = count });
        }
    }

    /// <summary>
    /// The client's mirror of a served Demo.
    /// </summary>
    public class DemoClient : Reflect_SeviceClient, IDemo
    {
        protected override Type InterfaceType => typeof(IDemo);
        public event EventHandler Ticked;
        public int Number { get; set; }
        public DemoSub Sub { get; } = new DemoSub();

        /// <summary>
        /// Program passes true with the connection name "demo"; "Demo" is the same path under which
        /// Program serves the object.
        /// </summary>
        public DemoClient(bool isByConnName, string addrOrConnName) : base("Demo", isByConnName, addrOrConnName)
        {
        }

        public void Add(int a, int b, AsyncCBHandler asyncDelegate, object asyncContext)
        {
            // The anonymous object carries the arguments under the names a and b, the same as the
            // parameter names in IDemo.Add.
            Call(nameof(Add), new { a, b }, asyncDelegate, asyncContext);
        }

        public void Trigger_Ticked(TickedEventArgs e)
        {
            Ticked?.Invoke(this, e);
        }
    }
}
