using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The COM link is one shared instance, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyneFen.Tests
{
    /// <summary>
    /// A pseudo-terminal at PortName made by socat and joined to a far end: the controller
    /// stand-in as the README starts it, or a second pseudo-terminal at FarName that a test
    /// answers itself.
    /// </summary>
    sealed class Socat : IDisposable
    {
        static readonly string dir = Directory.CreateTempSubdirectory("synefen").FullName;
        static int count;
        readonly Process process;

        public string PortName { get; } = Path.Combine(dir, "tty" + ++count);
        public string FarName { get; } = Path.Combine(dir, "tty" + ++count);

        public static Socat StandIn(string wheels = "3")
        {
            string dll = Path.Combine(AppContext.BaseDirectory, "ControllerStandIn.dll");
            return new Socat("EXEC:dotnet " + dll + " " + wheels, "OptoSpin stand-in ready");
        }

        public Socat() : this(null, null)
        {
        }

        private Socat(string farEnd, string readyLine)
        {
            var start = new ProcessStartInfo("socat") { RedirectStandardError = true };
            start.ArgumentList.Add("PTY,link=" + PortName + ",raw,echo=0");
            start.ArgumentList.Add(farEnd ?? "PTY,link=" + FarName + ",raw,echo=0");
            process = Process.Start(start);
            if (readyLine != null && process.StandardError.ReadLine() != readyLine)
                throw new InvalidOperationException("socat did not start " + farEnd);
            var watch = Stopwatch.StartNew();
            while (!(File.Exists(PortName) && (farEnd != null || File.Exists(FarName))) && watch.ElapsedMilliseconds < 10000)
                System.Threading.Thread.Sleep(10);
        }

        public void Dispose()
        {
            OptoSpinCOMInterface.Instance.ClosePort();
            process.Kill(true);
            process.WaitForExit();
        }
    }
}
