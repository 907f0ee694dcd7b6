namespace Com.Lmax.Api
{
    /// <summary>
    /// The last bid and ask sent to the bridge for one instrument.
    /// </summary>
    public class SymbolData
    {
        public double Bid;
        public double Ask;

        public SymbolData(double bid, double ask)
        {
            Bid = bid;
            Ask = ask;
        }
    }
}
