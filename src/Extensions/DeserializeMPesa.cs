/*
 * Turns a raw middleware JSON string into a successful MPesa Express payment response or result,
 * or into an ErrorResponse. The value is returned as object, so the caller must check its runtime
 * type. Each public method first tries the expected success shape. If that throws or fails its
 * checks, it falls back to GetErrorResponse, and it throws only when that fallback yields null.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json;
using MPesaTypes.Common;
using MPesaTypes.MPesaExpress.Payments;

namespace Resto.Front.Api.MPesaPaymentPlugin.Extensions
{
    internal static class DeserializeMPesa
    {
        /// <summary>
        /// Response code that marks an accepted payment request; any other code sends the JSON to
        /// the error fallback.
        /// </summary>
        private const string SUCCESS_RESULT = "0";

        internal static object TryDeserializePaymentResponse(this string json)
        {
            try
            {
                var paymentResponse = JsonConvert.DeserializeObject<ExpressPaymentResponse>(json);
                // All three checks must pass: a response with code "0" but no CheckoutRequestID
                // still falls through to ErrorResponse.
                if (paymentResponse != null && paymentResponse.ResponseCode == SUCCESS_RESULT
                    && paymentResponse.CheckoutRequestID != null && paymentResponse.MerchantRequestID != null)
                {
                    return paymentResponse;
                }
            }
            catch (JsonException) { }

            var errorResponse = GetErrorResponse(json);
            if (errorResponse != null)
            {
                return errorResponse;
            }

            throw new InvalidOperationException("Unable to deserialize JSON response to any known type.");
        }

        internal static object TryDeserializePaymentResult(this string json)
        {
            try
            {
                var paymentResult = JsonConvert.DeserializeObject<ExpressPaymentResult>(json);
                // A result is accepted on a non-null Body alone; no result code is inspected here.
                if (paymentResult != null && paymentResult.Body != null)
                {
                    return paymentResult;
                }
            }
            catch (JsonException) { }

            var errorResponse = GetErrorResponse(json);
            if (errorResponse != null)
            {
                return errorResponse;
            }

            throw new InvalidOperationException("Unable to deserialize JSON response to any known type.");

        }

        private static ErrorResponse GetErrorResponse(this string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<ErrorResponse>(json);
            }
            catch (JsonException ex)
            {
                // The parser message is appended with no separator, and the JsonException itself
                // is not kept as the inner exception.
                throw new InvalidOperationException("Unable to deserialize JSON ErrorResponse." + ex.Message);
            }
        }

    }
}
