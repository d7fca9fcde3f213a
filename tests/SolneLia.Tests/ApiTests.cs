/*
 * Runs xUnit tests of Api against a CloudServer that each test's constructor starts on a newly
 * found loopback port with terminals T-100 and T-200, and that Dispose stops again. Most tests
 * sign in first through Code and SignIn, which follow the sign-in redirect without a browser and
 * hand the issued tokens to api, then choose a terminal and start transactions with Sale. The
 * server moves a transaction one step on each status query, so Finish or repeated CheckStatus
 * calls take a sale from INITIALIZED to SUCCESS. Some checks read the server's request log, which
 * has one line per request with method, path and status code.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json.Linq;
using SolritraCloud;
using Xunit;

// the library keeps its settings in static fields, so the tests run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolneLia.Tests
{
    /// <summary>
    /// one test per job of Api and one for the example program, each against a new stand-in SOLRITRA cloud on a free port of 127.0.0.1
    /// </summary>
    public sealed class ApiTests : IDisposable
    {
        /// <summary>
        /// This address is only read back from the Location header and never requested, so nothing
        /// has to listen on it.
        /// </summary>
        const string Callback = "http://127.0.0.1/callback";
        /// <summary>
        /// Redirects are turned off so that the answer to the sign-in address keeps its Location
        /// header, from which the code is read.
        /// </summary>
        static readonly HttpClient browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        /// <summary>
        /// The constructor passes this log wrapped in TextWriter.Synchronized, because the server
        /// writes to it from its listening task while tests read it.
        /// </summary>
        readonly StringWriter log = new StringWriter();
        readonly CloudServer cloud;
        readonly string site;
        readonly Api api;

        public ApiTests()
        {
            // Binding to port 0 lets the system choose a free port, and the listener is stopped
            // right away so that CloudServer can take that port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            site = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // The trailing slash is needed because HttpListener accepts only prefixes that end in
            // '/'.
            cloud = new CloudServer(site + "/", new[] { "T-100", "T-200" }, TextWriter.Synchronized(log));
            cloud.Start();
            api = new Api("pos-1", "s3cret", Callback, site, site);
        }

        public void Dispose()
        {
            // Closing the listener makes the server's pending GetContextAsync throw, which ends
            // its accept loop.
            cloud.Dispose();
        }

        /// <summary>
        /// opens the sign-in address as a person's browser would and returns the code of the redirect
        /// </summary>
        string Code()
        {
            // The server answers with a redirect to the callback that carries a new code, and it
            // keeps that code until the code is exchanged once.
            Uri back = browser.GetAsync(api.getoAuthUrl()).Result.Headers.Location;
            return HttpUtility.ParseQueryString(back.Query)["code"];
        }

        JObject SignIn()
        {
            var token = (JObject)api.GetToken(Code());
            api.setToken((string)token["access_token"]);
            api.setRefreshToken((string)token["refresh_token"]);
            return token;
        }

        string Sale(int amount = 1215, string type = "Sale")
        {
            return (string)((JObject)api.CreateTransaction(amount, "USD", type))["transactionid"];
        }

        void Finish(string id)
        {
            // Each query moves the sale one step, so from INITIALIZED it reaches SUCCESS on the
            // fourth call. The limit of 10 stops the loop for a sale that never succeeds.
            for (int i = 0; i < 10 && api.CheckStatus(id).ToString() != "SUCCESS"; i++)
            {
            }
        }

        [Fact]
        public void SignInAddressesCarryClientCallbackAndSecret()
        {
            Assert.Equal(site + "/oauth2/authorize?client_id=pos-1&response_type=code&redirect_uri=" + Callback, api.getoAuthUrl());
            Assert.StartsWith(site + "/logout?client_id=pos-1&", api.getLogoutUrl());
            Assert.EndsWith("redirect_uri=" + Callback, api.getLogoutUrl());
            string header = api.getoAuthHeader();
            // The u8 literal gives the UTF-8 bytes of the client id and secret joined by a colon,
            // which is the form HTTP Basic credentials take before Base64.
            Assert.Contains("Authorization: Basic " + Convert.ToBase64String("pos-1:s3cret"u8.ToArray()) + "\r\n", header);
            Assert.Contains("redirect_uri: " + Callback + "\r\n", header);
            // After an empty key, the sign-in address is expected to fail with a message naming
            // the missing client id.
            api.setKey("");
            Assert.Contains("no client id", Assert.Throws<Exception>(() => api.getoAuthUrl()).Message);
        }

        [Fact]
        public void TokenFromCodeLetsTheApiThroughOnce()
        {
            string code = Code();
            var token = (JObject)api.GetToken(code);
            api.setToken((string)token["access_token"]);
            Assert.Equal(2, ((JArray)api.GetTerminalList()).Count);
            // The server removes a code when it is exchanged, so a second exchange gets
            // invalid_grant, and the test expects an answer without access_token rather than an
            // exception.
            Assert.Null(((JObject)api.GetToken(code))["access_token"]);
        }

        [Fact]
        public void RefreshedTokenWorksAndTheOldOneHasExpired()
        {
            string old = (string)SignIn()["access_token"];
            // Refreshing makes the server record the old access token as ended; it then answers
            // that token with 401 and a WWW-Authenticate header saying the token expired, which
            // the test expects as this message.
            string fresh = (string)((JObject)api.refreshtoken())["access_token"];
            Assert.NotEqual(old, fresh);
            api.setToken(fresh);
            Assert.Equal(2, ((JArray)api.GetTerminalList()).Count);
            api.setToken(old);
            Assert.Equal("Authentication Token has Expired", Assert.Throws<Exception>(() => api.GetTerminalList()).Message);
        }

        [Fact]
        public void TerminalsAreListedAndOnlyAListedOneIsChosen()
        {
            SignIn();
            Assert.Equal(new[] { "T-100", "T-200" }, ((JArray)api.GetTerminalList()).Select(x => (string)x["terminalId"]));
            Assert.Contains("no match for the terminal ID", Assert.Throws<Exception>(() => api.SetActiveTerminal("T-999")).Message);
        }

        [Fact]
        public void TransactionStartsOnlyOnAReadyTerminalWithAKnownType()
        {
            SignIn();
            // No terminal has been chosen yet at this point.
            Assert.Contains("no active terminal", Assert.Throws<Exception>(() => Sale()).Message);
            api.SetActiveTerminal("T-100");
            Assert.NotEmpty(Sale());
            // T-100 still holds the first sale unfinished, so the server answers 409
            // TERMINAL_BUSY; the test only expects the message to contain 'Server failed'.
            Assert.Contains("Server failed", Assert.Throws<Exception>(() => Sale()).Message);
            api.SetActiveTerminal("T-200");
            // 'Lottery' is not one of the server's transaction types, so T-200, which is free,
            // gets 400 INVALID_REQUEST.
            Assert.Contains("INVALID_REQUEST", Assert.Throws<Exception>(() => Sale(100, "Lottery")).Message);
        }

        [Fact]
        public void StatusFollowsTheTerminalToSuccess()
        {
            SignIn();
            api.SetActiveTerminal("T-100");
            string id = Sale();
            // The server replies with the current status and only then advances it, so the first
            // answer is INITIALIZED and SUCCESS repeats once it is reached.
            Assert.Equal(new[] { "INITIALIZED", "WAITING_FOR_CARD", "READ_CARD", "SUCCESS", "SUCCESS" },
                Enumerable.Range(0, 5).Select(_ => api.CheckStatus(id).ToString()));
            Assert.Contains("no transaction id", Assert.Throws<Exception>(() => api.CheckStatus("")).Message);
            Assert.Contains("TRANSACTION_NOT_FOUND", Assert.Throws<Exception>(() => api.CheckStatus("nope")).Message);
        }

        [Fact]
        public void CancelledTransactionIsCancelled()
        {
            SignIn();
            api.SetActiveTerminal("T-100");
            string id = Sale();
            api.CancelTransaction(id);
            Assert.Equal("CANCELLED", api.CheckStatus(id).ToString());
        }

        [Fact]
        public void ExampleEndsWhenItsSaleIsCancelled()
        {
            SignIn();
            api.SetActiveTerminal("T-100");
            // Main is private and static, so reflection is used to call it; the type name resolves
            // only when the Example assembly can be loaded under that name.
            MethodInfo main = Type.GetType("Example.Program, Example").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            Task example = Task.Run(() => main.Invoke(null, new object[] { new[] { site, "T-100", "1215", "USD" } }));
            JToken sale = null;
            // Polling stops once the example's sale shows up in the list or the example task has
            // ended.
            while (sale == null && !example.IsCompleted)
            {
                sale = ((JObject)api.GetTransactions())["_embedded"]["transactions"].FirstOrDefault();
            }
            // Cancelling makes the status CANCELLED, which is one of the final states in the
            // example's loop, so the example has to end within five seconds.
            api.CancelTransaction((string)sale["transactionId"]);
            Assert.True(example.Wait(5000));
        }

        [Fact]
        public void TransactionAndListsHoldWhatWasStarted()
        {
            SignIn();
            api.SetActiveTerminal("T-100");
            string sale = Sale();
            // The sale must finish before the refund is started, because the server refuses a new
            // transaction while the terminal still has an unfinished one.
            Finish(sale);
            string refund = Sale(500, "Refund");
            var one = (JObject)api.GetTransactionById(sale);
            Assert.Equal(1215, (int)one["amount"]);
            Assert.Equal("USD", (string)one["currency"]);
            string[] Ids(object list) => ((JObject)list)["_embedded"]["transactions"].Select(x => (string)x["transactionId"]).ToArray();
            Assert.Equal(new[] { sale, refund }, Ids(api.GetTransactions()));
            // Only the sale has reached SUCCESS; the refund stays INITIALIZED because its status
            // was never queried.
            Assert.Equal(new[] { sale }, Ids(api.GetTransactionsByStatus("SUCCESS")));
            Assert.Equal(new[] { refund }, Ids(api.GetTransactionsByType("Refund")));
        }

        [Fact]
        public void ReportIsRequestedFromTheTerminal()
        {
            SignIn();
            api.SetActiveTerminal("T-100");
            api.RequestReportByType("Daily");
            // The log line holds method, path and status, so a 200 here shows that the report
            // route was reached for T-100.
            Assert.Contains("POST /terminals/T-100/report/Daily 200", log.ToString());
            // An empty type leaves the report path without its last segment, which the server
            // answers with 404; the test expects a message containing 'does not exist'.
            Assert.Contains("does not exist", Assert.Throws<Exception>(() => api.RequestReportByType("")).Message);
        }

        [Fact]
        public void ReceiptOnlyForAFinishedSale()
        {
            SignIn();
            api.SetActiveTerminal("T-100");
            string sale = Sale();
            Finish(sale);
            // The amount is in hundredths: the server divides 1215 by 100 and prints two decimals,
            // which gives 12.15.
            Assert.Contains("Sale 12.15 USD", api.printReceiptPOS(sale).ToString());
            string cancelled = Sale();
            api.CancelTransaction(cancelled);
            Assert.Contains("NO_RECEIPT", Assert.Throws<Exception>(() => api.printReceiptPOS(cancelled)).Message);
        }

        [Fact]
        public void RawRequestReturnsTheAnswerOrTheError()
        {
            SignIn();
            Assert.Equal(2, ((JObject)api.rawApi("GET", "terminal", ""))["_embedded"]["terminals"].Count());
            // The unknown path gets the server's 404 NOT_FOUND body, and rawApi is expected to
            // return that body rather than throw.
            Assert.Equal("NOT_FOUND", (string)((JObject)api.rawApi("GET", "nowhere", ""))["error"]["code"]);
        }

        [Fact]
        public async Task SignOutEndsTheToken()
        {
            SignIn();
            // The logout address makes the server end every access token of client pos-1; its
            // redirect to the callback is not followed.
            await browser.GetAsync(api.getLogoutUrl());
            Assert.Equal("Authentication Token has Expired", Assert.Throws<Exception>(() => api.GetTerminalList()).Message);
        }
    }
}
