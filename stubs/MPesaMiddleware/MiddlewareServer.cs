// Stand-in for the M-Pesa middleware server that the plug-in talks to: an in-memory HttpListener on localhost.
// It takes C2B confirmations and STK callbacks as M-Pesa posts them, and serves them to the plug-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Encrypt;
using MPesaTypes.Common;
using MPesaTypes.MPesaC2B.Callback;
using MPesaTypes.MPesaC2B.MPesaRegister;
using MPesaTypes.MPesaExpress.Payments;
using Newtonsoft.Json;

namespace MPesaMiddleware
{
    /// <summary>
    /// In-memory M-Pesa middleware: checks the BToken header and the Express password it is started with.
    /// </summary>
    public class MiddlewareServer
    {
        private readonly HttpListener listener = new();
        private readonly string token;
        private readonly string passKey;
        private readonly List<CallbackRequest> confirmations = new();
        private readonly Dictionary<string, string> expressShortCodes = new();
        private readonly Dictionary<string, ExpressPaymentResult> expressResults = new();

        public MiddlewareServer(int port, string consumerKey, string consumerSecret, string passKey)
        {
            token = Encryptor.Encrypt(Convert.ToBase64String(Encoding.UTF8.GetBytes(consumerKey + ":" + consumerSecret)));
            this.passKey = passKey;
            listener.Prefixes.Add($"http://localhost:{port}/");
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    Handle(listener.GetContext());
                }
            }) { IsBackground = true }.Start();
        }

        private void Handle(HttpListenerContext context)
        {
            (int status, object answer) result;
            try
            {
                var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                result = Answer(context.Request, body);
            }
            catch (Exception ex)
            {
                result = Error(400, ex.Message);
            }
            Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.PathAndQuery} -> {result.status}");
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(result.answer));
            context.Response.StatusCode = result.status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private (int, object) Answer(HttpListenerRequest request, string body)
        {
            var query = request.QueryString;
            var authorized = request.Headers["BToken"] == token;
            switch (request.HttpMethod + " " + request.Url.AbsolutePath)
            {
                // Data entering from M-Pesa.
                case "POST /C2B/Confirmation":
                    confirmations.Add(JsonConvert.DeserializeObject<CallbackRequest>(body));
                    return (200, new { ResultCode = 0, ResultDesc = "Accepted" });
                case "POST /Express/Callback":
                    var callback = JsonConvert.DeserializeObject<ExpressPaymentResult>(body);
                    if (!expressShortCodes.ContainsKey(callback.Body.StkCallback.CheckoutRequestID))
                    {
                        return Error(404, "Unknown CheckoutRequestID");
                    }
                    expressResults[callback.Body.StkCallback.CheckoutRequestID] = callback;
                    return (200, new { ResultCode = 0, ResultDesc = "Accepted" });

                // The plug-in's calls.
                case "POST /Organization/RegisterUrl":
                    return authorized ? (200, new RegisterResponse { ResponseCode = "0" }) : Error(401, "Invalid BToken");
                case "GET /Payments/GetC2BTransactions":
                    return (200, confirmations.Where(c => c.BusinessShortCode == query["businessShortCode"]).ToList());
                case "POST /Payments/SetProcessedC2BTransaction":
                    var transaction = JsonConvert.DeserializeObject<TransactionProcessed>(body);
                    return confirmations.RemoveAll(c => c.TransID == transaction.TransactionID
                        && c.BusinessShortCode == transaction.BusinessShortCode) > 0
                        ? (200, transaction) : Error(404, "Unknown transaction");
                case "POST /Payments/ProcessRequest":
                    var payment = JsonConvert.DeserializeObject<ExpressPayment>(body);
                    var password = Convert.ToBase64String(
                        Encoding.UTF8.GetBytes(payment.BusinessShortCode + passKey + payment.Timestamp));
                    if (!authorized || payment.Password != password)
                    {
                        return Error(401, authorized ? "Invalid Password" : "Invalid BToken");
                    }
                    var response = new ExpressPaymentResponse
                    {
                        MerchantRequestID = Guid.NewGuid().ToString(),
                        CheckoutRequestID = "ws_CO_" + Guid.NewGuid().ToString("N"),
                        ResponseCode = "0"
                    };
                    expressShortCodes[response.CheckoutRequestID] = payment.BusinessShortCode;
                    return (200, response);
                case "GET /Payments/GetResult":
                    return (200, expressResults.Where(r => r.Key == query["TransactionID"]
                        && expressShortCodes[r.Key] == query["BusinessShortCode"]).Select(r => r.Value).ToList());
                case "POST /Payments/SetProcessedExpressResult":
                    var processed = JsonConvert.DeserializeObject<TransactionProcessed>(body);
                    return expressResults.Remove(processed.TransactionID) ? (200, processed) : Error(404, "Unknown result");
                default:
                    return Error(404, "Unknown path");
            }
        }

        private static (int, object) Error(int status, string message)
        {
            return (status, new ErrorResponse
            {
                RequestId = Guid.NewGuid().ToString(),
                ErrorCode = status + ".001",
                ErrorMessage = message
            });
        }
    }
}
