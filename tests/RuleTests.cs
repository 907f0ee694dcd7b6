/*
 * Each test checks one rule that the jobs rely on, through the same App, Terminal and shared
 * venue. These rules are skipping repeated quotes, dropping a symbol that no terminal wants,
 * skipping names the venue doesn't know, falling back to default settings, and choosing the login
 * URL from the account type. The error paths tested here are a login the venue refuses and a
 * heartbeat tick that runs with no session.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace LmaxExporter.Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    [Collection("program")]
    public class RuleTests
    {
        /// <summary>
        /// These are the URLs the window shows when the settings can't be read or give none.
        /// </summary>
        private const string DefaultDemoUrl = "https://web-order.london-demo.lmax.com", DefaultLiveUrl = "https://api.lmaxtrader.com";
        private readonly Venue venue;

        public RuleTests(StandIns standIns)
        {
            venue = standIns.Venue;
        }

        [Fact]
        public void AnUnchangedQuoteIsNotSentAgainAndAnEmptySideSendsZero()
        {
            using (var terminal = new Terminal())
            using (var app = new App(venue.Url, venue.Url))
            {
                terminal.Open("EURUSD");
                app.Start("Subscribed to instrument: 4001");
                venue.Quote("EURUSD", "1.1", "1.2");
                Assert.Equal(1.2, terminal.Receive().Ask);
                // The repeated quote matches the last one sent, so no record comes for it. The
                // next record received is therefore the one for the third quote.
                venue.Quote("EURUSD", "1.1", "1.2");
                venue.Quote("EURUSD", "1.3", "");
                var record = terminal.Receive();
                // The ask side is empty and arrives as 0, while the bid arrives as 1.3.
                Assert.Equal((0.0, 1.3), (record.Ask, record.Bid));
            }
        }

        [Fact]
        public void ASymbolNoTerminalWantsIsDroppedOnTheBridgesAnswer()
        {
            using (var terminal = new Terminal())
            using (var app = new App(venue.Url, venue.Url))
            {
                terminal.Open("EURUSD");
                app.Start("Subscribed to instrument: 4001");
                // Closing the chart leaves the symbol subscribed until the next quote. The
                // bridge's answer to that quote then drops it.
                terminal.CloseChart("EURUSD");
                venue.Quote("EURUSD", "1.1", "1.2");
                App.Until(() => !app.Exports("EURUSD"), "the symbol to be dropped");
            }
        }

        [Fact]
        public void AnUnknownNameInTheSymbolListIsSkipped()
        {
            using (var terminal = new Terminal())
            using (var app = new App(venue.Url, venue.Url))
            {
                terminal.Open("EURUSD");
                terminal.Open("NOSUCH");
                terminal.Open("GBPUSD");
                // GBPUSD is instrument 4002 and comes after NOSUCH, so waiting for it shows that
                // the unknown name was skipped and the list went on.
                app.Start("Subscribed to instrument: 4002");
                Assert.Contains("Cannot find instrument: NOSUCH", app.Log);
                Assert.True(app.Exports("EURUSD") && app.Exports("GBPUSD"));
            }
        }

        [Fact]
        public void SettingsFallBackToTheDefaults()
        {
            // A file that doesn't parse as settings gives the default user, URLs and account type.
            File.WriteAllText("Settings.xml", "unreadable");
            using (var app = new App())
            {
                Assert.Equal(("User", DefaultDemoUrl, DefaultLiveUrl), (app.Do(() => app.Control("User_textBox").Text), app.Form.Demo_URL, app.Form.Real_URL));
                Assert.Equal("DEMO", app.Do(() => ((ComboBox)app.Control("Connection_comboBox")).SelectedItem));
            }
            // Null URLs fall back to the defaults one by one. Account type 7 is neither 0 nor 1
            // and shows as DEMO.
            using (var app = new App(null, null, "trader", "secret", 7))
            {
                Assert.Equal(("trader", DefaultDemoUrl, DefaultLiveUrl), (app.Do(() => app.Control("User_textBox").Text), app.Form.Demo_URL, app.Form.Real_URL));
                Assert.Equal("DEMO", app.Do(() => ((ComboBox)app.Control("Connection_comboBox")).SelectedItem));
            }
        }

        [Fact]
        public void LiveLogsInAtTheLiveUrlAndARefusalIsLoggedWithTheVenuesMessage()
        {
            // The demo URL is dead, so this login succeeding with the live account 2002 shows that
            // account type 1 uses the live URL.
            using (var app = new App("http://127.0.0.1:1", venue.Url, "live", "live", 1))
                app.Start("Login success. Account Id is 2002");
            using (var refused = new App(venue.Url, venue.Url, "demo", "wrong"))
            {
                refused.Start("Failed to log in due to: Invalid username, password or product");
                // The timer runs on with no session, and its heartbeat tick passes.
                refused.RequestHeartbeatNow();
            }
        }
    }
}
