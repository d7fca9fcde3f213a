/*
 * Holds one process-wide set of endpoints, client credentials and tokens in static properties, and
 * sends every HTTP request that uses them. API calls go through callserver: it builds the URL,
 * gets a request carrying the bearer token from GetReqWithHeader, writes a JSON body for POST, PUT
 * and DELETE, and returns the response text. On an HTTP error status it returns the server's error
 * body instead. Token exchange and refresh instead chain writebody into getjson_fromrequest, which
 * turns any failure into serialized exception JSON. Any token or URL set here applies to every
 * later call in the process.
 */
using Newtonsoft.Json.Linq;
using System;
using Newtonsoft.Json;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace SolneLia
{
    /// <summary>
    /// Because the class is static, every Api instance shares and overwrites the same credentials,
    /// tokens and URLs.
    /// </summary>
    static class Utility
    {
        //constants for error feedback
        internal static string ERROR_NO_TRANSACTIONID = "There is no transaction id assigned\nPlease provide a transaction id";
        /// <summary>
        /// These messages become Exception messages thrown by the API and terminal code; a newline
        /// separates the problem from the suggested action.
        /// </summary>
        internal static string ERROR_NO_CLIENTID = "There is no client id assigned\nPlease provide a client id";
        internal static string ERROR_NO_SECRET = "There is no secret assigned\nPlease set the secret";
        internal static string ERROR_NO_CALLBACKURL = "There is no callback url assigned\nPlease set the callback url";
        internal static string ERROR_SERVER_FAILED = "Server failed to process the request\nPlease contact our team to resolve this issue";
        internal static string ERROR_NOT_FOUND = "API Endpoint does not exist\nPlease double check the endpoint that you requested";
        internal static string ERROR_NO_DATA = "There is no data to show\nPlease double check the requested data or try to request another data";
        internal static string ERROR_INVALID_TOKEN = "The token is invalid\nPlease change the token";
        internal static string ERROR_NO_NETWORK = "No network found\nPlease check the internet connection and try again";
        internal static string ERROR_NO_MATCH_TERMINAL_ID = "There is no match for the terminal ID Passed\nPlease set the terminal again";
        internal static string ERROR_NO_ACTIVE_TERMINAL = "There is no active terminal\nPlease set an active terminal";
        internal static string ERROR_SESSION_EXPIRED = "The authentication has been expired\nPlease re-login again";
        internal static string ERROR_UNKNOWN = "An unknown error occurred\nPlease contact our team to resolve this issue";
        internal static string ERROR_WRONG_INPUT = "The transaction amount input needs to be an integer value." +
            "\nThe transaction amount implies as Decimal value to charge 12.15 you would pass 1215. Please input the whole amount to the transaction amount";

        // api url
        internal static string apiUrl { get; set; }
        /// <summary>
        /// Base for the authorize, token and logout paths built by the API class.
        /// </summary>
        internal static string authUrl { get; set; }

        //client id
        internal static string _client_id { set; get; }

        //client secret
        internal static string _secret { set; get; }

        //token
        internal static string _token { set; get; }

        //refresh token
        internal static string _refresh_token { set; get; }

        //MID to query
        internal static string _mid { set; get; }
        /// <summary>
        /// Sent as redirect_uri in the authorization-code token request.
        /// </summary>
        internal static string _callbackurl { set; get; }
        /// <summary>
        /// Method to add the authorization header to a web request
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static object GetReqWithHeader(string url)
        {
            // The return type is object, so callers must cast it back to HttpWebRequest.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.AllowAutoRedirect = true;
            // A null _token still produces the header value "Bearer " with nothing after it.
            request.Headers.Add("Authorization", "Bearer " + _token);
            return request;


        }
        //method to get the authentication token from the authorizing server using the code
        public static object GetMyToken(string url, string code)
        {
            // Starting with an empty object lets the catch block log returnMessage even when the
            // failure happens before it is assigned.
            JObject returnMessage = new JObject();
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

               
                request.ContentType = "application/x-www-form-urlencoded";

                // The scope uses '+' for the space between its two values, as form encoding
                // requires.
                returnMessage = getjson_fromrequest(writebody(request, "POST", "grant_type=authorization_code&code=" + code + "&client_id=" + _client_id + "&client_secret=" + _secret + "&scope=solritra/pos:read+solritra/pos:write&redirect_uri=" + _callbackurl));
                return returnMessage;
            }
            catch (Exception e)
            {
                Logit(MethodBase.GetCurrentMethod().DeclaringType.Name + ":" + MethodInfo.GetCurrentMethod().Name, e.Message + ":" + returnMessage.ToString());
                // On failure this returns a JSON string rather than a JObject, so callers can
                // receive either type.
                return JsonConvert.SerializeObject(e);
            }

        }
        //method to refresh the authentication token from the authorizing server
        public static object RefreshMyToken(string url)
        {

            JObject returnMessage = new JObject();
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);


                request.ContentType = "application/x-www-form-urlencoded";

                // Basic credentials are the Base64 of "client_id:secret"; for example, "a:b"
                // becomes "YTpi".
                request.Headers.Add("Authorization", "Basic " + System.Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(_client_id + ":" + _secret)));

                // Only the grant type and refresh token go in the body; the client credentials
                // travel in the header above.
                returnMessage = getjson_fromrequest(writebody(request, "POST", "grant_type=refresh_token&refresh_token=" + _refresh_token));
                return returnMessage;
            }
            catch (Exception e)
            {
                Logit(MethodBase.GetCurrentMethod().DeclaringType.Name + ":" + MethodInfo.GetCurrentMethod().Name, e.Message + ":" + returnMessage.ToString());
                return JsonConvert.SerializeObject(e);
            }
        }
        //method to allow json as a response
        public static JObject getjson_fromrequest(WebRequest req)
        {
            string returnMessage;

            try
            {
                // GetResponse throws WebException on 4xx and 5xx statuses, so those responses
                // reach the catch below instead of being read.
                var response = req.GetResponse();
                returnMessage = new StreamReader(response.GetResponseStream()).ReadToEnd();
                response.Close();
            }
            catch (Exception e)
            {
                // Serializing the exception yields a JSON object, so the parse below still
                // succeeds after a transport or HTTP failure.
                returnMessage = JsonConvert.SerializeObject(e);
            }

            return JObject.Parse(returnMessage);
        }
        //method to attach body to the web request
        public static WebRequest writebody(WebRequest req, string method, string body)
        {
            // Method must be set before GetRequestStream is called, because a GET request cannot
            // have a body stream.
            req.Method = method;
            if (method.ToLower() != "get")
            {
                byte[] data = new UTF8Encoding().GetBytes(body);
                Stream postStream = req.GetRequestStream();
                postStream.Write(data, 0, data.Length);
                postStream.Close();
            }

            return req;

        }
        //method to call the server
        internal static string callserver(string method, string Action, string parms)
        {
            string webreturn = "";
            try
            {
                // This sets TLS 1.2 for the whole process on every call, not only for this
                // request.
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                ServicePointManager.Expect100Continue = true;

                // Relative actions are joined to apiUrl with a slash; for example, apiUrl "B" and
                // action "terminal" give "B/terminal".
                string resource = apiUrl + "/" + Action;
                // Absolute links, such as a terminal's self href, begin with "http" and are used
                // unchanged; the check ignores case.
                if (Action.ToUpper().StartsWith("HTT"))
                {
                    resource = Action;
                }
                Console.WriteLine(resource);
                HttpWebRequest request = (HttpWebRequest)Utility.GetReqWithHeader(resource);
                request.ContentType = "application/json";

                request.Method = method;
                // Only these verbs get a body; an empty parms string writes zero bytes.
                if (method.ToUpper() == "POST" || method.ToUpper() == "PUT" || method.ToUpper() == "DELETE")
                {
                    Console.WriteLine(parms);
                    byte[] data = new UTF8Encoding().GetBytes(parms);
                    Stream postStream = request.GetRequestStream();
                    postStream.Write(data, 0, data.Length);
                    postStream.Close();
                }
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8);
                webreturn = reader.ReadToEnd();
                reader.Close();
                response.Close();
              
                return webreturn;
           

            }
            catch (WebException w)
            {
                // Only a response that carries an HTTP status has its body read; timeouts and
                // name-resolution failures fall through and return an empty string.
                if (w.Status == WebExceptionStatus.ProtocolError)
                {
                    var exceptionResponse = w.Response;
                    using (exceptionResponse)
                    {
                        var httpResponse = (HttpWebResponse)exceptionResponse;
                        Console.WriteLine(httpResponse.StatusCode);
                        for (int i = 0; i <= (exceptionResponse.Headers.Count - 1); i++)
                        {
                            Console.WriteLine(exceptionResponse.Headers.GetKey(i) + "=" + exceptionResponse.Headers.GetValues(i)[0]);
                            if (exceptionResponse.Headers.GetValues(i)[0].Contains("Jwt expired"))
                            {
                                // An exception thrown inside a catch clause is not handled by the
                                // later catch (Exception), so an expired token reaches the caller
                                // as an exception.
                                throw (new Exception("Authentication Token has Expired"));
                            }

                        }
                        try
                        {
                            var responses = new System.IO.StreamReader(
                                    exceptionResponse.GetResponseStream());
                            using (responses)
                            {
                                Console.WriteLine("PArms=" + parms);
                                // The server's error body is returned as if it were a normal
                                // reply, so callers parse it and check its "error" key.
                                webreturn = responses.ReadToEnd();
                                Console.WriteLine(responses.ReadToEnd()
                                                + "Status Description = "
                                                + httpResponse.StatusDescription);


                            }

                        }
                        catch (Exception e)
                        {

                            Console.WriteLine("Exception:" + e.Message);
                        }


                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }

            // After a non-protocol failure this is still empty, so callers that parse it as JSON
            // will throw there.
            return webreturn;

        }

        // method to write logs to a file
        internal static void Logit(string source, string message)
        {
            try
            {
               
                DateTime cToday = DateTime.Now;
                // A new file is started each month, named month_year_logfile.txt in the runtime
                // directory; month 3 gives a name starting "3_". Entries are appended.
                var file = File.Open(RuntimeEnvironment.GetRuntimeDirectory() + "\\" + cToday.Month + "_" + cToday.Year + "_logfile.txt", FileMode.Append, FileAccess.Write);

                // Each line holds the timestamp, source and message separated by tabs; the text is
                // encoded once for the bytes and again for the length.
                file.Write(System.Text.Encoding.UTF8.GetBytes(cToday + "\t" + source + "\t" + message + "\r\n"), 0, System.Text.Encoding.UTF8.GetBytes(cToday + "\t" + source + "\t" + message + "\r\n").Length);
                file.Close();
            }
            catch (Exception e)
            {
                // Logging failures are only printed to the console and never passed to the caller.
                Console.WriteLine("Error Writing log:" + source + ":" + message + ":" + e.Message);

            }

        }
    }
}
