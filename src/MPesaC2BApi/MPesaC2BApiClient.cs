/*
 * Talks to the MPesa middleware through one shared HttpClient whose base address is the configured
 * middleware URL; every path constant is resolved against it. A lazily created singleton offers
 * C2B calls: register the shortcode, list incoming transactions and mark one processed. It also
 * offers Express calls: start a payment, fetch results and mark a result processed.
 * RegisterOrganization, GetTransactions and ExpressGetResult go through SendRequest, which turns
 * any failure into a default result. SetProcessed reports failure as false, while
 * ExpressProcessRequest and ExpressSetProcessed let exceptions escape.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Text;
using System.Web;
using Resto.Front.Api.MPesaPaymentPlugin.Extensions;
using Encrypt;
using MPesaTypes.Common;
using MPesaTypes.MPesaC2B.Callback;
using MPesaTypes.MPesaC2B.MPesaRegister;
using MPesaTypes.MPesaExpress.Payments;

namespace Resto.Front.Api.MPesaPaymentPlugin.MPesaC2BApi
{
    internal class MPesaC2BApiClient : IDisposable
    {
        private const string RegisterUrlPath = "Organization/RegisterUrl";
        private const string GetTransactionPath = "Payments/GetC2BTransactions";
        private const string ProcessTransactionsPath = "Payments/SetProcessedC2BTransaction";
        private const string ExpressProcessRequestPath = "Payments/ProcessRequest";
        private const string ExpressGetResultPath = "Payments/GetResult";
        private const string ExpressSetProcessedPath = "Payments/SetProcessedExpressResult";

        private static MPesaC2BApiClient instance;

        /// <summary>
        /// Its BaseAddress is fixed when the singleton is built, so a later MiddlewareUrl change
        /// does not reach this instance.
        /// </summary>
        private HttpClient httpClient;

        public static MPesaC2BApiClient Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new MPesaC2BApiClient();
                }
                return instance;
            }
        }

        /// <summary>
        /// Интерфейс для ведения логов.
        /// </summary>
        private static ILog Log => PluginContext.Log;
        /// <summary>
        /// Recomputed on every read as Base64 of "ConsumerKey:ConsumerSecret". Callers pass it
        /// through Encryptor.Encrypt into the BToken header, which only the register and Express
        /// process calls send.
        /// </summary>
        private string Token => Convert.ToBase64String(
                    Encoding.UTF8.GetBytes(MPesaC2BSettings.Default.ConsumerKey + ":" + MPesaC2BSettings.Default.ConsumerSecret));

        private MPesaC2BApiClient()
        {
            httpClient = new HttpClient();
            httpClient.BaseAddress = new Uri(MPesaC2BSettings.Default.MiddlewareUrl);
        }

        #region private methods

        /// <summary>
        /// The status code is not checked: whatever body comes back is deserialized into T. Any
        /// exception from sending, reading or parsing is logged with the request content and
        /// becomes default(T), so callers must test for it.
        /// </summary>
        private async Task<T> SendRequest<T>(HttpRequestMessage requestMessage)
        {
            try
            {
                var response = await httpClient.SendAsyncLog(requestMessage);

                return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
            }
            catch (Exception ex)
            {
                Log.Error($"Request failed. Request: {requestMessage.Content}", ex);
                return default;
            }
        }

        private string GenerateQueryString(Dictionary<string, string> parameters)
        {
            // ParseQueryString on an empty string gives an empty collection. Its ToString
            // URL-encodes each key and value and joins them as key=value&key=value.
            var queryString = HttpUtility.ParseQueryString(string.Empty);
            foreach (var pair in parameters)
            {
                queryString.Add(pair.Key, pair.Value);
            }
            return queryString.ToString();
        }

        #endregion
        #region public methods

        /// <summary>
        /// Registers the configured C2B shortcode; the processor treats ResponseCode "0" as success
        /// and a null return as a failed request.
        /// </summary>
        public async Task<RegisterResponse> RegisterOrganization()
        {
            var queryString = GenerateQueryString(new Dictionary<string, string>
            {
                { "businessShortCode", MPesaC2BSettings.Default.C2BBusinessShortCode }
            });
            string url = $"{RegisterUrlPath}?{queryString}";
            var message = new HttpRequestMessage(HttpMethod.Post, url);
            message.Headers.Add("BToken", Encryptor.Encrypt(Token));
            return await SendRequest<RegisterResponse>(message);
        }

        public Task<IEnumerable<CallbackRequest>> GetTransactions()
        {
            // The shortcode is inserted as-is, without the encoding that GenerateQueryString
            // applies.
            var path =
                $"{GetTransactionPath}?businessShortCode={MPesaC2BSettings.Default.C2BBusinessShortCode}";
            var request = new HttpRequestMessage(HttpMethod.Get, path);

            return SendRequest<IEnumerable<CallbackRequest>>(request);
        }

        public async Task<bool> SetProcessed(TransactionProcessed transaction)
        {
            var requestMessage = new HttpRequestMessage(HttpMethod.Post, ProcessTransactionsPath);
            requestMessage.Content = new StringContent(JsonConvert.SerializeObject(transaction));
            // Replaces StringContent's text/plain media type while keeping its charset, so the
            // body is sent as JSON.
            requestMessage.Content.Headers.ContentType.MediaType = "application/json";
            try
            {
                var response = await httpClient.SendAsyncLog(requestMessage);

                // Returns true only for a 2xx status; a non-success status or any exception below
                // yields false.
                if (!response.IsSuccessStatusCode)
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Error($"SetProcessed failed.\nRequest Url:{MPesaC2BSettings.Default.MiddlewareUrl}" +
                    $"\nRequest: {requestMessage.Content}", ex);
                return false;
            }

            return true;
        }

        public async Task<(bool IsSuccess, ExpressPaymentResponse paymentResponse, ErrorResponse errorResponse)>
            ExpressProcessRequest(ExpressPayment payment)
        {
            var message = new HttpRequestMessage(HttpMethod.Post, ExpressProcessRequestPath);
            message.Content = new StringContent(JsonConvert.SerializeObject(payment));
            message.Content.Headers.ContentType.MediaType = "application/json";
            message.Headers.Add("BToken", Encryptor.Encrypt(Token));
            // Unlike SendRequest, nothing here is caught, so network and JSON errors reach the
            // caller.
            var response = await httpClient.SendAsyncLog(message);

            var result = (IsSuccess: false, paymentResponse: default(ExpressPaymentResponse),
                errorResponse: default(ErrorResponse));

            var content = await response.Content.ReadAsStringAsync();
            // The status code picks the type: 2xx bodies become ExpressPaymentResponse and all
            // others ErrorResponse, while the other tuple field stays null.
            if (response.IsSuccessStatusCode)
            {
                result.IsSuccess = true;
                result.paymentResponse = JsonConvert.DeserializeObject<ExpressPaymentResponse>(content);
            }
            else
            {
                result.IsSuccess = false;
                result.errorResponse = JsonConvert.DeserializeObject<ErrorResponse>(content);
            }
            return result;
        }

        public Task<IEnumerable<ExpressPaymentResult>> ExpressGetResult(TransactionProcessed transaction)
        {
            // Both values are URL-encoded before they are appended to the GetResult path.
            var queryString = GenerateQueryString(new Dictionary<string, string>
            {
                { "TransactionID", transaction.TransactionID },
                { "BusinessShortCode", transaction.BusinessShortCode }
            });
            string url = $"{ExpressGetResultPath}?{queryString}";
            var message = new HttpRequestMessage(HttpMethod.Get, url);
            return SendRequest<IEnumerable<ExpressPaymentResult>>(message);
        }

        public async Task ExpressSetProcessed(TransactionProcessed transaction)
        {
            var message = new HttpRequestMessage(HttpMethod.Post, ExpressSetProcessedPath);
            message.Content = new StringContent(JsonConvert.SerializeObject(transaction));
            // Sent without SendAsyncLog, so this call writes no request or response log entries; a
            // non-2xx status becomes an exception for the caller.
            var result = await httpClient.SendAsync(message);

            if (!result.IsSuccessStatusCode)
            {
                throw new Exception();
            }
        }

        #endregion

        private bool disposedValue;

        /// <summary>
        /// Only sets disposedValue, so repeated Dispose calls do nothing further.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        /// <summary>
        /// Освобождение переменных.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

    }
}
