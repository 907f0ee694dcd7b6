// What the tests run the program with: the venue stand-in on loopback, the program started
// through Program.Main on a UI thread of its own, and a MetaTrader terminal played through a
// binding of its own to the bridge stand-in.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using Com.Lmax.Api;
using Xunit;

namespace LmaxExporter.Tests
{
    /// <summary>
    /// Every test class marked with the "program" collection shares one StandIns instance. xUnit
    /// runs the tests of one collection one at a time, which the static state in Program needs.
    /// </summary>
    [CollectionDefinition("program")]
    public class ProgramCollection : ICollectionFixture<StandIns> { }

    /// <summary>The shared venue, a bridge state and a working folder of this run's own, removed at the end.</summary>
    public sealed class StandIns : IDisposable
    {
        /// <summary>
        /// The process id keeps each run's shared-memory name apart. Dispose deletes the matching
        /// object under /dev/shm, where Linux keeps POSIX shared memory.
        /// </summary>
        private static readonly string Shm = "/MTDataEx-tests-" + Process.GetCurrentProcess().Id;
        public readonly Venue Venue;

        public StandIns()
        {
            // This is set before any bridge binding is created, so every binding in this process
            // sees the run's own name.
            Environment.SetEnvironmentVariable("MTDATAEX_SHM", Shm);
            // The working folder is the temp path plus the name without its leading slash, for
            // example /tmp/MTDataEx-tests-4242 for process 4242. The relative Settings.xml and the
            // "bridge" folder that the tests write land there.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Shm.Substring(1))).FullName;
            Venue = new Venue();
        }

        public void Dispose()
        {
            Venue.Dispose();
            File.Delete("/dev/shm" + Shm);
            string folder = Environment.CurrentDirectory;
            // The folder is left before it is deleted, because it is still the current directory
            // at this point.
            Environment.CurrentDirectory = Path.GetTempPath();
            Directory.Delete(folder, true);
        }
    }

    public sealed class Venue : IDisposable
    {
        public readonly int Port;
        private readonly Process process;
        private readonly List<string> lines = new List<string>();

        public Venue() : this(FreePort()) { }

        public Venue(int port)
        {
            Port = port;
            // The script is found four folders above the test binaries.
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/venue.py");
            process = new Process { StartInfo = new ProcessStartInfo("python3", "\"" + script + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true } };
            // Output arrives on another thread, so lines are added under the same lock that Count
            // reads under. The null that marks the end of the stream is dropped.
            process.OutputDataReceived += (sender, e) => { lock (lines) if (e.Data != null) lines.Add(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            // The constructor returns only once the port accepts a TCP connection, or it fails
            // after about ten seconds.
            App.Until(() => { try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; } }, "the venue");
        }

        public string Url { get { return "http://127.0.0.1:" + Port; } }

        /// <summary>The market side: sets the best bid and ask ("" for an empty side).</summary>
        public void Quote(string symbol, string bid, string ask)
        {
            using (var client = new WebClient { Proxy = null })
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                // The values are sent unescaped. An empty bid or ask leaves "bid=&" in the body,
                // which empties that side of the book.
                client.UploadString(Url + "/quote", "symbol=" + symbol + "&bid=" + bid + "&ask=" + ask);
            }
        }

        /// <summary>
        /// Counts the venue's output lines that contain the text, for example "/logout" or
        /// "token=token-0". The tests compare these counts before and after an action.
        /// </summary>
        public int Count(string text)
        {
            lock (lines) return lines.Count(line => line.Contains(text));
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 lets the system choose a free port. The listener is stopped so that the venue
            // can bind the port itself.
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>The program as Program.Main starts it, driven through its own controls.</summary>
    public sealed class App : IDisposable
    {
        private readonly Thread thread;

        public App(string demoUrl, string liveUrl, string user = "demo", string password = "demo", int accountType = 0)
            : this(new Form1.iniSettings { User = user, Password = password, DemoURL = demoUrl, RealURL = liveUrl, AccountType = accountType }) { }

        public App(Form1.iniSettings settings = null)
        {
            // With no settings, any Settings.xml left by an earlier test, or written by the test
            // itself, is what the window loads.
            if (settings != null)
                using (var stream = new FileStream("Settings.xml", FileMode.Create))
                    new XmlSerializer(typeof(Form1.iniSettings)).Serialize(stream, settings);
            // Program's fields are static and outlive each App. They are reset so that Until waits
            // for this window, not the last one, and starts with no symbols.
            Program.MainForm = null;
            Program.Symbols.Clear();
            Program.SymbolNames.Clear();
            // Main is private, so it is found by reflection. It runs on its own STA thread because
            // Windows Forms needs one, and Application.Run blocks that thread until the window
            // closes.
            thread = new Thread(() => typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Demo_URL being non-null is taken as the sign that the form has read its settings.
            Until(() => Form != null && Form.Demo_URL != null, "the window");
        }

        public Form1 Form { get { return Program.MainForm; } }

        public T Do<T>(Func<T> action)
        {
            // Invoke runs the delegate on the window's UI thread and blocks until it returns, so
            // controls are read and changed only on that thread.
            return (T)Form.Invoke(action);
        }

        public Control Control(string name)
        {
            // The search reaches nested controls. A name that matches nothing throws on the [0].
            return Form.Controls.Find(name, true)[0];
        }

        public string Log { get { return Do(() => Form.GetLogTextBox().Text); } }

        public void Click(string button)
        {
            // The true result serves only to fit Do's Func<T>.
            Do(() => { ((Button)Control(button)).PerformClick(); return true; });
        }

        public void Start(string awaited)
        {
            Click("Start_button");
            WaitLog(awaited);
        }

        public void WaitLog(string text)
        {
            Until(() => Log.Contains(text), text);
        }

        /// <summary>Brings the heartbeat's 60 s counter to its end, and waits for the tick that restarts it.</summary>
        public void RequestHeartbeatNow()
        {
            // The field name is spelled as Form1 declares it.
            FieldInfo counter = typeof(Form1).GetField("HearbeatTimer", BindingFlags.NonPublic | BindingFlags.Instance);
            // At 60 * 1000 = 60000 ms the counter is at its end. The next timer tick sends the
            // heartbeat and restarts the count, and the wait below sees the value fall under
            // 60000.
            Do(() => { counter.SetValue(Form, 60 * 1000L); return true; });
            Until(() => Do(() => (long)counter.GetValue(Form)) < 60 * 1000L, "the heartbeat tick");
        }

        public bool Exports(string symbol)
        {
            return Do(() => Program.SymbolNames.ContainsValue(symbol));
        }

        public void Dispose()
        {
            // A login that never succeeded leaves the inputs locked with no session, which the
            // program's own close cannot stop without its error box: such a window is disposed.
            if (thread.IsAlive && !Form.IsDisposed)
                Do(() => { if (Form._session == null && !Control("Start_button").Enabled) Form.Dispose(); else Form.Close(); return true; });
            // Join returns once Application.Run has ended, so the next App starts with this window
            // gone.
            thread.Join();
        }

        public static void Until(Func<bool> condition, string what)
        {
            // There are 100 tries, 100 ms apart, so each wait gives up after about ten seconds.
            // Assert.Fail throws and ends the test.
            for (int i = 0; i < 100; i++, Thread.Sleep(100))
                if (condition())
                    return;
            Assert.Fail("Waited in vain for " + what);
        }
    }

    /// <summary>A MetaTrader terminal on the bridge account 73.</summary>
    public sealed class Terminal : IDisposable
    {
        /// <summary>
        /// Sequential layout with an ANSI 16-character symbol makes the struct match the block that
        /// GetData fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct Record
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string Symbol;
            public int Day, Month, Year, Hour, Min, Sec;
            public double Ask, Bid;
            public int Message;
        }

        /// <summary>
        /// One binding is shared by every Terminal. Each terminal is told apart by its system
        /// number.
        /// </summary>
        private static readonly MTDataEx Bridge = new MTDataEx("MTDataEx.dll");
        /// <summary>
        /// System numbers start at 101. Transaction numbers count up across all terminals, so a
        /// reply can't be taken for another terminal's command.
        /// </summary>
        private static int nextSystem = 100, nextTrans;
        private readonly int system = ++nextSystem;
        private readonly List<string> charts = new List<string>();

        public void Open(string symbol)
        {
            // Relating a symbol to account 73 plays a chart opened on that symbol.
            Bridge.SetRelation(system, 73, symbol);
            charts.Add(symbol);
        }

        public void CloseChart(string symbol)
        {
            Bridge.DeleteRelation(system, 73, symbol);
            charts.Remove(symbol);
        }

        public int Send(MTCommandType type, string symbol)
        {
            // The symbol and the command type are the only inputs; the numeric arguments after the
            // type are left at zero.
            Bridge.SetCommand(system, ++nextTrans, 73, symbol, (int)type, 0, 0, 0, 0, 0);
            return nextTrans;
        }

        /// <summary>The next record that comes, within ten seconds.</summary>
        public Record Receive()
        {
            // An empty record is copied to unmanaged memory that GetData can write into. The
            // finally block below frees it whether or not a record came.
            IntPtr block = MTDataEx.StructToPtr(new Record());
            try
            {
                // GetData gives 1 when a record was written into the block. Any other result means
                // nothing came yet, and the loop tries again.
                App.Until(() => Bridge.GetData(system, block) == 1, "a record");
                return (Record)MTDataEx.PtrToStruct(block, typeof(Record));
            }
            finally { Marshal.FreeHGlobal(block); }
        }

        /// <summary>Waits for the reply to a command, within ten seconds.</summary>
        public void WaitReply(int trans)
        {
            // The 16-byte block only gives GetReply somewhere to write. Its contents are not read.
            IntPtr block = Marshal.AllocHGlobal(16);
            try { App.Until(() => Bridge.GetReply(system, trans, 73, block) == 1, "a reply"); }
            finally { Marshal.FreeHGlobal(block); }
        }

        public void Dispose()
        {
            // The list is copied first because CloseChart removes from charts while the loop runs.
            foreach (string symbol in charts.ToList())
                CloseChart(symbol);
        }
    }
}
