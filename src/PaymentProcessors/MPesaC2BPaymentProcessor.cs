/*
 * Implements the cashier-side M-Pesa C2B payment type. Instead of pushing a request, it waits for
 * a customer-initiated payment to appear on the middleware and accepts it once one matches. The
 * singleton's constructor blocks while it registers the C2B shortcode, retrying a configured
 * number of times, and throws if registration never succeeds. Pay asks for the customer's phone
 * and polls GetTransactions for a transaction whose masked MSISDN fits that phone and whose amount
 * equals the sum. It then marks that transaction processed and returns; if none is confirmed, it
 * throws a timeout. Silent, return and preliminary-edit operations throw NotSupportedException,
 * and the cancel and notification hooks do nothing.
 */
using System;
using System.Linq;
using System.Threading;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.MPesaPaymentPlugin.MPesaC2BApi;
using Resto.Front.Api.MPesaPaymentPlugin.Helpers;
using Resto.Front.Api.MPesaPaymentPlugin.Resources;

namespace Resto.Front.Api.MPesaPaymentPlugin.PaymentProcessors
{
    /// <summary>
    /// Процессор платежей M-Pesa C2B.
    /// </summary>
    internal class MPesaC2BPaymentProcessor : MarshalByRefObject, IPaymentProcessor, IDisposable
    {
        #region Private Members

        private static MPesaC2BPaymentProcessor instance;

        /// <summary>
        /// Set only by the constructor after a "0" registration response; Pay refuses to run while
        /// it is false.
        /// </summary>
        private bool isUrlRegistered = false;

        #endregion
        #region Public Members

        /// <summary>
        /// Ключ процессора.
        /// </summary>
        public string PaymentSystemKey => "MPesaC2BPayment";

        /// <summary>
        /// Название процессора.
        /// </summary>
        public string PaymentSystemName => "M-Pesa C2B Payment";

        public static MPesaC2BPaymentProcessor Instance
        {
            get
            {
                // If the constructor throws, instance stays null, so the next Instance read runs
                // the whole registration loop again.
                if (instance == null)
                {
                    instance = new MPesaC2BPaymentProcessor();
                }
                return instance;
            }
        }

        /// <summary>
        /// Интерфейс для ведения логов.
        /// </summary>
        private static ILog Log => PluginContext.Log;

        #endregion

        /// <summary>
        /// Конструктор класса процессора платежей <see cref="MPesaC2BPaymentProcessor"/>.
        /// </summary>
        private MPesaC2BPaymentProcessor()
        {
            // Counts attempts from 0 and is written into the error log, so the first failure is
            // logged as attempt 0.
            int i = 0;
            // Because this is a do-while loop, at least one registration attempt runs even if
            // RegisterUrlAttempts is 0 or negative.
            do
            {
                try
                {
                    var task = MPesaC2BApiClient.Instance.RegisterOrganization();
                    // Blocks the calling thread until the HTTP call completes; a failed request
                    // arrives as a null result, because SendRequest swallows the exception.
                    task.Wait();
                    // A null result or any response code other than "0" counts as a failed attempt
                    // and falls through to the warning and the sleep.
                    if (task.Result?.ResponseCode == "0")
                    {
                        isUrlRegistered = true;
                        PluginContext.Operations.AddNotificationMessage(Locales.ServiceRegistered, PaymentSystemName);
                        break;
                    }
                    
                }
                catch (Exception ex)
                {
                    Log.Error($"Registering Url failed. Middlevare Url: {MPesaC2BSettings.Default.MiddlewareUrl}" +
                        $"\nAttempt {i}", ex);
                }
                // Reached after every failed attempt, including the last one. With N attempts the
                // constructor can block for about N × RegisterUrlTimeoutMs plus request time; for
                // example, 3 attempts at 10000 ms wait about 30 s beyond the requests.
                PluginContext.Operations.AddWarningMessage(Locales.ServiceRegisterAttemptFailed, PaymentSystemName);
                Thread.Sleep(MPesaC2BSettings.Default.RegisterUrlTimeoutMs);
                i++;
            }
            while (i < MPesaC2BSettings.Default.RegisterUrlAttempts);
            // If registration never succeeded, the cashier sees an error and the exception aborts
            // construction.
            if (!isUrlRegistered)
            {
                PluginContext.Operations.AddErrorMessage(Locales.UrlRegistrationFailed, PaymentSystemName);
                throw new PaymentSystemRegistrationException(Locales.UrlRegistrationFailed);
            }
        }
        #region Методы

        /// <summary>
        /// Возможен ли платеж без диалога.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            // Always false: a payment here needs the phone dialog shown in Pay.
            return false;
        }

        /// <summary>
        /// Совершить платеж.
        /// </summary>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Stops before any dialog if registration did not succeed.
            if (!isUrlRegistered)
            {
                throw new PaymentActionFailedException(Locales.ServiceNotRegistered);
            }

            // Throws PaymentActionFailedException if no phone is given, before any polling starts.
            string phone = PluginUtilities.GetPhoneNumber(viewManager);

            int i = 0;
            do
            {
                // Incremented first, so continue jumps straight to the loop test, and every pass,
                // matched or not, counts toward GetC2BTransactionAttempts.
                i++;
                var task = MPesaC2BApiClient.Instance.GetTransactions();
                task.Wait();
                var transactions = task.Result;

                // Null means the middleware call failed; wait and poll again.
                if (transactions == null)
                {
                    Thread.Sleep(MPesaC2BSettings.Default.AttemptTimeoutMs);
                    continue;
                }

                var tran = transactions
                    .Where((t) =>
                    {
                        // MSISDN is masked with '*', and splitting drops the masked part while
                        // keeping the visible prefix and suffix. Example: "2547****678" gives
                        // "2547" and "678", which match phone "254712345678" at both ends. An
                        // unmasked MSISDN gives one segment that must both start and end the
                        // phone.
                        var number = t.MSISDN.Split(new[] { '*' }, StringSplitOptions.RemoveEmptyEntries);
                        // After TransAmount is converted to decimal it must equal sum exactly; if
                        // several transactions fit, the first one is taken.
                        return phone.StartsWith(number.FirstOrDefault()) && 
                            phone.EndsWith(number.LastOrDefault()) && 
                            (decimal)t.TransAmount == sum;
                    })
                    .FirstOrDefault();

                // No match yet, so the customer may not have paid: sleep AttemptTimeoutMs and poll
                // again.
                if (tran == null)
                {
                    Thread.Sleep(MPesaC2BSettings.Default.AttemptTimeoutMs);
                    continue;
                }

                // The match counts only once the middleware confirms SetProcessed. On false the
                // loop sleeps and may pick the same transaction again on the next pass.
                var processTask = MPesaC2BApiClient.Instance.SetProcessed(new()
                {
                    BusinessShortCode = tran.BusinessShortCode,
                    TransactionID = tran.TransID
                });
                processTask.Wait();
                if (processTask.Result)
                {
                    // Returning without an exception is the only success path of Pay.
                    return;
                }
                Thread.Sleep(MPesaC2BSettings.Default.AttemptTimeoutMs);
            }
            while (i < MPesaC2BSettings.Default.GetC2BTransactionAttempts);

            // All attempts are used up without a confirmed match; the total wait is roughly
            // GetC2BTransactionAttempts × AttemptTimeoutMs plus request time.
            throw new PaymentActionFailedException(Locales.PaymentTimeout);
        }

        /// <summary>
        /// Сбор информации о платеже (добавление в ордер доп. параметров).
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Отменить платеж, если при оплате возникла ошибка.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Отменить платеж, если при оплате возникла ошибка, без диалога.
        /// </summary>
        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Сообщает плагину, что к ордеру добавлен платежный элемент с типом оплаты текущего процессора.
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Уведомляет плагин о том, что платежный элемент с типом оплаты данного процессора удаляется из ордера.
        /// </summary>
        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Уведомляет плагин о том, что платежный элемент с типом оплаты данного процессора редактируется.
        /// </summary>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Совершить платеж без диалога. Если диалог вдруг вызывается - это ошибка с точки зрения кассы.
        /// </summary>
        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Вернуть платеж.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Вернуть платеж без диалога.
        /// </summary>
        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Вернуть платеж, совершенный вне заказа.
        /// </summary>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            throw new NotSupportedException();
        }

        private bool disposedValue;

        /// <summary>
        /// Only sets disposedValue; no resources are released here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        /// <summary>
        /// Освобождение переменных.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
