namespace MPesaTypes.MPesaC2B.Callback
{
    /// <summary>
    /// Подтверждение платежа C2B, присланное M-Pesa.
    /// </summary>
    public class CallbackRequest
    {
        public string TransID { get; set; }

        public string BusinessShortCode { get; set; }

        /// <summary>
        /// Маскированный номер телефона клиента (254712***678).
        /// </summary>
        public string MSISDN { get; set; }

        public double TransAmount { get; set; }
    }

    /// <summary>
    /// Транзакция, отмечаемая как обработанная.
    /// </summary>
    public class TransactionProcessed
    {
        public string TransactionID { get; set; }

        public string BusinessShortCode { get; set; }
    }
}

namespace MPesaTypes.MPesaC2B.MPesaRegister
{
    /// <summary>
    /// Ответ на регистрацию URL организации.
    /// </summary>
    public class RegisterResponse
    {
        public string ResponseCode { get; set; }
    }
}
