// Example caller of SolneLia: signs in, starts a sale on a terminal, follows it to its end and prints the receipt of a successful one.
// dotnet run --project example -- http://127.0.0.1:5080 T-100 1215 USD
using System;
using System.Net.Http;
using System.Threading;
using System.Web;
using Newtonsoft.Json.Linq;
using SolneLia;

namespace Example
{
    static class Program
    {
        static void Main(string[] args)
        {
            var api = new Api("example-pos", "example-secret", "http://127.0.0.1/callback", args[0], args[0]);
            // the person's browser: opens the sign-in address and is sent back to the callback with a code
            var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            // Redirects are not followed, so the Location header of the sign-in reply holds the
            // callback address with the code in its query.
            Uri callback = browser.GetAsync(api.getoAuthUrl()).Result.Headers.Location;
            var token = (JObject)api.GetToken(HttpUtility.ParseQueryString(callback.Query)["code"]);
            Console.WriteLine("Token: " + token);
            api.setToken((string)token["access_token"]);
            api.setRefreshToken((string)token["refresh_token"]);
            Console.WriteLine("Terminals: " + api.GetTerminalList());
            api.SetActiveTerminal(args[1]);
            // The amount is in minor units: 1215 with USD charges 12.15.
            var transaction = (JObject)api.CreateTransaction(int.Parse(args[2]), args[3], "Sale");
            Console.WriteLine("Transaction: " + transaction);
            string id = (string)transaction["transactionid"];
            // the final states of a transaction; only a successful sale has a receipt
            string[] finished = { "SUCCESS", "FAILED", "TIMEDOUT", "CANCELLED" };
            object status;
            // Polls every half second until the status text is one of the final states.
            while (Array.IndexOf(finished, (status = api.CheckStatus(id)).ToString()) < 0)
            {
                Console.WriteLine("Status: " + status);
                Thread.Sleep(500);
            }
            Console.WriteLine("Status: " + status);
            if (status.ToString() == "SUCCESS")
            {
                Console.WriteLine("Receipt: " + api.printReceiptPOS(id));
            }
        }
    }
}
