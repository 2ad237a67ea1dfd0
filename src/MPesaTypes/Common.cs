/*
 * Carries the error body of an M-Pesa call: request id, code and message.
 */
namespace MPesaTypes.Common
{
    /// <summary>
    /// Тело ошибки M-Pesa.
    /// </summary>
    public class ErrorResponse
    {
        public string RequestId { get; set; }

        public string ErrorCode { get; set; }

        public string ErrorMessage { get; set; }
    }
}
