using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Com.Lmax.Api
{
    internal static class Program
    {
        /// <summary>
        /// The binding to the MetaTrader data bridge, shared by the form.
        /// </summary>
        public static MTDataEx mtDataEx;
        public static Form1 MainForm;

        /// <summary>
        /// Instrument id to the last quote sent, and instrument id to the bridge's symbol name.
        /// The UI, login and event stream threads use both only while holding lock (Symbols).
        /// </summary>
        public static Dictionary<long, SymbolData> Symbols = new Dictionary<long, SymbolData>();
        public static Dictionary<long, string> SymbolNames = new Dictionary<long, string>();

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            mtDataEx = new MTDataEx("MTDataEx.dll");
            MainForm = new Form1();
            Application.Run(MainForm);
        }
    }
}
