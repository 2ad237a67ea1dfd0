/*
 * Wraps HttpClient.SendAsync so each request's method and URI are logged before sending and the
 * response's text form after it; if sending throws, only the request line is logged.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Resto.Front.Api.MPesaPaymentPlugin.Extensions
{
    internal static class HttpClientExtensions
    {
        public static async Task<HttpResponseMessage> SendAsyncLog(
            this HttpClient client, HttpRequestMessage message)
        {
            PluginContext.Log.Info($"Http request: {message.Method} {message.RequestUri}");
            var result = await client.SendAsync(message);
            PluginContext.Log.Info($"Http response: {result}");
            return result;
        }
    }
}
