using System;
using DoubleDataGenerate.Core;

namespace DoubleDataGenerate
{
    /// <summary>
    /// Starts the service in the working folder (ddgen.json) and prints its messages until Enter.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            DDGen ddGen = DDGen.Instance;
            ddGen.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(DDGen.Msg))
                    Console.WriteLine(DateTime.Now + " " + ddGen.Msg);
                else if (e.PropertyName == nameof(DDGen.ErrMsg))
                    Console.WriteLine(DateTime.Now + " ErrMsg: " + ddGen.ErrMsg);
            };
            Console.ReadLine();
            ddGen.Stop();
        }
    }
}
