// Stand-in for the SOLRITRA cloud, not the real service: its OAuth 2 sign-in server and its terminal
// REST API, with the card terminals' part played in memory (each status query moves a transaction one step).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json.Linq;

namespace SolritraCloud
{
    /// <summary>
    /// Stand-in SOLRITRA cloud server, listening on one prefix, holding the given terminals
    /// </summary>
    public sealed class CloudServer : IDisposable
    {
        static readonly string[] Types = { "Sale", "Refund", "SaleWithCashBack", "Auth", "Void", "ConsumerSale" };
        static readonly string[] Steps = { "INITIALIZED", "WAITING_FOR_CARD", "READ_CARD", "SUCCESS" };
        static readonly string[] Finished = { "SUCCESS", "FAILED", "TIMEDOUT", "CANCELLED" };

        /// <summary>
        /// the tokens issued from one code: access token, refresh token and the client they belong to
        /// </summary>
        sealed class Grant
        {
            internal string Client, Access, Refresh;
        }

        readonly HttpListener listener = new HttpListener();
        readonly List<string> terminals;
        readonly TextWriter log;
        readonly Dictionary<string, string> codes = new Dictionary<string, string>();
        readonly List<Grant> grants = new List<Grant>();
        readonly HashSet<string> endedTokens = new HashSet<string>();
        readonly List<JObject> transactions = new List<JObject>();

        public CloudServer(string prefix, IEnumerable<string> terminalIds, TextWriter log)
        {
            listener.Prefixes.Add(prefix);
            terminals = terminalIds.ToList();
            this.log = log;
        }

        /// <summary>
        /// starts listening and serves the requests one at a time until disposed
        /// </summary>
        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try
                    {
                        ctx = await listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    Serve(ctx);
                }
            });
        }

        public void Dispose()
        {
            listener.Close();
        }

        void Serve(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string body = new StreamReader(req.InputStream).ReadToEnd();
            try
            {
                Handle(ctx, req.HttpMethod, req.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries), body);
            }
            catch (Exception e)
            {
                Reply(ctx, 400, Error("INVALID_REQUEST", e.Message));
            }
            log.WriteLine(req.HttpMethod + " " + req.Url.AbsolutePath + " " + ctx.Response.StatusCode);
            ctx.Response.Close();
        }

        void Handle(HttpListenerContext ctx, string method, string[] path, string body)
        {
            var query = ctx.Request.QueryString;
            string route = method + " /" + string.Join("/", path);
            if (route == "GET /oauth2/authorize" || route == "GET /logout")
            {
                if (string.IsNullOrEmpty(query["client_id"]) || string.IsNullOrEmpty(query["redirect_uri"]))
                {
                    Reply(ctx, 400, new JObject { { "error", "invalid_request" } });
                    return;
                }
                string location = query["redirect_uri"];
                if (path[0] == "logout")
                {
                    foreach (Grant g in grants.Where(g => g.Client == query["client_id"]).ToList())
                    {
                        endedTokens.Add(g.Access);
                        grants.Remove(g);
                    }
                }
                else
                {
                    string code = NewToken();
                    codes[code] = query["client_id"];
                    location += "?code=" + code;
                }
                ctx.Response.Redirect(location);
                return;
            }
            if (route == "POST /oauth2/token")
            {
                var form = HttpUtility.ParseQueryString(body);
                Grant grant = null;
                if (form["grant_type"] == "authorization_code" && form["code"] != null && codes.Remove(form["code"], out string client))
                {
                    grant = new Grant { Client = client, Access = NewToken(), Refresh = NewToken() };
                    grants.Add(grant);
                }
                else if (form["grant_type"] == "refresh_token")
                {
                    grant = grants.FirstOrDefault(g => g.Refresh == form["refresh_token"]);
                    if (grant != null)
                    {
                        endedTokens.Add(grant.Access);
                        grant.Access = NewToken();
                    }
                }
                if (grant == null)
                {
                    Reply(ctx, 400, new JObject { { "error", "invalid_grant" } });
                    return;
                }
                Reply(ctx, 200, new JObject
                {
                    { "access_token", grant.Access }, { "refresh_token", grant.Refresh }, { "expires_in", 3600 },
                    { "token_type", "Bearer" }, { "scope", "solritra/pos:read solritra/pos:write" }
                });
                return;
            }
            string token = (ctx.Request.Headers["Authorization"] ?? "").Replace("Bearer ", "");
            if (!grants.Any(g => g.Access == token))
            {
                if (endedTokens.Contains(token))
                {
                    ctx.Response.AddHeader("WWW-Authenticate", "Bearer error=\"invalid_token\", error_description=\"Jwt expired\"");
                }
                Reply(ctx, 401, new JObject { { "error", "invalid_token" } });
                return;
            }
            string site = ctx.Request.Url.GetLeftPart(UriPartial.Authority);
            if (route == "GET /terminal")
            {
                var list = new JArray(terminals.Select(id => new JObject
                {
                    { "terminalId", id },
                    { "terminalStatus", Busy(id) ? "BUSY" : "READY" },
                    { "_links", Link(site + "/terminals/" + id) }
                }));
                Reply(ctx, 200, new JObject { { "_embedded", new JObject { { "terminals", list } } } });
                return;
            }
            if (path.Length < 3 || path[0] != "terminals" || !terminals.Contains(path[1]))
            {
                Reply(ctx, 404, Error("NOT_FOUND", "No such terminal or resource"));
                return;
            }
            string terminal = path[1];
            JObject tr = path.Length > 3 && path[2] == "transaction" ? Of(terminal).FirstOrDefault(x => (string)x["transactionId"] == path[3]) : null;
            string status = (string)tr?["transactionStatus"];
            route = method + " " + string.Join("/", path.Skip(2).Take(1).Concat(path.Skip(4)));
            if (route == "POST transaction" && path.Length == 3)
            {
                JObject b = JObject.Parse(body);
                if (!Types.Contains((string)b["transactionType"]) || (int)b["amount"] <= 0)
                {
                    Reply(ctx, 400, Error("INVALID_REQUEST", "Unknown transaction type or amount not above 0"));
                    return;
                }
                if (Busy(terminal))
                {
                    Reply(ctx, 409, Error("TERMINAL_BUSY", "The terminal is processing another transaction"));
                    return;
                }
                string id = NewToken();
                tr = new JObject
                {
                    { "transactionId", id }, { "terminalId", terminal }, { "amount", b["amount"] }, { "currency", b["currency"] },
                    { "transactionType", b["transactionType"] }, { "amountCashback", b["amountCashback"] ?? 0 },
                    { "transactionStatus", Steps[0] }, { "_links", Link(site + "/terminals/" + terminal + "/transaction/" + id) }
                };
                transactions.Add(tr);
                Reply(ctx, 201, tr);
            }
            else if (route == "GET transaction" && path.Length == 3)
            {
                var found = Of(terminal).Where(x => (query["transactionStatus"] ?? (string)x["transactionStatus"]) == (string)x["transactionStatus"]
                    && (query["transactionType"] ?? (string)x["transactionType"]) == (string)x["transactionType"]);
                Reply(ctx, 200, new JObject { { "_embedded", new JObject { { "transactions", new JArray(found) } } } });
            }
            else if (route == "POST report" && path.Length == 4)
            {
                var done = Of(terminal).Where(x => (string)x["transactionStatus"] == "SUCCESS").ToList();
                Reply(ctx, 200, new JObject
                {
                    { "reportType", path[3] }, { "supported", true }, { "count", done.Count }, { "sum", done.Sum(x => (int)x["amount"]) }
                });
            }
            else if (path.Length > 3 && path[2] == "transaction" && tr == null)
            {
                Reply(ctx, 404, Error("TRANSACTION_NOT_FOUND", "No transaction " + path[3] + " on terminal " + terminal));
            }
            else if (route == "GET transaction" && path.Length == 4)
            {
                Reply(ctx, 200, tr);
                int step = Array.IndexOf(Steps, status);
                if (step >= 0 && step < Steps.Length - 1)
                {
                    tr["transactionStatus"] = Steps[step + 1];
                }
            }
            else if (route == "DELETE transaction" && path.Length == 4)
            {
                if (Finished.Contains(status))
                {
                    Reply(ctx, 409, Error("CANCEL_FAIL_TRANSACTION", "The transaction is " + status));
                    return;
                }
                tr["transactionStatus"] = "CANCELLED";
                Reply(ctx, 200, new JObject { { "success", true } });
            }
            else if (route == "GET transaction/ticket" && path.Length == 5)
            {
                if (status != "SUCCESS")
                {
                    Reply(ctx, 409, Error("NO_RECEIPT", "The transaction is " + status));
                    return;
                }
                string amount = ((int)tr["amount"] / 100m).ToString("0.00", CultureInfo.InvariantCulture);
                Reply(ctx, 200, new JObject
                {
                    { "ticket", "SOLRITRA terminal " + terminal + "\nTransaction " + path[3] + "\n" + tr["transactionType"] + " " + amount + " " + tr["currency"] }
                });
            }
            else
            {
                Reply(ctx, 404, Error("NOT_FOUND", "No such resource"));
            }
        }

        IEnumerable<JObject> Of(string terminal)
        {
            return transactions.Where(x => (string)x["terminalId"] == terminal);
        }

        bool Busy(string terminal)
        {
            return Of(terminal).Any(x => !Finished.Contains((string)x["transactionStatus"]));
        }

        static string NewToken()
        {
            return Guid.NewGuid().ToString("N");
        }

        static JObject Link(string href)
        {
            return new JObject { { "self", new JObject { { "href", href } } } };
        }

        static JObject Error(string code, string description)
        {
            return new JObject { { "error", new JObject { { "code", code }, { "description", description } } } };
        }

        static void Reply(HttpListenerContext ctx, int status, JObject body)
        {
            byte[] data = Encoding.UTF8.GetBytes(body.ToString());
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(data, 0, data.Length);
        }
    }
}
