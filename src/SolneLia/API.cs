using System;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolneLia
{
    /// <summary>
    /// Every setting and token is stored in static Utility properties, so all Api instances in a
    /// process share one key, secret, token pair and set of addresses; constructing a second
    /// instance overwrites the first one's values.
    /// </summary>
    public class Api
    {
        /// <summary>
        /// Stays null until SetActiveTerminal finds a matching id; every transaction and report
        /// method throws the no-active-terminal message while it is null.
        /// </summary>
        JObject ActiveTerminal;
        Terminal t = new Terminal();
        String tid = "";
        public Api(string key, string secret, string callbackUrl, string baseUrl, string oAuthUrl)
        {
            setKey(key);
            setSecret(secret);
            setCallBackUrl(callbackUrl);
            setBaseUrl(baseUrl);
            setoAuthUrl(oAuthUrl);
        }
        /// <summary>
        /// Method to set the key – when the API is initialized with the KEY it can be set
        ///  using this method instead of during initialization
        /// </summary>
        /// <param name="key"></param>
        public void setKey(string key)
        {
            Utility._client_id = key;
        }
        /// <summary>
        ///     Method to set the token refresh – when the API is expired it need to be set up 
        /// </summary>
        /// <param name="token"></param>

        public void setToken(string token)
        {
            Utility._token = token;
        }
        /// <summary>
        ///     Method to set the refresh token refresh – when the API is expired it need to be set up 
        /// </summary>
        /// <param name="token"></param>
        public void setRefreshToken(string token)
        {
            Utility._refresh_token = token;
        }
        /// <summary>
        ///     Method to set the client secret – when the API is initialized with the client secret it
        ///     can be set using this method instead of during initialization
        /// </summary>
        /// <param name="secret"></param>
        public void setSecret(string secret)
        {
            Utility._secret = secret;
        }
        /// <summary>
        /// Method to set the redirect URI – once the oAuth 2 authentication is done using
        /// the login screen the oAuth 2 server will respond with a code.This code
        ///  can be used to request a token.This URI is specified as redirect_uri. As this API is built
        /// purely on Restful architecture, enables hybridized functionality to implement the least
        /// complexity enabled embedded device client apps as well as web applications
        /// </summary>
        /// <param name="url"></param>
        public void setCallBackUrl(string url)
        {
            Utility._callbackurl = url;
        }
        /// <summary>
        /// Method to set Base URL – Operations can be either queried (GET), created (POST) or
        /// destroyed (DELETE)
        /// </summary>
        /// <param name="url"></param>
        public void setBaseUrl(string url)
        {
            Utility.apiUrl = url;
        }
        /// <summary>
        /// Method to set oAuth URL
        /// </summary>
        /// <param name="url"></param>
        public void setoAuthUrl(string url)
        {
            Utility.authUrl = url;
        }
        /// <summary>
        ///  Method to set the terminal in use (check the RequestTerminal object)
        /// </summary>
        /// <param name="id"></param>
        public void SetActiveTerminal(string id)
        {
            // The listing is fetched fresh on each call, so the match reflects the current pairing
            // and not an earlier GetTerminalList result.
            t = new Terminal();
            foreach(JObject f in t.getTerminals()["_embedded"]["terminals"]){
                // The comparison is exact and case-sensitive, and the first match wins, so a
                // duplicated id resolves to the earliest entry in the list.
                if (f["terminalId"].ToString().Equals(id))
                {
                        ActiveTerminal = f;
                        return;
                }
            }
            // Reached only when no listed terminal has the id, which includes an empty list.
            throw(new Exception(Utility.ERROR_NO_MATCH_TERMINAL_ID));
        }
        /// <summary>
        /// method to get the Terminals paired with this Account
        /// </summary>
        /// <returns></returns>
        public object GetTerminalList()
        {
            t = new Terminal();
            JObject jIn = t.getTerminals();
            // Without an _embedded part, the whole response is wrapped in a one-element array, so
            // the caller still gets the body to inspect.
            if (jIn["_embedded"] != null)
            {
                return jIn["_embedded"]["terminals"];
            }
            JArray ret = new JArray();
            ret.Add(jIn);
            return ret;
        }
        /// <summary>
        /// method to create a transaction and return the transaction object
        /// </summary>
        /// <param name="amount"></param>
        /// <param name="currency"></param>
        /// <param name="transactionType"></param>
        /// <param name="amountCashBack"></param>
        /// <returns></returns>
        public object CreateTransaction(int amount,String currency,String transactionType,int amountCashBack=0)
        {
            if (ActiveTerminal == null)
                throw (new Exception(Utility.ERROR_NO_ACTIVE_TERMINAL));
            // The terminal state is requested again, because the stored copy dates from when
            // SetActiveTerminal ran. Only READY allows a transaction; any other state throws the
            // server-failed message.
            if (!t.GetTerminalById(ActiveTerminal["terminalId"].ToString())["terminalStatus"].ToString().Equals("READY"))
            {
                throw(new Exception(Utility.ERROR_SERVER_FAILED));
            }
            // Every method assigns this before its call, because SetActiveTerminal and
            // GetTerminalList replace the object with a new one.
            t.jTerm = ActiveTerminal;
            JObject retVal = (JObject)t.MakeTransaction(amount, currency, transactionType, amountCashBack);
            // Errors reported by the server in an "error" field become exceptions carrying that
            // field's text.
            if (retVal["error"] != null) {
                throw (new Exception(retVal["error"].ToString()));
            }
            JObject ret = new JObject();
            // The id is the last non-empty path segment of the self link:
            // ".../transactions/abc123/" gives "abc123", since the empty entry after the trailing
            // slash is dropped. Only the id is returned, not the server's transaction object.
            ret.Add("transactionid",retVal["_links"]["self"]["href"].ToString().Split(new string[] { "/" },StringSplitOptions.RemoveEmptyEntries).Last());
            return ret;
        }
        /// <summary>
        /// method to generate the authentication header need to be concatenated with another header
        /// </summary>
        /// <returns></returns>
        public string getoAuthHeader()
        {

            if (Utility._client_id == "")
            {
                throw(new Exception(Utility.ERROR_NO_CLIENTID));
            }
            if (Utility._secret == "")
            {
                throw(new Exception(Utility.ERROR_NO_SECRET));
            }
            if (Utility._callbackurl == "")
            {
                throw(new Exception(Utility.ERROR_NO_CALLBACKURL));
            }
            return "Authorization: Basic " + Convert.ToBase64String(Encoding.Default.GetBytes(Utility._client_id.Trim() + ":" + Utility._secret.Trim()))
                + "\r\nUser-Agent: SOLRITRAClient\r\n"
                + "Scope: solritra/pos:read solritra/pos:write\r\n"
                + "redirect_uri: " + Utility._callbackurl +"\r\n";

        }
        /// <summary>
        /// method to generate the authentication URL to authenticate the user
        /// </summary>
        /// <returns></returns>
        public string getoAuthUrl()
        {

            if (Utility._client_id == "")
            {
                throw(new Exception(Utility.ERROR_NO_CLIENTID));
            }
            if (Utility._secret == "")
            {
                throw(new Exception(Utility.ERROR_NO_SECRET));
            }
            if (Utility._callbackurl == "")
            {
                throw(new Exception(Utility.ERROR_NO_CALLBACKURL));
            }
            // The callback address is appended as given, without encoding, so it must not contain
            // characters such as & or # that would split the query.
            return Utility.authUrl + "/oauth2/authorize?client_id=" + Utility._client_id.Trim() + "&response_type=code&redirect_uri=" + Utility._callbackurl;

        }
        /// <summary>
        /// method to generate the logout URL to revoke all the assigned tokens
        /// </summary>
        /// <returns></returns>
        public string getLogoutUrl()
        {

            if (Utility._client_id == "")
            {
                throw(new Exception(Utility.ERROR_NO_CLIENTID));
            }
            if (Utility._secret == "")
            {
                throw(new Exception(Utility.ERROR_NO_SECRET));
            }
            if (Utility._callbackurl == "")
            {
                throw(new Exception(Utility.ERROR_NO_CALLBACKURL));
            }
            // Uses the same unencoded callback address as the sign-in address.
            return Utility.authUrl + "/logout?client_id=" + Utility._client_id.Trim() + "&response_type=code&redirect_uri=" + Utility._callbackurl;

        }
        /// <summary>
        /// Method to get the token using the temporary code
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public object GetToken(String code)
        {
            // The code is the value from the callback query. On success the result is a JObject.
            // If the request throws, it is a string holding the serialized exception.
            return (Utility.GetMyToken(Utility.authUrl + "/oauth2/token", code));
        }
        /// <summary>
        /// Method to get the status of transaction
        ///  
        ///     ENUM data model
        ///     status = 
        ///             
        ///            '    
        ///             INITIALIZED
        ///             WAITING_FOR_PIN
        ///             WAITING_FOR_APPLICATION_SELECTION
        ///             PIN_ENTRY_TIMEOUT
        ///             PIN_ENTRY_CANCELLED
        ///             WAITING_FOR_CARD
        ///             READ_CARD
        ///             WAITING_FOR_SIGNATURE
        ///             REMOVE_CARD
        ///             WAITING_FOR_APPLE_PAY
        ///             READ_APPLE_PAY
        ///             WAITING_FOR_SAMSUNG_PAY
        ///             READ_SAMSUNG_PAY
        ///             SUCCESS
        ///             FAILED
        ///             TIMEDOUT
        ///             CANCELLED
        ///     
        ///     Transaction Error Data model
        ///        transactionErrorCodeTypeEnum
        ///        code = 
        ///         'APPLICATION_START_FAILURE',
        ///         'CARD_REMOVED',
        ///         'CRC_MISMATCH',
        ///         'EMV_APPLICATION_ERROR',
        ///         'FALL_BACK_ERROR',
        ///         'GIVE_TIME_ERROR',
        ///         'INCORECT_PIN',
        ///         'INVALID_CAHSBACK_AMOUNT',
        ///         'NON_PIN_TRANSACTION',
        ///         'NO_ACTIVE_APPLICATION_ERROR',
        ///         'ORIGINAL_NOT_CAPTURED',
        ///         'SELECTED_APPLICATION_NOT_FOUND',
        ///         'TERMINATED',
        ///         'TERMINAL_TIMEOUT_EXPIRED',
        ///         'UNSUPPORTED_CARD',
        ///         'USER_CANCELLED',
        ///         'CANCEL_DOWNTIME',
        ///         'CANCEL_FAIL_TRANSACTION',
        ///         'TRANSACTION_NOT_FOUND'
        ///         
        ///     transactionErrorActionEnum
        ///    errorAction =
        ///        SHOW_MESSAGE_AND_WAIT,
        ///        SHOW_MESSAGE_AND_EXIT,
        ///        SHOW_MESSAGE_AND_RETRY_WITH_CONDITIONS
        ///     
        ///     transactionInputMethodEnum
        ///     inputMethod =
        ///             'MAGNETIC_STRIPE',
        ///             'CONTACTLESS_EMV_CONTACTLESS',
        ///             'EMV_CONTACTLESS',
        ///             'CONTACTLESS_MAGSTRIPE',
        ///             'MANUAL',
        ///             'MAG_STRIPE',
        ///             'EMV_CHIP',
        ///             'SCAN_CODE',
        ///             'EMV_APPLE_PAY',
        ///             'UNKNOWN',
        ///             'MAGSTRIPE_CHIP_FALLBACK',
        ///             'MOTO'
        /// </summary>
        /// <param name="transactionid"></param>
        /// <returns></returns>
        public object CheckStatus(String transactionid)
        {

            if (ActiveTerminal == null)
                throw(new Exception(Utility.ERROR_NO_ACTIVE_TERMINAL));
            if (transactionid == null || transactionid == "")
            {
                throw(new Exception(Utility.ERROR_NO_TRANSACTIONID));
            }
            t.jTerm = ActiveTerminal;
            JObject retVal = t.TransactionStatus(transactionid);
            if (retVal["error"] != null)
            {   
                throw (new Exception(retVal["error"].ToString()));
            }
            Console.WriteLine(retVal.ToString());
            // The final status is preferred. The current step is used only while no status is set,
            // and the result is null when the reply has neither.
            if (retVal["transactionStatus"] != null) { 
                return retVal["transactionStatus"];
            }
            return retVal["transactionCurrentStep"];
            

        }
        /// <summary>
        /// method to cancel a transaction
        /// </summary>
        /// <param name="transactionid"></param>
        /// <returns></returns>
        public object CancelTransaction(String transactionid)
        {
            if (ActiveTerminal == null)
                throw (new Exception(Utility.ERROR_NO_ACTIVE_TERMINAL));
            if (transactionid == null || transactionid == "")
            {
                throw (new Exception(Utility.ERROR_NO_TRANSACTIONID));
            }
            t.jTerm = ActiveTerminal;
            JObject retVal = t.CancelTransaction(transactionid);
            if (retVal["error"] != null)
            {
                throw (new Exception(retVal["error"].ToString()));
            }
            Console.WriteLine(retVal.ToString());
            return retVal;
        }
        /// <summary>
        /// method to get the transaction using the transaction id
        /// </summary>
        /// <param name="transactionid"></param>
        /// <returns></returns>
        public object GetTransactionById(string transactionid)
        {
            if (ActiveTerminal == null)
                throw (new Exception(Utility.ERROR_NO_ACTIVE_TERMINAL));
            if (transactionid == null || transactionid == "")
            {
                throw (new Exception(Utility.ERROR_NO_TRANSACTIONID));
            }
            t.jTerm = ActiveTerminal;
            JObject retVal = t.TransactionById(transactionid);
            if (retVal["error"] != null)
            {
                throw (new Exception(retVal["error"].ToString()));
            }
            Console.WriteLine(retVal.ToString());
            return retVal;
        }
        /// <summary>
        /// method to get the transactions using the status
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        public object GetTransactionsByStatus(string status)
        {
            if (ActiveTerminal == null)
                throw (new Exception(Utility.ERROR_NO_ACTIVE_TERMINAL));
            if (status == null || status == "")
            {
                // An empty status throws the endpoint-not-found message, not a missing-value
                // message.
                throw (new Exception(Utility.ERROR_NOT_FOUND));
            }
            t.jTerm = ActiveTerminal;
            JObject retVal = t.TransactionByStatus(status);
            if (retVal["error"] != null)
            {
                throw (new Exception(retVal["error"].ToString()));
            }
            Console.WriteLine(retVal.ToString());
            return retVal;
        }
        /// <summary>
        /// method to get the transactions using the type
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public object GetTransactionsByType(string type)
        {
            if (ActiveTerminal == null)
                throw (new Exception(Utility.ERROR_NO_ACTIVE_TERMINAL));
            if (type == null || type == "")
            {
                throw (new Exception(Utility.ERROR_NOT_FOUND));
            }
            t.jTerm = ActiveTerminal;            
            JObject retVal = t.TransactionByType(type);
            if (retVal["error"] != null)
            {
                throw (new Exception(retVal["error"].ToString()));
            }
            Console.WriteLine(retVal.ToString());
            return retVal;
        }
        /// <summary>
        /// method to get all the transactions
        /// </summary>
        /// <returns></returns>
        public object GetTransactions()
        {
            if (ActiveTerminal == null)
                throw (new Exception(Utility.ERROR_NO_ACTIVE_TERMINAL));
            t.jTerm = ActiveTerminal;
            JObject retVal = t.Transactions();
            if (retVal["error"] != null)
            {
                throw (new Exception(retVal["error"].ToString()));
            }
            Console.WriteLine(retVal.ToString());
            return retVal;
        }
        /// <summary>
        /// method to get the report using the type
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public object RequestReportByType(string type)
        {
            if (ActiveTerminal == null)
                throw (new Exception(Utility.ERROR_NO_ACTIVE_TERMINAL));
            if (type == null || type == "")
            {
                throw (new Exception(Utility.ERROR_NOT_FOUND));
            }
            t.jTerm = ActiveTerminal;
            JObject retVal = t.ReportByType(type);
            if (retVal["error"] != null)
            {
                throw (new Exception(retVal["error"].ToString()));
            }
            Console.WriteLine(retVal.ToString());
            return retVal;
        }
        /// <summary>
        /// method to refresh the tokens
        /// 
        /// The API can periodically send a refresh_token request to the authorization
        /// server to refresh the previously issued access_token.
        ///Method:
        /// POST /oauth2/token
        ///
        ///HEADERS:
        ///Content-Type : application/x-www-form-urlencoded
        ///Authorization : Base64URL(client_id:client_secret)
        ///User-Agent: vendorname/appname
        ///
        ///BODY:
        /// grant_type=refresh_token
        ///&refresh_token={refresh_token}
        ///&redirect_uri={redirect_uri}
        /// 
        ///Valid API clients use refresh_token and redirect_uri to obtain a new refresh token and
        ///access token
        /// 
        /// the response will be in this format
        /// *
        /// {
        ///   "access_token" : TOKEN_STRING,
        ///  "scope": "solritra/pos:read solritra/pos:write",
        ///  "refresh_token": REFRESH_TOKEN,
        ///  "expires_in": <seconds>,
        ///    "token_type": "Bearer"
        /// }
        /// </summary>
        /// <returns></returns>
        public object refreshtoken()
        {
            // The new tokens are only returned, not stored. The caller must pass them to setToken
            // and setRefreshToken, or later calls keep using the old ones.
            return ( Utility.RefreshMyToken(Utility.authUrl + "/oauth2/token"));
        }
        /// <summary>
        /// method to issue a raw request for the API
        /// </summary>
        /// <param name="method">
        ///     method
        /// </param>
        /// <param name="path">
        ///     relative part as string or full path as string
        /// </param>
        /// <param name="payload">
        ///     payload
        /// </param>
        /// <returns></returns>
        public object rawApi(string method, string path, string payload)
        {
            // A path starting with "htt", in any case, is used as the full address. Any other path
            // is appended to the base URL after a "/".
            try
            {
                return (JObject.Parse(Utility.callserver(method, path, payload)));
            }
            catch(Exception e)
            {
                // Failures come back as the serialized exception object instead of being thrown.
                // An empty reply from callserver also ends here, because parsing an empty string
                // throws.
                return (JObject.Parse(JsonConvert.SerializeObject(e)));
            }
        }
        /// <summary>
        /// method to get the print receipt for a transaction
        /// </summary>
        /// <param name="transactionid"></param>
        /// <returns></returns>
        public object printReceiptPOS(string transactionid)
        {
            if (ActiveTerminal == null)
                throw (new Exception(Utility.ERROR_NO_ACTIVE_TERMINAL));
            if (transactionid == null || transactionid == "")
            {
                throw (new Exception(Utility.ERROR_NO_TRANSACTIONID));
            }
            t.jTerm = ActiveTerminal;
            JObject retVal = t.PrintRecipt(transactionid);
            if (retVal["error"] != null)
            {
                throw (new Exception(retVal["error"].ToString()));
            }
            Console.WriteLine(retVal.ToString());
            // Unlike the other methods, the reply is returned as JSON text.
            return (retVal.ToString());
        }
    }
}
