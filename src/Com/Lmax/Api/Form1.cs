/*
 * Connects a trading API session to mtDataEx. The form logs in on a background thread; when login
 * succeeds it stores the session, attaches its event handlers and subscribes to the instruments
 * named in the list mtDataEx reports. Program.Symbols and Program.SymbolNames, both keyed by
 * instrument id, hold the current subscriptions, and every change to them here locks
 * Program.Symbols. Order book events update the stored bid and ask and pass each change on through
 * SetData. A UI timer works through the commands queued in mtDataEx and asks for a heartbeat about
 * once a minute, while settings are read on load and written on close.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Threading;
using Com.Lmax.Api.OrderBook;
using Com.Lmax.Api.Account;

namespace Com.Lmax.Api {

    public partial class Form1 : Form {
        /// <summary>
        /// Null until OnLoginSuccess stores it; FindInstrument, SubscribeToInstrument and
        /// RequestHeartbeat check for null before using it.
        /// </summary>
        public ISession _session;
        /// <summary>
        /// Runs RunLmaxThread so the login call does not block the UI thread; Stop and closing join
        /// it before re-enabling the controls.
        /// </summary>
        public Thread UpdateThread;
        /// <summary>
        /// Set on the UI thread before UpdateThread starts, so RunLmaxThread reads the choice made
        /// at that click.
        /// </summary>
        public bool IsDemo;

        /// <summary>
        /// Saved to and loaded from Settings.xml through XmlSerializer. AccountType is the index
        /// into Connection_comboBox: 0 is DEMO, 1 is LIVE. Password is saved protected for the
        /// current user (base64 of ProtectedData); a plain one from an older file is still read.
        /// </summary>
        public class iniSettings
        {
            public string User;
            public string Password;
            public string DemoURL;
            public string RealURL;
            public int AccountType;
        }

        /// <summary>
        /// Suffix for heartbeat tokens, reset to 0 on each Start, so the tokens run "token-0",
        /// "token-1" and so on.
        /// </summary>
        private long _nextHeartbeatId = 0;
        /// <summary>
        /// Milliseconds counted by timer_Tick since the last heartbeat request; reset on Start and
        /// after each request.
        /// </summary>
        private long HearbeatTimer = 0;

        /// <summary>
        /// Filled from Settings.xml or from built-in defaults in Form1_Load, and written back on
        /// close.
        /// </summary>
        public string Demo_URL;
        public string Real_URL;

        /// <summary>
        /// Used for logging messages to the text box. Will also add a timestamp.
        /// </summary>
        /// <param name="Message">The message to post in the log.</param>
        private void AddToLog(string Message) {
            // Writes from non-UI threads, such as the event stream and the login thread, are
            // queued to the UI thread with BeginInvoke, which does not wait for the append.
            if (Log_textBox.InvokeRequired)
            {
                Log_textBox.BeginInvoke(new Action<string>(s => 
                {
                    Log_textBox.AppendText(DateTime.Now + ": " + s + Environment.NewLine);
                }), Message);
            }
            else
            {
                Log_textBox.AppendText(DateTime.Now + ": " + Message + Environment.NewLine);
            }
        }

        private void HeartbeatEvent(string token)
        {
        }

        private void RequestHeartbeat()
        {
            // The timer runs on after a refused login, when there is no session to ask.
            if (_session == null)
                return;
            // The post-increment uses the current value and then advances it, so the first request
            // after Start sends "token-0".
            string token = "token-" + _nextHeartbeatId++;
            _session.RequestHeartbeat(new HeartbeatRequest(token),
                                      () =>
                                      {},
                                      failureResponse => AddToLog("Failed to request heartbeat"));
        }

        private void SessionDisconnected()
        {
            AddToLog("Session Disconnected");
        }

        private void StreamFailure(Exception e)
        {
            AddToLog("Error occured on the stream " + e.Message);
            // Only a FileNotFoundException stops the session; every other stream error is just
            // logged.
            if (e is System.IO.FileNotFoundException)
            {
                _session.Stop();
            }
        }

        private static decimal GetBestPrice(List<PricePoint> prices)
        {
            // An empty side of the book gives 0, so a one-sided book sends 0 for the missing
            // price.
            if (prices.Count == 0)
                return 0;
            return prices[0].Price;
        }

        private void MarketDataUpdate(OrderBookEvent orderBookEvent)
        {
            // Runs on the event stream's thread; the UI and login threads change the same tables.
            lock (Program.Symbols)
            {
                long instrumentId = orderBookEvent.InstrumentId;
                // Events for instruments not in the table, for example ones removed after a failed
                // subscription, are ignored.
                if (!Program.Symbols.ContainsKey(instrumentId))
                    return;

                // Each side's price is taken from the first PricePoint in its list and converted
                // from decimal to double to match SymbolData.
                double NewBid = (double)GetBestPrice(orderBookEvent.BidPrices);
                double NewAsk = (double)GetBestPrice(orderBookEvent.AskPrices);

                SymbolData Symbol = Program.Symbols[instrumentId];

                // Only a changed price is sent. New entries start at -1/-1, so the first real
                // quote always differs; if bid and ask stay at 1.1000/1.1002, repeat events send
                // nothing.
                if (Symbol.Bid != NewBid || Symbol.Ask != NewAsk)
                {
                    Symbol.Bid = NewBid;
                    Symbol.Ask = NewAsk;

                    DateTime Today = DateTime.Now;
                    int ret = Program.mtDataEx.SetData(73, Program.SymbolNames[instrumentId], Today.Day, Today.Month, Today.Year,
                               Today.Hour, Today.Minute, Today.Second, Symbol.Ask, Symbol.Bid, 0);
                    // A SetData result of -3 or lower drops the symbol, but only when
                    // GetSymbolSubscribersCount reports at most one subscriber. RemoveSymbol locks
                    // Program.Symbols again, which works because Monitor locks can be re-entered
                    // by the thread that holds them.
                    if (ret <= -3)
                    {
                        if (Program.mtDataEx.GetSymbolSubscribersCount(73, Program.SymbolNames[instrumentId]) <= 1)
                        {
                            RemoveSymbol(Program.SymbolNames[instrumentId]);
                        }
                    }
                }
            }
        }

        private void OnLoginSuccess(ISession session)
        {
            // The session has to be stored before PrepareSymbolList runs, because FindInstrument
            // and SubscribeToInstrument receive _session and give up when it is null.
            _session = session;
            _session.MarketDataChanged += MarketDataUpdate;
            _session.EventStreamFailed += StreamFailure;
            _session.EventStreamSessionDisconnected += SessionDisconnected;
            _session.HeartbeatReceived += HeartbeatEvent;

            AddToLog("Login success. Account Id is " + session.AccountDetails.AccountId);

            session.Subscribe(new HeartbeatSubscriptionRequest(), () =>
            {
                AddToLog("Subscribed to heartbeat");
            }, failureResponse =>
            {
                
            });
            // Symbols are looked up and subscribed before session.Start begins delivering events
            // to MarketDataUpdate.
            PrepareSymbolList();
            session.Start();
        }

        private static OnFailure FailureCallback(string failedFunction)
        {
            // Static, so the log call goes through Program.MainForm; the text reads, for example,
            // "Failed to log in due to: " followed by the failure message.
            return failureResponse => Program.MainForm.AddToLog("Failed to " +failedFunction +" due to: " + failureResponse.Message);
        }

        private void SubscribeToInstrument(long instrumentId, ISession session)
        {
            // With no session, the entries that AddSymbol or PrepareSymbolList just added are
            // removed again, so the tables hold only instruments that a subscription was sent for.
            if (session == null)
            {
                AddToLog("Cannot subscribe to instrument: "+instrumentId + ". Session is not started.");
                Program.Symbols.Remove(instrumentId);
                Program.SymbolNames.Remove(instrumentId);
                return;
            }
            session.Subscribe(new OrderBookSubscriptionRequest(instrumentId), () =>
            {
                AddToLog("Subscribed to instrument: " + instrumentId);
            }, failureResponse =>
            {
                // An asynchronous failure also removes the id from both tables, so later events
                // for it are dropped in MarketDataUpdate.
                AddToLog("Failed to subscribe to instrument: "+instrumentId);
                Program.Symbols.Remove(instrumentId);
                Program.SymbolNames.Remove(instrumentId);
            });
        }
        
        private long FindInstrument(string Symb, ISession session)
        {
            if (session == null)
            {
                AddToLog("Cannot find instrument: "+Symb + ". Session is not started.");
                return 0;
            }
            
            List<Instrument> instruments = new List<Instrument>();
            // The success callback replaces the list, so the result is seen only if that callback
            // has run by the time SearchInstruments returns; otherwise the empty list gives 0.
            session.SearchInstruments(new SearchRequest(Symb), 
                                            (i, b) => { instruments = i; }, 
                                            failureResponse => AddToLog("Failed to search for instrument: "+Symb));
            
            if (instruments.Count > 0)
            {
                // When several instruments match, the first is taken; 0 is the "not found" value
                // that callers check for.
                return instruments[0].Id;
            }
            return 0;
        }

        private void RunLmaxThread()
        {
            if (IsDemo)
            {
                LmaxApi loginApi = new LmaxApi(Demo_URL);
                // The same text box values are sent in both branches; only the URL and the
                // ProductType depend on IsDemo.
                loginApi.Login(new LoginRequest(User_textBox.Text, Password_textBox.Text, ProductType.CFD_DEMO),
                                OnLoginSuccess,
                                FailureCallback("log in"));
            }
            else
            {
                LmaxApi loginApi = new LmaxApi(Real_URL);
                loginApi.Login(new LoginRequest(User_textBox.Text, Password_textBox.Text, ProductType.CFD_LIVE),
                                OnLoginSuccess,
                                FailureCallback("log in"));
            }
        }

        public TextBox GetLogTextBox()
        {
            return this.Log_textBox;
        }

        public Form1() {
            InitializeComponent();
        }

        /// <summary>
        /// Used when the Start_button is clicked on the GUI.
        /// Will disable some buttons and starts the login thread.
        /// </summary>
        private void Start_button_Click(object sender, EventArgs e) {
            // Every input is disabled during the attempt; the catch below restores them if the
            // thread cannot be created or started.
            Start_button.Enabled = false;
            Stop_button.Enabled = false;
            Connection_comboBox.Enabled = false;
            User_textBox.Enabled = false;
            Password_textBox.Enabled = false;
            try 
            {
                // Item 0 is "DEMO" in the designer list, so any other selection, including "LIVE",
                // chooses the live URL.
                if (Connection_comboBox.SelectedItem == Connection_comboBox.Items[0])
                {
                    IsDemo = true;
                }
                else
                {
                    IsDemo = false;
                }

                UpdateThread = new Thread(RunLmaxThread);
                UpdateThread.Start();

                _nextHeartbeatId = 0;
                HearbeatTimer = 0;
                // Stop is enabled as soon as the thread starts, before login has finished.
                Stop_button.Enabled = true;
                timer.Enabled = true;
            }
            catch (Exception)
            {
                timer.Enabled = false;
                Start_button.Enabled = true;
                Stop_button.Enabled = false;
                Connection_comboBox.Enabled = true;
                User_textBox.Enabled = true;
                Password_textBox.Enabled = true;
            }
            
        }

        /// <summary>
        /// Used when the Stop_button is clicked on the GUI.
        /// Will re-enable some buttons and stops the session.
        /// </summary>
        private void Stop_button_Click(object sender, EventArgs e) {
            timer.Enabled = false;
            lock (Program.Symbols)
            {
                // WriteMessage locks Program.Symbols again on the same thread, which is allowed;
                // it sends message 1 for every symbol before both tables are cleared.
                WriteMessage(1);
                Program.Symbols.Clear();
                Program.SymbolNames.Clear();
            }
            
            try {
                // If no login has succeeded, _session is null and the exception that follows is
                // shown in a message box; the controls are still re-enabled below.
                _session.Stop();
                _session.Logout(() => AddToLog("Logout."), failureResponse => AddToLog("Failed to logout."));
                // Join waits for the login thread, so Start cannot create a second one while the
                // first is still running.
                if (UpdateThread != null && UpdateThread.IsAlive)
                    UpdateThread.Join();
            }
            catch (Exception ex) {
                MessageBox.Show(ex.Message);
            }

            Start_button.Enabled = true;
            Stop_button.Enabled = false;
            Connection_comboBox.Enabled = true;
            User_textBox.Enabled = true;
            Password_textBox.Enabled = true;
        }

        /// <summary>
        /// Adds a symbol to list of streamed symbols.
        /// </summary>
        /// <param name="Symbol">The symbol to add.</param>
        public void AddSymbol(string Symbol)
        {
            lock (Program.Symbols)
            {
                //check if symbol already exists
                if (Program.SymbolNames.ContainsValue(Symbol))
                    return;
                
                // The limit is checked before the search, so once 20 instruments are held, new
                // names are dropped without a log entry.
                if (Program.Symbols.Count >= 20)
                    return;

                if (Symbol == "")
                    return;

                long InstrumentID = FindInstrument(Symbol, _session);
                if (InstrumentID == 0)
                {
                    AddToLog("Cannot find instrument: "+Symbol);
                    return;
                }

                // Both tables are filled together under the same key; RemoveSymbol and
                // WriteMessage assume every key in Symbols also has a name.
                Program.Symbols.Add(InstrumentID, new SymbolData(-1, -1));
                Program.SymbolNames.Add(InstrumentID, Symbol);

                SubscribeToInstrument(InstrumentID, _session);
            }
        }

        /// <summary>
        /// Removes a symbol from the exported list.
        /// </summary>
        /// <param name="Symbol">The symbol to remove.</param>
        public void RemoveSymbol(string Symbol) 
        {
            lock (Program.Symbols)
            {
                if (Program.SymbolNames.ContainsValue(Symbol))
                {
                    // SymbolNames is searched by value; since AddSymbol and PrepareSymbolList skip
                    // names that already exist, each name maps to one id.
                    long InstrumentID = Program.SymbolNames.FirstOrDefault(x => x.Value == Symbol).Key;

                    Program.Symbols.Remove(InstrumentID);
                    Program.SymbolNames.Remove(InstrumentID);
                }
            }
        }

        /// <summary>
        /// Subscribes to the symbols requested through the data bridge.
        /// </summary>
        public void PrepareSymbolList()
        {
            // GetSymbolList writes a comma-separated list into this buffer; an empty result means
            // there is nothing to subscribe to.
            StringBuilder SYMs = new StringBuilder(1000);

            Program.mtDataEx.GetSymbolList(73, SYMs);
            string symbols = SYMs.ToString();
            if (symbols == "")
                return;

            // For example, "A,,B" splits into "A", "", "B", and the empty middle entry is skipped
            // below.
            string[] symbs = symbols.Split(',');
            lock (Program.Symbols)
            {
                for (int i = 0; i < symbs.GetLength(0); i++)
                {
                    String Symb = symbs[i];

                    //skip empty names
                    if (symbs[i] == "") continue;
                    //skip existing symbols
                    if (Program.SymbolNames.ContainsValue(symbs[i])) continue;

                    long InstrumentID = FindInstrument(Symb, _session);
                    if (InstrumentID == 0)
                    {
                        AddToLog("Cannot find instrument: "+Symb);
                        // An unknown name is skipped, so later names in the list are still added.
                        continue;
                    }

                    Program.Symbols.Add(InstrumentID, new SymbolData(-1, -1));
                    Program.SymbolNames.Add(InstrumentID, Symb);

                    SubscribeToInstrument(InstrumentID, _session);

                    // The count is checked after each add, so the loop stops once 20 entries are
                    // held; if 20 were already held at the start, it adds one more before
                    // returning.
                    if (Program.Symbols.Count >= 20)
                        return;
                }
            }
            
        }

        public void WriteMessage(int Msg)
        {
            lock (Program.Symbols)
            {
                // Ids are collected first and removed after the loop, because a Dictionary cannot
                // be changed while it is being enumerated.
                List<long> SymbolsToRemove = new List<long>();

                foreach (KeyValuePair<long, SymbolData> Symbol in Program.Symbols)
                {
                    DateTime Today = DateTime.Now;
                    // Sends zero prices with the given message code for every held symbol; the
                    // Stop handler passes 1 and closing passes 2.
                    int ret = Program.mtDataEx.SetData(73, Program.SymbolNames[Symbol.Key], Today.Day, Today.Month, Today.Year,
                               Today.Hour, Today.Minute, Today.Second, 0, 0, Msg);
                    if (ret <= -3)
                    {
                        SymbolsToRemove.Add(Symbol.Key);
                    }
                }
                foreach (long Symbol in SymbolsToRemove)
                {
                    Program.Symbols.Remove(Symbol);
                    Program.SymbolNames.Remove(Symbol);
                }
            }
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            // Commands are read until GetCommand returns 0 or less; each pass reads the reply id,
            // symbol and type of the current command before NextCommand moves on.
            int cmd = Program.mtDataEx.GetCommand(73);
            while(cmd > 0)
            {
                int reply_id = Program.mtDataEx.GetCommandSystemID(73);
                // The symbol buffer starts with a capacity of 16 characters, which
                // GetCommandSymbol fills.
                StringBuilder pSymbol = new StringBuilder(16);
                Program.mtDataEx.GetCommandSymbol(73, pSymbol);
                String Symbol = pSymbol.ToString();
                MTCommandType cmd_type = (MTCommandType)Program.mtDataEx.GetCommandType(73);

                switch (cmd_type)
                {
                    case MTCommandType.MT_COMMAND_UPDATE_SYMBOL_LIST:
                        PrepareSymbolList();
                        break;
                    case MTCommandType.MT_COMMAND_ADD_SYMBOL:
                        AddSymbol(Symbol);
                        break;
                    case MTCommandType.MT_COMMAND_REMOVE_SYMBOL:
                        // A symbol is dropped only when at most one subscriber remains; among the
                        // handled command types, only removal sends a reply through SetReply.
                        if (Program.mtDataEx.GetSymbolSubscribersCount(73, Symbol) <= 1)
                        {
                            RemoveSymbol(Symbol);
                        }
                        Program.mtDataEx.SetReply(reply_id, cmd, 73, 0, 0);
                        break;
                    default:
                        break;
                }

                // Without NextCommand, GetCommand would return the same command again and the loop
                // would never end.
                Program.mtDataEx.NextCommand(73);
                cmd = Program.mtDataEx.GetCommand(73);
            }

            //session heartbeat
            HearbeatTimer += timer.Interval;
            // Interval is never set, so it keeps the Timer default of 100 ms; the sum passes 60000
            // on the 601st tick, about one minute after Start.
            if (HearbeatTimer > 60 * 1000)
            {
                RequestHeartbeat();
                HearbeatTimer = 0;
            }
        }

        /// <summary>
        /// This function is called when the GUI is loaded. Will also load the
        /// settings preferences.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            try
            {
                using (System.IO.Stream stream = new System.IO.FileStream("Settings.xml", System.IO.FileMode.Open))
                {
                    System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(iniSettings));

                    iniSettings set = (iniSettings)serializer.Deserialize(stream);
                    User_textBox.Text = set.User;
                    try
                    {
                        // The stored password is decoded as base64 and unprotected for the current
                        // user; if either step throws, the catch treats the stored text as a plain
                        // password.
                        Password_textBox.Text = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(set.Password), null, DataProtectionScope.CurrentUser));
                    }
                    catch (Exception)
                    {
                        Password_textBox.Text = set.Password;
                    }
                    Demo_URL = set.DemoURL;
                    Real_URL = set.RealURL;
                    // Any index other than 0 or 1 would go past the two designer items, so it
                    // falls back to 0, DEMO.
                    if (set.AccountType != 0 && set.AccountType != 1)
                        set.AccountType = 0;

                    Connection_comboBox.SelectedItem = Connection_comboBox.Items[set.AccountType];
                }
            }
            catch(Exception)
            {
                // A missing or unreadable Settings.xml, or any other exception above, gives
                // placeholder credentials, the built-in URLs and DEMO.
                User_textBox.Text = "User";
                Password_textBox.Text = "Password";
                Demo_URL = "https://web-order.london-demo.lmax.com";
                Real_URL = "https://api.lmaxtrader.com";
                Connection_comboBox.SelectedItem = Connection_comboBox.Items[0];
            }

            // A settings file that has no URL elements deserializes them as null, so the built-in
            // values are used in that case too.
            if (Demo_URL == null)
                Demo_URL = "https://web-order.london-demo.lmax.com";
            if (Real_URL == null)
                Real_URL = "https://api.lmaxtrader.com";
        }

        /// <summary>
        /// Will stop the session if the form is closed. Will also save the current
        /// user settings.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Message 2 goes to every held symbol before the session is stopped, even when Start
            // was never pressed and the tables are empty.
            WriteMessage(2);
            
            // A disabled Start button means a login was started and has not been stopped, so the
            // same shutdown as the Stop handler runs here.
            if (Start_button.Enabled == false)
            {
                timer.Enabled = false;

                try
                {
                    _session.Stop();
                    _session.Logout(() => AddToLog("Logout success."), failureResponse => AddToLog("Failed to logout."));
                    if (UpdateThread != null && UpdateThread.IsAlive)
                        UpdateThread.Join();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
                
                Start_button.Enabled = true;
                Stop_button.Enabled = false;
                Connection_comboBox.Enabled = true;
                User_textBox.Enabled = true;
                Password_textBox.Enabled = true;
            }

            iniSettings set = new iniSettings();
            set.User = User_textBox.Text;
            // The password is protected with DataProtectionScope.CurrentUser before saving, so
            // only the same Windows user can read it back in Form1_Load.
            set.Password = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(Password_textBox.Text), null, DataProtectionScope.CurrentUser));
            set.DemoURL = Demo_URL;
            set.RealURL = Real_URL;
            set.AccountType = Connection_comboBox.SelectedIndex;
            // FileMode.Create replaces any existing Settings.xml with the current values.
            using (System.IO.Stream stream = new System.IO.FileStream("Settings.xml", System.IO.FileMode.Create))
            {
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(iniSettings));
                serializer.Serialize(stream, set);
            }
        }
    }
}
