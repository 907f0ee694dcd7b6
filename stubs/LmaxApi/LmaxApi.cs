// Stand-in for the LMAX .NET API library, with only the members that LMAX Exporter calls. It
// talks to the venue stand-in (stubs/venue.py) over HTTP at the URL it is given: each request is
// a form-encoded POST, each answer plain text, and a refusal an HTTP error whose body is the
// venue's message. Every call waits for the answer and calls its callback before it returns.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Com.Lmax.Api.Account;
using Com.Lmax.Api.OrderBook;

namespace Com.Lmax.Api
{
    public delegate void OnFailure(FailureResponse failureResponse);

    /// <summary>
    /// Only a message is kept here, unlike the LMAX library, whose failure response also tells a
    /// system failure from a refused request and can carry the exception.
    /// </summary>
    public class FailureResponse
    {
        public FailureResponse(string message) { Message = message; }
        public string Message { get; private set; }
    }

    public enum ProductType { CFD_DEMO, CFD_LIVE }

    public class LoginRequest
    {
        internal readonly string Username, Password;
        internal readonly ProductType ProductType;

        public LoginRequest(string username, string password, ProductType productType)
        {
            Username = username;
            Password = password;
            ProductType = productType;
        }
    }

    public class SearchRequest
    {
        internal readonly string Query;
        public SearchRequest(string query) { Query = query; }
    }

    public class HeartbeatRequest
    {
        internal readonly string Token;
        public HeartbeatRequest(string token) { Token = token; }
    }

    /// <summary>What the venue is asked to subscribe to: a field and its value.</summary>
    public abstract class SubscriptionRequest
    {
        internal string Field, Value;
    }

    public class HeartbeatSubscriptionRequest : SubscriptionRequest
    {
        public HeartbeatSubscriptionRequest() { Field = "heartbeat"; Value = "1"; }
    }

    public interface ISession
    {
        AccountDetails AccountDetails { get; }
        event Action<OrderBookEvent> MarketDataChanged;
        event Action<Exception> EventStreamFailed;
        event Action EventStreamSessionDisconnected;
        event Action<string> HeartbeatReceived;
        void Subscribe(SubscriptionRequest request, Action onSuccess, OnFailure onFailure);
        void SearchInstruments(SearchRequest request, Action<List<Instrument>, bool> onSuccess, OnFailure onFailure);
        void RequestHeartbeat(HeartbeatRequest request, Action onSuccess, OnFailure onFailure);
        /// <summary>Runs the event stream on the calling thread until Stop, or until the venue no longer knows the session.</summary>
        void Start();
        void Stop();
        void Logout(Action onSuccess, OnFailure onFailure);
    }

    public class LmaxApi
    {
        private readonly string url;

        public LmaxApi(string url) { this.url = url.TrimEnd('/'); }

        /// <summary>Calls onSuccess with the session on the calling thread.</summary>
        public void Login(LoginRequest request, Action<ISession> onSuccess, OnFailure onFailure)
        {
            string answer;
            try { answer = Post(url, "/login", "user", request.Username, "password", request.Password, "product", request.ProductType.ToString()); }
            catch (Exception e) { onFailure(new FailureResponse(Message(e))); return; }
            string[] parts = answer.Split(' ');
            onSuccess(new Session(url, parts[0], long.Parse(parts[1])));
        }

        internal static string Post(string url, string path, params string[] fields)
        {
            var body = new StringBuilder();
            for (int i = 0; i < fields.Length; i += 2)
                body.Append(i == 0 ? "" : "&").Append(fields[i]).Append('=').Append(Uri.EscapeDataString(fields[i + 1] ?? ""));
            using (var client = new WebClient { Proxy = null, Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                return client.UploadString(url + path, body.ToString());
            }
        }

        /// <summary>The venue's message for a refusal, else the error's own.</summary>
        internal static string Message(Exception e)
        {
            var response = (e as WebException)?.Response;
            if (response == null)
                return e.Message;
            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }
    }

    internal class Session : ISession
    {
        private readonly string url, id;
        private volatile bool stopped;

        public Session(string url, string id, long accountId)
        {
            this.url = url;
            this.id = id;
            AccountDetails = new AccountDetails(accountId);
        }

        public AccountDetails AccountDetails { get; private set; }
        public event Action<OrderBookEvent> MarketDataChanged;
        public event Action<Exception> EventStreamFailed;
        public event Action EventStreamSessionDisconnected;
        public event Action<string> HeartbeatReceived;

        private void Call(Action<string> onSuccess, OnFailure onFailure, string path, params string[] fields)
        {
            string answer;
            try { answer = LmaxApi.Post(url, path, new[] { "session", id }.Concat(fields).ToArray()); }
            catch (Exception e) { onFailure(new FailureResponse(LmaxApi.Message(e))); return; }
            onSuccess(answer);
        }

        public void Subscribe(SubscriptionRequest request, Action onSuccess, OnFailure onFailure)
        {
            Call(answer => onSuccess(), onFailure, "/subscribe", request.Field, request.Value);
        }

        public void SearchInstruments(SearchRequest request, Action<List<Instrument>, bool> onSuccess, OnFailure onFailure)
        {
            // The second argument is always false in this stub, so each search reads as complete;
            // the LMAX library passes whether more results remain to be fetched.
            Call(answer => onSuccess(answer.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                                           .Select(line => new Instrument(long.Parse(line.Split(' ')[0]))).ToList(), false),
                 onFailure, "/search", "query", request.Query);
        }

        public void RequestHeartbeat(HeartbeatRequest request, Action onSuccess, OnFailure onFailure)
        {
            Call(answer => onSuccess(), onFailure, "/heartbeat", "token", request.Token);
        }

        public void Logout(Action onSuccess, OnFailure onFailure)
        {
            Call(answer => onSuccess(), onFailure, "/logout");
        }

        public void Stop()
        {
            stopped = true;
        }

        public void Start()
        {
            while (!stopped)
            {
                string events;
                try { events = LmaxApi.Post(url, "/events", "session", id); }
                catch (WebException e) when ((e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound)
                {
                    if (!stopped)
                        EventStreamSessionDisconnected?.Invoke();
                    return;
                }
                catch (Exception e)
                {
                    if (!stopped)
                        EventStreamFailed?.Invoke(e);
                    Thread.Sleep(500);
                    continue;
                }
                // Each line is "book <instrument id> <bid or -> <ask or ->" or "heartbeat <token>".
                foreach (string[] words in events.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(line => line.Split(' ')))
                {
                    if (words[0] == "heartbeat")
                        HeartbeatReceived?.Invoke(words[1]);
                    else
                        MarketDataChanged?.Invoke(new OrderBookEvent(long.Parse(words[1]), Prices(words[2]), Prices(words[3])));
                }
            }
        }

        private static List<PricePoint> Prices(string price)
        {
            var prices = new List<PricePoint>();
            if (price != "-")
                prices.Add(new PricePoint(decimal.Parse(price, CultureInfo.InvariantCulture)));
            return prices;
        }
    }
}

namespace Com.Lmax.Api.Account
{
    public class AccountDetails
    {
        public AccountDetails(long accountId) { AccountId = accountId; }
        public long AccountId { get; private set; }
    }
}

namespace Com.Lmax.Api.OrderBook
{
    public class Instrument
    {
        public Instrument(long id) { Id = id; }
        public long Id { get; private set; }
    }

    public class PricePoint
    {
        public PricePoint(decimal price) { Price = price; }
        public decimal Price { get; private set; }
    }

    public class OrderBookEvent
    {
        public OrderBookEvent(long instrumentId, List<PricePoint> bidPrices, List<PricePoint> askPrices)
        {
            InstrumentId = instrumentId;
            BidPrices = bidPrices;
            AskPrices = askPrices;
        }

        public long InstrumentId { get; private set; }
        public List<PricePoint> BidPrices { get; private set; }
        public List<PricePoint> AskPrices { get; private set; }
    }

    public class OrderBookSubscriptionRequest : SubscriptionRequest
    {
        public OrderBookSubscriptionRequest(long instrumentId) { Field = "instrument"; Value = instrumentId.ToString(); }
    }
}
