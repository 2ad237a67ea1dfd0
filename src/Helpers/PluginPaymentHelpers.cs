/*
 * Builds the MPesa Express payment request for a sum and a customer phone, signing it with a
 * password made from the configured shortcode, the pass key and a fresh timestamp.
 */
using System.Net.Http;
using System.Security.Policy;
using Encrypt;
using MPesaTypes.MPesaC2B.MPesaRegister;
using MPesaTypes.MPesaExpress.Payments;
using MPesaTypes.MPesaExpress.Enums;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.MPesaPaymentPlugin.Extensions;

namespace Resto.Front.Api.MPesaPaymentPlugin.Helpers
{
    internal static class PluginPaymentHelpers
    {
        internal static ExpressPayment GetMPesaPayment(decimal sum, string phoneNumber)
        {
            string shortcode = MPesaC2BSettings.Default.ExpressBusinessShortcode;
            string timestamp = PluginUtilities.GetTimeStamp();
            // Password and Timestamp must use the same timestamp value, so it is read once and
            // reused for both.
            string password = PluginUtilities.GeneratePassword(shortcode, MPesaC2BSettings.Default.PassKey, timestamp);
            var restaurant = PluginContext.Operations.GetHostRestaurant();
            // The customer phone fills both PartyA and PhoneNumber, and the shortcode is PartyB.
            // Amount truncates the decimal sum, so 150.75 is sent as 150. Both text fields are cut
            // to 12 characters, which leaves "Payment of " plus one digit.
            return new ExpressPayment
            {
                BusinessShortCode = shortcode,
                Password = password,
                Timestamp = timestamp,
                TransactionType = TransactionType.CustomerPayBillOnline.ToString(),
                Amount = (int)sum,
                PartyA = phoneNumber,
                PartyB = shortcode,
                PhoneNumber = phoneNumber,
                CallBackURL = string.Empty,
                AccountReference = restaurant.CompanyName.SubStrMaxLength(),
                TransactionDesc = ("Payment of " + phoneNumber).SubStrMaxLength()
            };
        }   
    }
}
