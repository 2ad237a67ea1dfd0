/*
 * Defines the data of an M-Pesa Express exchange. The plug-in posts a payment request and gets
 * back a response naming a CheckoutRequestID. A later callback result carries that same id in its
 * StkCallback, which ties the result to the request.
 */
namespace MPesaTypes.MPesaExpress.Enums
{
    public enum TransactionType
    {
        CustomerPayBillOnline
    }
}

namespace MPesaTypes.MPesaExpress.Payments
{
    /// <summary>
    /// Запрос оплаты M-Pesa Express (STK Push).
    /// </summary>
    public class ExpressPayment
    {
        public string BusinessShortCode { get; set; }

        /// <summary>
        /// MiddlewareServer accepts it only as Base64 of BusinessShortCode, passkey and Timestamp
        /// joined in that order.
        /// </summary>
        public string Password { get; set; }

        public string Timestamp { get; set; }

        public string TransactionType { get; set; }

        /// <summary>
        /// Whole units only: the tests expect a sum of 1500.75 to arrive here as 1500.
        /// </summary>
        public int Amount { get; set; }

        public string PartyA { get; set; }

        public string PartyB { get; set; }

        public string PhoneNumber { get; set; }

        public string CallBackURL { get; set; }

        public string AccountReference { get; set; }

        public string TransactionDesc { get; set; }
    }

    /// <summary>
    /// Ответ на запрос оплаты M-Pesa Express.
    /// </summary>
    public class ExpressPaymentResponse
    {
        public string MerchantRequestID { get; set; }

        public string CheckoutRequestID { get; set; }

        public string ResponseCode { get; set; }
    }

    /// <summary>
    /// Результат оплаты M-Pesa Express (callback STK).
    /// </summary>
    public class ExpressPaymentResult
    {
        public ExpressPaymentResultBody Body { get; set; }
    }

    public class ExpressPaymentResultBody
    {
        public StkCallback StkCallback { get; set; }
    }

    public class StkCallback
    {
        /// <summary>
        /// Equals the ExpressPaymentResponse.CheckoutRequestID of the request that started the
        /// payment.
        /// </summary>
        public string CheckoutRequestID { get; set; }
    }
}
