/*
 * Checks the string extensions that turn a middleware reply into either a typed success object or
 * an ErrorResponse. They must throw InvalidOperationException when the body is not JSON.
 */
using System;
using MPesaTypes.Common;
using MPesaTypes.MPesaExpress.Payments;
using Resto.Front.Api.MPesaPaymentPlugin.Extensions;
using Xunit;

namespace Resto.Front.Api.MPesaPaymentPlugin.Tests
{
    public class DeserializeMPesaTests
    {
        [Fact]
        public void PaymentResponse_IsReadOnlyWhenAccepted_ElseAsErrorBody()
        {
            Assert.IsType<ExpressPaymentResponse>(
                "{\"MerchantRequestID\":\"m-1\",\"CheckoutRequestID\":\"ws_CO_1\",\"ResponseCode\":\"0\"}".TryDeserializePaymentResponse());

            // The JSON uses lower-case keys, yet ErrorCode and ErrorMessage are filled, so
            // property names are matched without regard to case.
            var error = Assert.IsType<ErrorResponse>(
                "{\"requestId\":\"r-1\",\"errorCode\":\"400.002.02\",\"errorMessage\":\"Bad Request\"}".TryDeserializePaymentResponse());
            Assert.Equal("400.002.02", error.ErrorCode);
            Assert.Equal("Bad Request", error.ErrorMessage);

            // Same shape as the accepted reply, but ResponseCode "1" gives an ErrorResponse, so
            // success hinges on the code value and not just on the fields present.
            Assert.IsType<ErrorResponse>(
                "{\"MerchantRequestID\":\"m-1\",\"CheckoutRequestID\":\"ws_CO_1\",\"ResponseCode\":\"1\"}".TryDeserializePaymentResponse());
        }

        [Fact]
        public void PaymentResult_IsReadFromStkCallback_ElseAsErrorBody()
        {
            // The key is written stkCallback in lower camel case, and ResultCode has no property
            // here, so only the id is kept.
            var result = Assert.IsType<ExpressPaymentResult>(
                "{\"Body\":{\"stkCallback\":{\"CheckoutRequestID\":\"ws_CO_1\",\"ResultCode\":0}}}".TryDeserializePaymentResult());
            Assert.Equal("ws_CO_1", result.Body.StkCallback.CheckoutRequestID);

            // A body with error fields and no Body member gives an ErrorResponse.
            var error = Assert.IsType<ErrorResponse>(
                "{\"errorCode\":\"404.001.01\",\"errorMessage\":\"Not Found\"}".TryDeserializePaymentResult());
            Assert.Equal("Not Found", error.ErrorMessage);
        }

        [Fact]
        public void BodyThatIsNotJson_Throws()
        {
            Assert.Throws<InvalidOperationException>(() => "<html>Bad Gateway</html>".TryDeserializePaymentResponse());
            Assert.Throws<InvalidOperationException>(() => "<html>Bad Gateway</html>".TryDeserializePaymentResult());
        }
    }
}
