// Stand-in for the front program's side of the plugin SDK: a plain host that the example and the tests
// share. It keeps what the plugin registers and shows what the plugin logs and prints.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Xml.Linq;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.StandIn
{
    /// <summary>
    /// Makes the host's services and sets them into PluginContext, as the front does before it
    /// constructs a plugin.
    /// </summary>
    public sealed class FrontHost
    {
        public FrontHost(TextWriter output, Func<string, string, bool> answer)
        {
            PluginContext.Log = new FrontLog(output);
            PluginContext.Operations = Operations;
            PluginContext.Notifications = Notifications;
            PluginContext.ShutdownRequested = false;
            Printer = new FrontPrinter(output);
            ViewManager = new FrontViewManager(answer);
        }

        public FrontOperations Operations { get; } = new FrontOperations();
        public FrontNotifications Notifications { get; } = new FrontNotifications();
        public FrontPrinter Printer { get; }
        public FrontViewManager ViewManager { get; }
    }

    public sealed class FrontLog : ILog
    {
        private readonly TextWriter _output;

        public FrontLog(TextWriter output)
        {
            _output = output;
        }

        public void Info(string message) => Write("INFO", message);
        public void InfoFormat(string format, params object[] args) => Write("INFO", string.Format(format, args));
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);

        private void Write(string level, string message)
        {
            _output.WriteLine(level + " " + message);
        }
    }

    public sealed class FrontOperations : IOperationService
    {
        public Dictionary<string, IPaymentProcessor> PaymentSystems { get; } = new Dictionary<string, IPaymentProcessor>();
        public Dictionary<string, Action<(IViewManager viewManager, IReceiptPrinter printer)>> Buttons { get; } = new Dictionary<string, Action<(IViewManager viewManager, IReceiptPrinter printer)>>();
        public List<string> Notifications { get; } = new List<string>();
        public List<string> Errors { get; } = new List<string>();

        /// <summary>
        /// The source is dropped and the message only kept in a list, where the front shows it on
        /// screen.
        /// </summary>
        public void AddNotificationMessage(string message, string source) => Notifications.Add(message);
        public void AddErrorMessage(string message, string source) => Errors.Add(message);

        /// <summary>
        /// A key that is registered already is refused, as the front has one payment system a key.
        /// </summary>
        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool flag, FiscalPaymentTypeGroup group)
        {
            PaymentSystems.Add(paymentProcessor.PaymentSystemKey, paymentProcessor);
            return Disposable.Create(() => PaymentSystems.Remove(paymentProcessor.PaymentSystemKey));
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> callback)
        {
            Buttons.Add(caption, callback);
            return Disposable.Create(() => Buttons.Remove(caption));
        }

        public HostTerminalSettings GetHostTerminalSettings()
        {
            return new HostTerminalSettings { Culture = CultureInfo.CurrentCulture, UICulture = CultureInfo.CurrentUICulture };
        }

        /// <summary>
        /// This host keeps no orders.
        /// </summary>
        public IOrder TryGetOrderById(Guid orderId) => null;
    }

    public sealed class FrontNotifications : INotificationService
    {
        private readonly Subject<(CultureInfo culture, CultureInfo uiCulture)> _cultureChanged = new Subject<(CultureInfo culture, CultureInfo uiCulture)>();

        public IObservable<(CultureInfo culture, CultureInfo uiCulture)> CurrentCultureChanged => _cultureChanged;

        public void ChangeCulture(CultureInfo culture, CultureInfo uiCulture) => _cultureChanged.OnNext((culture, uiCulture));
    }

    /// <summary>
    /// Writes each slip's lines and keeps its text.
    /// </summary>
    public sealed class FrontPrinter : IReceiptPrinter
    {
        private readonly TextWriter _output;

        public FrontPrinter(TextWriter output)
        {
            _output = output;
        }

        public List<string> Slips { get; } = new List<string>();

        public void Print(ReceiptSlip slip)
        {
            string text = string.Join(Environment.NewLine, slip.Doc.Nodes().Select(node => node is XElement element ? element.Value : ((XText)node).Value));
            Slips.Add(text);
            _output.WriteLine("---- slip ----" + Environment.NewLine + text + Environment.NewLine + "--------------");
        }
    }

    public sealed class FrontViewManager : IViewManager
    {
        private readonly Func<string, string, bool> _answer;

        public FrontViewManager(Func<string, string, bool> answer)
        {
            _answer = answer;
        }

        public bool ShowYesNoPopup(string title, string message) => _answer(title, message);
    }

    /// <summary>
    /// Keeps one payment's rollback data.
    /// </summary>
    public sealed class FrontPaymentDataContext : IPaymentDataContext
    {
        private object _rollbackData;

        public void SetRollbackData<T>(T data) => _rollbackData = data;
        public T GetRollbackData<T>() => (T)_rollbackData;
    }
}
