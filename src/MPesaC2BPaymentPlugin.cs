using System;
using Resto.Front.Api.MPesaPaymentPlugin.PaymentProcessors;

namespace Resto.Front.Api.MPesaPaymentPlugin
{
    /// <summary>
    /// Плагин оплаты M-Pesa C2B: регистрирует процессор платежей при запуске.
    /// </summary>
    public sealed class MPesaC2BPaymentPlugin : IFrontPlugin
    {
        private readonly IDisposable paymentSystemRegistration;

        public MPesaC2BPaymentPlugin()
        {
            paymentSystemRegistration = PluginContext.Operations.RegisterPaymentSystem(MPesaC2BPaymentProcessor.Instance);
        }

        /// <summary>
        /// Освобождение регистрации процессора.
        /// </summary>
        public void Dispose()
        {
            paymentSystemRegistration.Dispose();
        }
    }
}
