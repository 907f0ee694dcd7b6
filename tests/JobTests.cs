/*
 * Each test drives the whole program through one job, from the window's controls or from a
 * terminal's charts and commands, against the shared venue. A test first opens charts, then logs
 * in with Start, which waits for a log line such as the subscription to a venue instrument id. It
 * then checks what arrives at the terminal, what the log shows or what the venue printed. The
 * tests share Settings.xml, the bridge and the venue, so each App is disposed before the next test
 * begins.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Com.Lmax.Api;
using Xunit;

namespace LmaxExporter.Tests
{
    /// <summary>One test a job of shared/jobs.md.</summary>
    [Collection("program")]
    public class JobTests
    {
        private readonly Venue venue;

        public JobTests(StandIns standIns)
        {
            venue = standIns.Venue;
        }

        [Fact]
        public void StartOpensTheWindowWithItsTabsAndIcon()
        {
            using (var app = new App(venue.Url, venue.Url))
            {
                Assert.Equal("LMAX Exporter", app.Do(() => app.Form.Text));
                Assert.Equal(new[] { "Connection", "Log" }, app.Do(() => ((TabControl)app.Control("tabControl")).TabPages.Cast<TabPage>().Select(page => page.Text).ToArray()));
                Assert.NotNull(app.Do(() => app.Form.Icon));
            }
            // The bridge binding loads the library that its path names.
            string copy = Path.Combine(Directory.CreateDirectory("bridge").FullName, "MTDataEx.dll");
            File.Copy(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "MTDataEx.dll"), copy, true);
            var binding = new MTDataEx(copy);
            // On Linux, /proc/self/maps lists every file mapped into the process, so finding the
            // copy's path there shows that the library was loaded from that path.
            Assert.Contains(copy, File.ReadAllText("/proc/self/maps"));
            // This keeps the binding reachable until the check above is done.
            System.GC.KeepAlive(binding);
        }

        [Fact]
        public void SettingsAreLoadedAndSavedOnClose()
        {
            // Nothing listens on port 1. These URLs are only stored and saved, never reached,
            // because the test never logs in.
            using (var app = new App("http://127.0.0.1:1/demo", "http://127.0.0.1:1/live", "trader", "secret", 1))
            {
                Assert.Equal("trader", app.Do(() => app.Control("User_textBox").Text));
                // Account type 1 selects "LIVE" in the connection box.
                Assert.Equal("LIVE", app.Do(() => ((ComboBox)app.Control("Connection_comboBox")).SelectedItem));
                Assert.Equal("http://127.0.0.1:1/demo", app.Form.Demo_URL);
                app.Do(() => app.Control("User_textBox").Text = "other");
            }
            string saved = File.ReadAllText("Settings.xml");
            Assert.Contains("<User>other</User>", saved);
            // The password does not appear as plain text in the file, yet the next window still
            // shows it, so it is saved in some other form.
            Assert.DoesNotContain("secret", saved);
            Assert.Contains("<RealURL>http://127.0.0.1:1/live</RealURL>", saved);
            Assert.Contains("<AccountType>1</AccountType>", saved);
            // No settings are passed, so this window reads the file that the closing window wrote.
            using (var app = new App())
                Assert.Equal("secret", app.Do(() => app.Control("Password_textBox").Text));
        }

        [Fact]
        public void LoginLocksTheInputsAndIsLoggedWithItsTime()
        {
            using (var app = new App(venue.Url, "http://127.0.0.1:1"))
            {
                // The venue answers the demo login with account 1001. The live URL points at port
                // 1, so a login sent there would fail.
                app.Start("Login success. Account Id is 1001");
                Assert.False(app.Do(() => app.Control("User_textBox").Enabled || app.Control("Start_button").Enabled));
                string line = app.Log.Split('\n').First(l => l.Contains("Login success"));
                // Each log line starts with its time, followed by ": ".
                Assert.True(System.DateTime.TryParse(line.Substring(0, line.IndexOf(": ")), out _), line);
            }
        }

        [Fact]
        public void SymbolsOfOpenChartsAreSubscribedAtLogin()
        {
            using (var terminal = new Terminal())
            using (var app = new App(venue.Url, venue.Url))
            {
                terminal.Open("EURUSD");
                // The venue knows EURUSD as instrument 4001. The chart is opened before Start, so
                // the subscription comes from the list read at login.
                app.Start("Subscribed to instrument: 4001");
                Assert.True(app.Exports("EURUSD"));
            }
        }

        [Fact]
        public void QuotesReachTheTerminal()
        {
            using (var terminal = new Terminal())
            using (var app = new App(venue.Url, venue.Url))
            {
                terminal.Open("EURUSD");
                app.Start("Subscribed to instrument: 4001");
                venue.Quote("EURUSD", "1.1012", "1.1014");
                var record = terminal.Receive();
                // The record holds the ask before the bid. Message 0 marks a plain quote.
                Assert.Equal(("EURUSD", 1.1014, 1.1012, 0), (record.Symbol, record.Ask, record.Bid, record.Message));
            }
        }

        [Fact]
        public void TerminalCommandsAddUpdateAndRemoveSymbols()
        {
            using (var terminal = new Terminal())
            using (var app = new App(venue.Url, venue.Url))
            {
                // This log line shows that login has finished. No chart is open yet, so no
                // instrument is subscribed.
                app.Start("Subscribed to heartbeat");
                terminal.Open("GBPUSD");
                terminal.Send(MTCommandType.MT_COMMAND_ADD_SYMBOL, "GBPUSD");
                app.WaitLog("Subscribed to instrument: 4002");
                terminal.Open("USDJPY");
                // An update with an empty symbol makes the program read the chart list again. This
                // picks up USDJPY, opened after login, as instrument 4003.
                terminal.Send(MTCommandType.MT_COMMAND_UPDATE_SYMBOL_LIST, "");
                app.WaitLog("Subscribed to instrument: 4003");
                // The reply shows that the removal has been handled, so the export check after it
                // doesn't race it.
                terminal.WaitReply(terminal.Send(MTCommandType.MT_COMMAND_REMOVE_SYMBOL, "GBPUSD"));
                Assert.False(app.Exports("GBPUSD"));
                Assert.True(app.Exports("USDJPY"));
            }
        }

        [Fact]
        public void HeartbeatIsRequestedOnTheTimer()
        {
            using (var app = new App(venue.Url, venue.Url))
            {
                app.Start("Subscribed to heartbeat");
                app.RequestHeartbeatNow();
                // The first heartbeat the program requests carries the token "token-0".
                App.Until(() => venue.Count("token=token-0") == 1, "the heartbeat request");
            }
        }

        [Fact]
        public void StreamTroubleIsLoggedAndADroppedSessionToo()
        {
            // The test uses a venue of its own, so stopping that venue doesn't harm the shared
            // one.
            var own = new Venue();
            using (var app = new App(own.Url, own.Url))
            {
                app.Start("Subscribed to heartbeat");
                own.Dispose();
                // With the venue gone, the event stream fails and retries, and each failure is
                // logged.
                app.WaitLog("Error occured on the stream");
                app.RequestHeartbeatNow();
                app.WaitLog("Failed to request heartbeat");
                // A new venue on the same port doesn't know the old session. Its 404 ends the
                // stream with the disconnect event.
                using (new Venue(own.Port))
                    app.WaitLog("Session Disconnected");
            }
        }

        [Fact]
        public void StopNotifiesEachSymbolLogsOutAndUnlocksTheInputs()
        {
            using (var terminal = new Terminal())
            using (var app = new App(venue.Url, venue.Url))
            {
                terminal.Open("EURUSD");
                app.Start("Subscribed to instrument: 4001");
                app.Click("Stop_button");
                var record = terminal.Receive();
                // Stop sends the terminal a record with message 1 for each exported symbol.
                Assert.Equal(("EURUSD", 1), (record.Symbol, record.Message));
                app.WaitLog("Logout.");
                // Program.Symbols is read here without taking its lock.
                Assert.Empty(Program.Symbols);
                Assert.True(app.Do(() => app.Control("Start_button").Enabled && app.Control("User_textBox").Enabled));
            }
        }

        [Fact]
        public void CloseNotifiesEachSymbolLogsOutAndSavesTheSettings()
        {
            using (var terminal = new Terminal())
            {
                // The venue is shared and its output keeps earlier tests' logouts, so only the
                // increase is counted.
                int logouts = venue.Count("/logout");
                var app = new App(venue.Url, venue.Url);
                terminal.Open("EURUSD");
                app.Start("Subscribed to instrument: 4001");
                // The file is deleted, so its presence afterwards shows that closing wrote it.
                File.Delete("Settings.xml");
                // A session exists, so Dispose closes the window instead of disposing it.
                app.Dispose();
                var record = terminal.Receive();
                // Closing the window sends message 2, where Stop sends 1.
                Assert.Equal(("EURUSD", 2), (record.Symbol, record.Message));
                App.Until(() => venue.Count("/logout") == logouts + 1, "the logout");
                Assert.True(File.Exists("Settings.xml"));
            }
        }
    }
}
