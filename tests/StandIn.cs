using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using dBadge2_Download_Utility.InstrumentModel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace dBadge2_Download_Utility.Tests
{
    /// <summary>
    /// Runs the instrument stand-in of stubs/ at /dev/ttyUSB0, where the program's port scan finds
    /// it, until disposed.
    /// </summary>
    internal sealed class StandIn : IDisposable
    {
        public static readonly string StubsFolder = FindStubsFolder();

        private readonly Process process;

        public StandIn(params string[] arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("python3", "-u \"" + Path.Combine(StubsFolder, "instrument_standin.py") + "\" " + string.Join(" ", arguments))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            process = Process.Start(start);
            Assert.Equal("/dev/ttyUSB0", process.StandardOutput.ReadLine());
        }

        public string ReadLine()
        {
            Task<string> line = process.StandardOutput.ReadLineAsync();
            Assert.True(line.Wait(10000));
            return line.Result;
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
            // SIGKILL leaves the stand-in's port link behind.
            File.Delete("/dev/ttyUSB0");
        }

        /// <summary>
        /// Opens the main window on this thread, with a synchronization context so that the
        /// workers' reports and awaits come back to it.
        /// </summary>
        public static MainForm OpenMainForm()
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            MainForm form = new MainForm();
            form.Show();
            return form;
        }

        /// <summary>
        /// Opens the main window and presses Find instrument, as a user does first.
        /// </summary>
        public static MainForm OpenMainFormAndFind()
        {
            MainForm form = OpenMainForm();
            Task find = form.FindInstrumentAsync();
            Pump(() => find.IsCompleted);
            return form;
        }

        /// <summary>
        /// Runs the window's messages until done, as the program's message loop would.
        /// </summary>
        public static void Pump(Func<bool> done, int seconds = 60)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(done());
        }

        /// <summary>
        /// The instrument's own serial port, to see whether a job left it open.
        /// </summary>
        public static SerialPort PortOf(Instrument instrument)
        {
            return (SerialPort)typeof(Instrument).GetField("port", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(instrument);
        }

        private static string FindStubsFolder()
        {
            DirectoryInfo folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(folder.FullName, "stubs")))
            {
                folder = folder.Parent;
            }
            return Path.Combine(folder.FullName, "stubs");
        }
    }
}
