namespace Resto.Front.Api.MPesaPaymentPlugin.Extensions
{
    internal static class SubStringExtensions
    {
        private const int MAX_LENGHT_STRING = 12;

        internal static string SubStrMaxLength(this string str)
        {
            if (str?.Length > MAX_LENGHT_STRING)
            {
                return str.Substring(0, MAX_LENGHT_STRING);
            }
            return str;
        }
    }
}
