/*
 * Runs the plug-in end to end in one process. A static constructor starts MiddlewareServer on port
 * 5081, points the shared settings at it and installs the console host as PluginContext. Each test
 * then drives the plug-in through the host example and reads what it printed. The settings object
 * and the registered processor are shared by all tests, so the start test is ordered first and
 * later tests start the plug-in only when nothing is registered.
 */
extern alias Middleware;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using FrontHost;
using Middleware::MPesaMiddleware;
using MPesaTypes.MPesaC2B.Callback;
using Newtonsoft.Json;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.MPesaPaymentPlugin.Helpers;
using Resto.Front.Api.MPesaPaymentPlugin.MPesaC2BApi;
using Resto.Front.Api.MPesaPaymentPlugin.Resources;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: TestCaseOrderer("Resto.Front.Api.MPesaPaymentPlugin.Tests.StartFirstOrderer", "Resto.Front.Api.MPesaPaymentPlugin.Tests")]

namespace Resto.Front.Api.MPesaPaymentPlugin.Tests
{
    /// <summary>
    /// Runs the start first: the processor is a singleton, kept once it has registered.
    /// </summary>
    public class StartFirstOrderer : ITestCaseOrderer
    {
        /// <summary>
        /// OrderBy on a bool puts false first, so the start test, the only one whose comparison is
        /// false, sorts ahead. The rest keep their relative order because OrderBy is stable.
        /// </summary>
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase
            => testCases.OrderBy(t => t.TestMethod.Method.Name != nameof(PluginTests.Start_RegistersOnlyWithTheRightToken));
    }

    /// <summary>
    /// The start, C2B payment and M-Pesa Express calls through the host example, against the middleware stand-in on port 5081.
    /// </summary>
    public class PluginTests
    {
        private const string Phone = "+254712345678";
        /// <summary>
        /// Static, so the host and the payment system it holds survive across the separate
        /// test-class instances xUnit creates per test.
        /// </summary>
        private static readonly ConsoleOperations operations = new();
        private static readonly HttpClient mpesa = new() { BaseAddress = new Uri("http://localhost:5081/") };
        /// <summary>
        /// The same object the plug-in reads through MPesaC2BSettings.Default, so changes made here
        /// reach the plug-in.
        /// </summary>
        private static readonly MPesaC2BSettings settings = MPesaC2BSettings.Default;

        static PluginTests()
        {
            settings.MiddlewareUrl = mpesa.BaseAddress.ToString();
            // Two register attempts with 10 ms waits and three transaction polls 10 ms apart keep
            // failure paths fast. The start test counts exactly two warning lines from these
            // attempts.
            settings.RegisterUrlAttempts = 2;
            settings.RegisterUrlTimeoutMs = 10;
            settings.GetC2BTransactionAttempts = 3;
            settings.AttemptTimeoutMs = 10;
            // The server gets the settings' own key, secret and passkey, so its expected token and
            // Express password match the plug-in's until a test overwrites one of them.
            new MiddlewareServer(5081, settings.ConsumerKey, settings.ConsumerSecret, settings.PassKey).Start();
            PluginContext.Log = new ConsoleLog();
            PluginContext.Operations = operations;
        }

        [Fact]
        public void Start_RegistersOnlyWithTheRightToken()
        {
            var secret = settings.ConsumerSecret;
            // A wrong secret makes the plug-in send a token the server rejects with 401. The
            // secret is put back right after the failed start, before the output checks.
            settings.ConsumerSecret = "wrong-secret";
            var output = OnConsole("", () => Assert.Throws<PaymentSystemRegistrationException>(() => Program.StartPlugin()));
            settings.ConsumerSecret = secret;
            // Expects one warning per attempt (RegisterUrlAttempts is 2), then the final error,
            // and no payment system left registered.
            Assert.Equal(2, output.Split('\n').Count(line => line.Contains("Warning: " + Locales.ServiceRegisterAttemptFailed)));
            Assert.Contains("Error: " + Locales.UrlRegistrationFailed, output);
            Assert.Null(operations.PaymentSystem);

            // The same host with the right secret: this start is not disposed, so its registration
            // stays for the later tests.
            output = OnConsole("", () => Program.StartPlugin());
            Assert.Contains("Notification: " + Locales.ServiceRegistered, output);
            Assert.Equal("MPesaC2BPayment", operations.PaymentSystem.PaymentSystemKey);
        }

        [Fact]
        public async Task Pay_TakesTheConfirmationOfThatPhoneAndSum()
        {
            // Each of the first three confirmations differs from the payment in one respect only:
            // the phone's start, the phone's end, or the sum. The phone +254712345678 shows masked
            // as 254712***678.
            Confirm("T-OTHER-START", "254700***678", 1500);
            Confirm("T-OTHER-END", "254712***111", 1500);
            Confirm("T-OTHER-SUM", "254712***678", 999);
            Confirm("T-MATCH", "254712***678", 1500);
            Confirm("T-SPLIT", "254712***678", 1000);

            OnConsole(Phone, () => Pay(1500));
            // Pays 1000 of a 2500 order. T-SPLIT, for 1000, must be taken, so matching uses the
            // paid sum, not the order's ResultSum.
            OnConsole(Phone, () => Pay(1000, orderSum: 2500));

            // Only the three non-matching confirmations remain, which shows each matched one was
            // marked processed and removed.
            var left = (await MPesaC2BApiClient.Instance.GetTransactions()).Select(t => t.TransID);
            Assert.Equal(new[] { "T-OTHER-START", "T-OTHER-END", "T-OTHER-SUM" }, left);
        }

        [Fact]
        public void Pay_FailsWithoutPhoneOrWithoutConfirmation()
        {
            // An empty console answer makes the dialog return null, which the plug-in reports as
            // PhoneNumberRequired.
            var cancelled = Assert.Throws<PaymentActionFailedException>(() => OnConsole("", () => Pay(1500)));
            Assert.Equal(Locales.PhoneNumberRequired, cancelled.Message);

            // No confirmation for 2000 exists, so polling ends with PaymentTimeout.
            var timeout = Assert.Throws<PaymentActionFailedException>(() => OnConsole(Phone, () => Pay(2000)));
            Assert.Equal(Locales.PaymentTimeout, timeout.Message);
        }

        [Fact]
        public async Task Express_RequestResultProcessed()
        {
            var client = MPesaC2BApiClient.Instance;
            // The asserts pin the derived values: 1500.75 becomes Amount 1500, and the restaurant
            // name "Example Restaurant Ltd" is cut to its first 12 characters; TransactionDesc is
            // also 12 characters long.
            var payment = PluginPaymentHelpers.GetMPesaPayment(1500.75m, "254712345678");
            Assert.Equal("Example Rest", payment.AccountReference);
            Assert.Equal("Payment of 2", payment.TransactionDesc);
            Assert.Equal(1500, payment.Amount);

            var passKey = settings.PassKey;
            // The plug-in builds the Express password from the settings' passkey, so a wrong one
            // is refused as Invalid Password while the token still passes.
            settings.PassKey = "wrong-pass-key";
            var refused = await client.ExpressProcessRequest(PluginPaymentHelpers.GetMPesaPayment(1500, "254712345678"));
            settings.PassKey = passKey;
            Assert.False(refused.IsSuccess);
            Assert.Equal("Invalid Password", refused.errorResponse.ErrorMessage);

            var accepted = await client.ExpressProcessRequest(payment);
            Assert.True(accepted.IsSuccess);
            // These are the two values the server needs to find the result: the CheckoutRequestID
            // as TransactionID, and the short code the payment was made under.
            var transaction = new TransactionProcessed
            {
                TransactionID = accepted.paymentResponse.CheckoutRequestID,
                BusinessShortCode = payment.BusinessShortCode
            };
            // Plays M-Pesa's callback. It must follow the accepted request, because the server
            // answers 404 for an unknown CheckoutRequestID and Post turns that into an exception.
            Post("Express/Callback", new { Body = new { stkCallback = new { CheckoutRequestID = transaction.TransactionID, ResultCode = 0 } } });
            Assert.Single(await client.ExpressGetResult(transaction));

            // Marking the result processed removes it, so the second read comes back empty.
            await client.ExpressSetProcessed(transaction);
            Assert.Empty(await client.ExpressGetResult(transaction));
        }

        private static void Pay(decimal sum, decimal? orderSum = null)
        {
            // Starts the plug-in when no system is registered, for example when the start test did
            // not leave one; the start class registers itself with the shared host in its
            // constructor.
            if (operations.PaymentSystem == null)
            {
                Program.StartPlugin();
            }
            // orderSum lets a test pay part of a larger order.
            var order = new Order { ResultSum = orderSum ?? sum };
            operations.PaymentSystem.Pay(sum, order, null, Guid.NewGuid(), null, null, operations, null, new ConsoleViewManager(), null);
        }

        private static void Confirm(string transId, string msisdn, double amount)
        {
            Post("C2B/Confirmation", new CallbackRequest
            {
                TransID = transId,
                BusinessShortCode = settings.C2BBusinessShortCode,
                MSISDN = msisdn,
                TransAmount = amount
            });
        }

        private static void Post(string path, object body)
        {
            // Blocks on Result and throws on any non-success status, so a rejected post fails the
            // test at once.
            mpesa.PostAsync(path, new StringContent(JsonConvert.SerializeObject(body))).Result.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Runs the action with the console's input given and returns what it printed.
        /// </summary>
        private static string OnConsole(string input, Action action)
        {
            var output = new StringWriter();
            var console = Console.Out;
            // The input is set before the action so the console dialog reads this string. An empty
            // string makes ReadLine return null, which the dialog treats as a cancel.
            Console.SetIn(new StringReader(input));
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                // Only the output is restored; the input stays on the given reader until the next
                // call replaces it.
                Console.SetOut(console);
            }
            return output.ToString();
        }
    }
}
