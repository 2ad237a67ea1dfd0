// Example that does the POS host's part (stand-in for the front-office host program): it sets PluginContext,
// creates the plug-in's start class as the host does, and pays an order through the registered payment system.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;

namespace FrontHost
{
    public class ConsoleLog : ILog
    {
        public void Info(string message) => Console.WriteLine("INFO  " + message);

        public void Error(string message, Exception exception) => Console.WriteLine($"ERROR {message} {exception}");
    }

    /// <summary>
    /// Prints each message and keeps the registered payment system.
    /// </summary>
    public class ConsoleOperations : IOperationService
    {
        public IPaymentProcessor PaymentSystem { get; private set; }

        public IRestaurant GetHostRestaurant() => new Restaurant();

        public void AddNotificationMessage(string message, string source) => Console.WriteLine($"[{source}] Notification: {message}");

        public void AddWarningMessage(string message, string source) => Console.WriteLine($"[{source}] Warning: {message}");

        public void AddErrorMessage(string message, string source) => Console.WriteLine($"[{source}] Error: {message}");

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor)
        {
            PaymentSystem = paymentProcessor;
            Console.WriteLine($"Payment system registered: {paymentProcessor.PaymentSystemKey}");
            return new Registration(this);
        }

        private class Registration : IDisposable
        {
            private readonly ConsoleOperations operations;

            public Registration(ConsoleOperations operations) => this.operations = operations;

            public void Dispose() => operations.PaymentSystem = null;
        }
    }

    /// <summary>
    /// Answers the phone dialog from a console prompt; an empty answer cancels it.
    /// </summary>
    public class ConsoleViewManager : IViewManager
    {
        public IInputDialogResult ShowExtendedInputDialog(string title, string hint, ExtendedInputDialogSettings settings)
        {
            Console.Write($"{title} ({hint}): ");
            var answer = Console.ReadLine();
            return settings.EnablePhone && !string.IsNullOrWhiteSpace(answer) ? new PhoneInputDialogResult(answer.Trim()) : null;
        }
    }

    public class Restaurant : IRestaurant
    {
        public string CompanyName => "Example Restaurant Ltd";
    }

    public class Order : IOrder
    {
        public decimal ResultSum { get; set; }
    }

    public static class Program
    {
        /// <summary>
        /// Creates the plug-in's start class (the IFrontPlugin in the plug-in assembly beside the host).
        /// </summary>
        public static IFrontPlugin StartPlugin()
        {
            var folder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            var plugin = Assembly.LoadFrom(Path.Combine(folder, "Resto.Front.Api.MPesaPaymentPlugin.dll"));
            var startType = plugin.GetExportedTypes().Single(t => typeof(IFrontPlugin).IsAssignableFrom(t));
            try
            {
                return (IFrontPlugin)Activator.CreateInstance(startType);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        /// <summary>
        /// Argument: the order sum.
        /// </summary>
        public static int Main(string[] args)
        {
            var operations = new ConsoleOperations();
            PluginContext.Log = new ConsoleLog();
            PluginContext.Operations = operations;
            try
            {
                using (StartPlugin())
                {
                    var order = new Order { ResultSum = decimal.Parse(args[0]) };
                    operations.PaymentSystem.Pay(order.ResultSum, order, null, Guid.NewGuid(), null, null, operations,
                        null, new ConsoleViewManager(), null);
                    Console.WriteLine($"Payment accepted: {order.ResultSum}");
                    return 0;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Payment failed: {ex.Message}");
                return 1;
            }
        }
    }
}
