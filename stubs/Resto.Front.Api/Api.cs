// Stand-in for the front program's plugin SDK (Resto.Front.Api): the members that the plugin calls
// and that the front calls on the plugin, and no more. The front program itself is not rebuilt.
using System;
using System.Globalization;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    /// <summary>
    /// Set by the front before it constructs the plugin.
    /// </summary>
    public static class PluginContext
    {
        public static ILog Log { get; set; }
        public static IOperationService Operations { get; set; }
        public static IPluginIntegrationService Integration { get; set; }
        public static INotificationService Notifications { get; set; }

        /// <summary>
        /// Tells the front that the plugin asked to be shut down.
        /// </summary>
        public static bool ShutdownRequested { get; set; }

        public static void Shutdown()
        {
            ShutdownRequested = true;
        }
    }

    public interface ILog
    {
        void Info(string message);
        void InfoFormat(string format, params object[] args);
        void Warn(string message);
        void Error(string message);
    }

    public interface IOperationService
    {
        void AddNotificationMessage(string message, string source);
        void AddErrorMessage(string message, string source);
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool flag, FiscalPaymentTypeGroup group);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> callback);
        HostTerminalSettings GetHostTerminalSettings();
        IOrder TryGetOrderById(Guid orderId);
    }

    public sealed class HostTerminalSettings
    {
        public CultureInfo Culture { get; set; }
        public CultureInfo UICulture { get; set; }
    }

    public interface INotificationService
    {
        IObservable<(CultureInfo culture, CultureInfo uiCulture)> CurrentCultureChanged { get; }
    }

    public interface IPluginIntegrationService
    {
    }

    public interface IReceiptPrinter
    {
        void Print(ReceiptSlip slip);
    }

    public interface IPaymentProcessor : IDisposable
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
    }
}

namespace Resto.Front.Api.Attributes
{
    /// <summary>
    /// Only declared: there is no licence server here, and nothing checks this id.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class PluginSettingsException : Exception
    {
        public PluginSettingsException(string message) : base(message)
        {
        }
    }

    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : base(message)
        {
        }
    }
}

namespace Resto.Front.Api.Data.Cheques
{
    public sealed class ReceiptSlip
    {
        public System.Xml.Linq.XElement Doc { get; set; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public interface IOrder
    {
    }

    public interface IPaymentItem
    {
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale
    {
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum FiscalPaymentTypeGroup
    {
        None
    }

    public interface IPaymentDataContext
    {
        void SetRollbackData<T>(T data);
        T GetRollbackData<T>();
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        bool ShowYesNoPopup(string title, string message);
    }
}
