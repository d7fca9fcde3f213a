using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SolneLia
{
    /// <summary>
    /// Wraps the terminal REST calls; every call except getTerminals builds its URL from the self
    /// href of whatever JSON jTerm currently holds.
    /// </summary>
    sealed class Terminal
    {
        /// <summary>
        /// Replaced by every getTerminals call, including the one inside GetTerminalById, so it
        /// holds the last parsed list response rather than a chosen terminal unless set directly.
        /// </summary>
        internal JObject jTerm { get; set; }
        internal string ActiveTerminalid { get; set; }
        //*TERMINAL
        /// <summary>
        /// 
        //First you need to retrieve the list of terminals.
        //Each terminal provides a definitive set of APIs that can be executed by sending a
        //request to terminal’s href.
        ///GET /terminal    
        ///   "_embedded":{   
        ///    "terminals":[  
        ///    {}
        ///    ]    
        /// }
        /// </summary>
        /// <returns></returns>
        internal JObject getTerminals()
        {
            //*TERMINAL
            string retVal = Utility.callserver("GET", "terminal","");
            // JObject.Parse throws if the response is empty or is a JSON array rather than an
            // object, and jTerm is then left unchanged.
            jTerm = JObject.Parse(retVal);
            return jTerm;
        }
        /// <summary>
        /// 
        //* TRANSACTION
        //A transaction is to be initiated by sending a request to terminal’s href.
        //Terminal current availability is indicated by Terminal object.
        //Terminal objects provides href and method information for transaction (POST).

        //POST /terminals/{terminalId}/transaction
        //* BODY:
        //{

        //    "amount":1000,
        //    "currency":"USD",
        //    "transactionType" : "Sale"
        //}
        //   
        ///transactionType = 
        ///    'Sale',
        ///    'Refund',
        ///    'SaleWithCashBack',
        ///    'Void'
        ///    
        //amount format is the same as the POST format but integer as opposed to decimal ie put in 1000 for 10.00

        /// </summary>
        /// <param name="amount"></param>
        /// <param name="currency"></param>
        /// <param name="transactionType"></param>
        /// <param name="amountCashBack"></param>
        /// <returns>
        /// a transaction ID
        /// </returns>     
        internal object MakeTransaction(int amount, string currency, string transactionType, int amountCashBack)
        {
            // Precondition for every terminal call: jTerm must be set first. If "_links" or "self"
            // is missing, the indexer yields null and the next lookup throws
            // NullReferenceException instead of this error.
            if (jTerm == null)
                throw (new Exception(Utility.ERROR_NO_ACTIVE_TERMINAL));
            string resource = (jTerm["_links"]["self"]["href"]).ToString();
            JObject ret = new JObject();
            ret.Add("amount", amount);
            ret.Add("currency", currency);
            ret.Add("transactionType", transactionType);
            // The key is spelled "amountCashback" and is always sent, so non-cashback types carry
            // it too, usually as 0.
            ret.Add("amountCashback", amountCashBack);
            // The body is the indented JSON text of the object, for example {"amount": 1000,
            // "currency": "USD", ...}.
            string retVal = Utility.callserver("POST", resource + "/transaction", ret.ToString());
            Console.WriteLine(resource + "/transaction");
            Console.WriteLine(ret.ToString());
            return JObject.Parse(retVal);
        }
        /// <summary>
        /// 
        //You can initiate transaction cancellation by sending DELETE API request to 
        ///transaction resource.
        // 
        //DELETE /terminals/{terminalId}/transaction/{transactionId}
        /// </summary>
        /// <param name="transactionid"></param>
        /// <returns></returns>
        internal JObject CancelTransaction(String transactionid)
        {
            if (jTerm == null)
                throw (new Exception(Utility.ERROR_NO_ACTIVE_TERMINAL));
            string resource = (jTerm["_links"]["self"]["href"]).ToString();
            // The DELETE response text is discarded, so the success object below is returned
            // whenever callserver returns without throwing.
            Utility.callserver("DELETE", resource + "/transaction/" + transactionid, "");
            Console.WriteLine(resource + "/transaction/" + transactionid);
            ///,{"success":true}
            return new JObject { {"success",true} };
        }
        /// <summary>
        /// 
        //If transactions exist for the terminal that you specified, the API responds with an HTTP 200 (OK) status code and an array in JSON format, containing a list of transactions and their details.To get all transactions from the terminal you specified, you need '/transactions' Resource.
        //   GET / terminals / { terminalld } /transactions?transactionStatus ={status}
        //status has to be exact match ENUM.:
        //    transactionStatusEnum
        //    transactionStatus = 'INITIALIZED',
        //    'WAITING_FOR_PIN',
        //    'WAITING_FOR_APPLICATION_SELECTION',
        //    'PIN_ENTRY_TIMEOUT',
        //    'PIN_ENTRY_CANCELLED',
        //    'WAITING_FOR_CARD',
        //    'READ_CARD',
        //    'WAITING_FOR_SIGNATURE',
        //    'REMOVE_CARD',
        //    'WAITING_FOR_APPLE_PAY',
        //    'READ_APPLE_PAY',
        //    'WAITING_FOR_SAMSUNG_PAY',
        //    'READ_SAMSUNG_PAY',
        //    'SUCCESS',
        //    'FAILED',
        //    'TIMEDOUT',
        //    'CANCELLED'
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        internal JObject TransactionByStatus(string status)
        {
            if (jTerm == null)
                throw (new Exception(Utility.ERROR_NO_ACTIVE_TERMINAL));
            string resource = (jTerm["_links"]["self"]["href"]).ToString();
            // The status is appended without URL escaping, so it must be one of the enum names
            // exactly as listed, case included.
            string retVal = Utility.callserver("GET", resource + "/transaction/?transactionStatus=" + status, "");
            Console.WriteLine(resource + "/transaction/?transactionStatus=" + status);
            return JObject.Parse(retVal);

        }
        /// <summary>
        /// 
        //If transactions exist for the terminal that you specified, the API responds with an HTTP 200 (OK) status code and an array in JSON format, containing a list of transactions and their details.To get all transactions from the terminal you specified, you need '/transactions' Resource.
        //   GET / terminals / { terminalld } /transactions?transactionType ={status}
        /// transactionTypeEnum
        ///    transactionType = 'Sale',
        ///    'Refund',
        ///    'SaleWithCashBack',
        ///    'Auth',
        ///    'Void',
        ///    'ConsumerSale'
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        internal JObject TransactionByType(string type)
        {
            if (jTerm == null)
                throw (new Exception(Utility.ERROR_NO_ACTIVE_TERMINAL));
            string resource = (jTerm["_links"]["self"]["href"]).ToString();
            // The type is appended unescaped as well, so it must match an enum name exactly.
            string retVal = Utility.callserver("GET", resource + "/transaction/?transactionType=" + type, "");
            Console.WriteLine(resource + "/transaction/?transactionType=" + type);
            return JObject.Parse(retVal);
        }
        /// <summary>
        /// 
        //If transactions exist for the terminal that you specified, the API responds with an HTTP 200 (OK) status code and an array in JSON format, containing a list of transactions and their details.To get all transactions from the terminal you specified, you need '/transactions' Resource.
        //   GET / terminals / { terminalld } /transactions
        /// </summary>
        /// <returns></returns>
        internal JObject Transactions()
        {
            if (jTerm == null)
                throw (new Exception(Utility.ERROR_NO_ACTIVE_TERMINAL));
            string resource = (jTerm["_links"]["self"]["href"]).ToString();
            // With no filter the path ends in "/transaction/", the same base the filtered queries
            // use.
            string retVal = Utility.callserver("GET", resource + "/transaction/", "");
            Console.WriteLine(resource + "/transaction/");
            return JObject.Parse(retVal);
        }
        /// <summary>
        /// 
        //You can get transaction details by transaction Id in response to the API call as follows.
        //If the transaction exist on the SOLRITRA, the API responds with an HTTP 200 (OK) status code
        //and a JSON object containing the details.If transaction does not exist on the SOLRITRA,
        //the API responds with an HTTP 404 (Bad Request) status code and a JSON error object

        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        internal JObject TransactionById(string id)
        {
            if (jTerm == null)
                throw (new Exception(Utility.ERROR_NO_ACTIVE_TERMINAL));
            string resource = (jTerm["_links"]["self"]["href"]).ToString();
            // This is the same GET that TransactionStatus sends, so both return the same document
            // for a given id.
            string retVal = Utility.callserver("GET", resource + "/transaction/" + id, "");
            Console.WriteLine(resource + "/transaction/" + id);
            return JObject.Parse(retVal);
        }
        //You can query transaction status by retrieving a specific transaction.
        //After initiating a transaction, you may request the Transaction status as follows.
        //For transaction that is still processing, the transactionStatus property in the response
        //will be set accordingly.For transaction in a FAILED state, the response will include
        //an id, and an error describing reason for the error.
        //The error object contains a reference number, an error code, description(if available),
        //and the best course of action(from action enum) to address the error.
        //Additionally, the error object may provide an App Code which will enable business to identify
        //issues or mistakes with transaction processing expediently. For transaction that has completed
        //successfully, the response of get transaction status API will include valid JSON object.
        /// <summary>
        /// 
        //You can query transaction status by transaction Id in response to the API call as follows.
        //When the transaction exist on the SOLRITRA, the API responds with HTTP status code 200 Ok
        //and JSON response body containing status that you can evaluate and proceed accordingly.
        //If transaction does not exist on the SOLRITRA, the API responds with HTTP 404 (Not Found)
        //status code and JSON object with error details.
        //GET /terminals/{terminalId}/transaction/{transactionId}
        /// </summary>
        /// <param name="transactionid"></param>
        /// <returns></returns>
        internal JObject TransactionStatus(string transactionid)
        {
            if (jTerm == null)
                throw (new Exception(Utility.ERROR_NO_ACTIVE_TERMINAL));
            string resource = (jTerm["_links"]["self"]["href"]).ToString();
            string retVal = Utility.callserver("GET", resource + "/transaction/" + transactionid, "");
            Console.WriteLine(resource + "/transaction/" + transactionid);
            return JObject.Parse(retVal);
        }
        /// <summary>
        /// 
        //You can request reporting. Please include desired report type after terminal ID.
        //You can request immediate reporting by sending a POST request.
        //Terminal response returns report support status and type.
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        internal JObject ReportByType(string type)
        {
            if (jTerm == null)
                throw (new Exception(Utility.ERROR_NO_ACTIVE_TERMINAL));
            string resource = (jTerm["_links"]["self"]["href"]).ToString();
            // The report response is discarded, and success is reported as in CancelTransaction.
            Utility.callserver("POST", resource + "/report/" + type, "");
            Console.WriteLine(resource + "/report/" + type);
            return new JObject {{ "success", true } };
        }
        /// <summary>
        /// //When transaction is not in processing status, user can request printing receipt.
        //If transaction is completed, this action returns the content of printed receipt in text.
        //Failed or terminated transaction returns error.
        //- Get Printed Receipt does not return receipt for card on file profile
        /// </summary>
        /// <param name="transactionid"></param>
        /// <returns></returns>
        internal JObject PrintRecipt(string transactionid)
        {
            if (jTerm == null)
                throw (new Exception(Utility.ERROR_NO_ACTIVE_TERMINAL));
            string resource = (jTerm["_links"]["self"]["href"]).ToString();
            // The ticket path is nested under the transaction, e.g. href +
            // "/transaction/42/ticket".
            resource = resource + "/transaction/" + transactionid + "/ticket";
            string retVal = Utility.callserver("GET", resource, "");
            Console.WriteLine(resource);
            return (JObject.Parse(retVal));
        }
        /// <summary>
        /// method to get a terminal with an id or null if it doesnt find it
        /// </summary>
        /// <param name="terminalId"></param>
        /// <returns></returns>
        internal JObject GetTerminalById(string terminalId)
        {
            // This fetches the list again and overwrites jTerm. A missing "_embedded" or
            // "terminals" throws NullReferenceException, and an element that is not an object
            // fails the JObject cast.
            foreach (JObject f in getTerminals()["_embedded"]["terminals"])
            {
                // This prints each comparison for tracing and throws if an element has no
                // "terminalId".
                Console.WriteLine(f["terminalId"].ToString() + "=" + terminalId + " is " + f["terminalId"].ToString().Equals(terminalId) .ToString());
                // string.Equals is ordinal and case-sensitive, and the first match wins, so later
                // terminals with a duplicate id are never returned.
                if (f["terminalId"].ToString().Equals(terminalId))
                {
                    return f;
                }
            }
            // Callers must handle null here, since an unknown id returns nothing rather than
            // throwing.
            return null;
        }

    }
}
