/*
 * Cuts a string to at most 12 characters; null passes through because the lifted comparison null >
 * 12 is false.
 */
namespace Resto.Front.Api.MPesaPaymentPlugin.Extensions
{
    internal static class SubStringExtensions
    {
        private const int MAX_STRING_LENGTH = 12;

        internal static string SubStrMaxLength(this string str)
        {
            if (str?.Length > MAX_STRING_LENGTH)
            {
                return str.Substring(0, MAX_STRING_LENGTH);
            }
            return str;
        }
    }
}
