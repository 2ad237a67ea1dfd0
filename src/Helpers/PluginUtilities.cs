/*
 * Supplies the timestamp, password and phone-number input that are used when building MPesa
 * payments.
 */
using System;
using System.Reflection;
using MPesaTypes.MPesaC2B.MPesaRegister;
using MPesaTypes.MPesaC2B.Callback;
using MPesaTypes.MPesaExpress.Payments;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.MPesaPaymentPlugin.Helpers
{
    internal sealed class PluginUtilities
    {
        internal static string GetTimeStamp()
        {
            // Local time as 14 digits, from the year down to seconds, with no separators.
            return string.Format("{0:yyyyMMddHHmmss}", DateTime.Now);
        }

        internal static string GeneratePassword(string shortCode, string passKey, string timestamp)
        {
            string stringSignature = shortCode + passKey + timestamp;
            // Plain Base64 of the UTF-8 concatenation shortcode + passKey + timestamp, with no
            // hashing, so the same three inputs always give the same password.
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(stringSignature));
        }

        internal static string GetPhoneNumber(IViewManager viewManager)
        {
            var result = viewManager.ShowExtendedInputDialog(Resources.Locales.PhoneLabel, Resources.Locales.PhoneHint,
                new() { EnablePhone = true }) as PhoneInputDialogResult;
            // Null here means the dialog returned nothing or a result that is not a phone result;
            // the payment then fails with a localized message.
            if (result == null)
            {
                throw new Resto.Front.Api.Exceptions.PaymentActionFailedException(Resources.Locales.PhoneNumberRequired);
            }

            // Every '+' is removed, so an entry such as "+254..." is kept as "254..." for matching
            // and logging.
            var phoneNumber = result.PhoneNumber.Replace("+", string.Empty);

            PluginContext.Log.Info(MethodBase.GetCurrentMethod().Name + " ::phoneNumber:" + phoneNumber);


            return phoneNumber;
        }
    }
}
