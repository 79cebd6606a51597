using System;
using System.IO;
using ECR2ATLLib;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.FirstDataPlugin.Service.Project;
using Resto.Front.Api.StandIn;
using Xunit;

// The stand-ins' state is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Resto.Front.Api.FirstDataPlugin.Tests
{
    using Journal = Service.Project.Journal;

    /// <summary>
    /// Each test gets a front of its own, a fresh terminal and a journal folder of its own.
    /// </summary>
    public abstract class PluginTest : IDisposable
    {
        protected const string Settlement = "FirstDataPlugin: Latv - End of day (Settlement)";
        protected const string Report = "FirstDataPlugin: Latv - Report of debit and credit counters printing";

        protected readonly FrontHost Front;
        private protected readonly Journal Journal = new Journal();
        protected bool ReceiptPrinted = true;
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private DependencyInjection _plugin;

        protected PluginTest()
        {
            Directory.CreateDirectory(Path.Combine(_folder, "iiko"));
            // Mono reads ApplicationData from XDG_CONFIG_HOME at each call.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _folder);
            // A host that the test can't dispose keeps the process at exit for this long.
            Environment.SetEnvironmentVariable("DOTNET_shutdownTimeoutSeconds", "1");
            Terminal.Reset();
            Front = new FrontHost(TextWriter.Null, (title, message) => ReceiptPrinted);
        }

        /// <summary>
        /// The plugin's own host, as its constructor starts it, with the payment system it registered.
        /// </summary>
        protected IPaymentProcessor StartPlugin()
        {
            _plugin = new DependencyInjection();
            return Front.Operations.PaymentSystems["FirstDataPlugin"];
        }

        protected IPaymentDataContext Pay(IPaymentProcessor processor, decimal sum)
        {
            var context = new FrontPaymentDataContext();
            processor.Pay(sum, null, null, Guid.NewGuid(), null, null, Front.Operations, Front.Printer, Front.ViewManager, context);
            return context;
        }

        protected void Return(IPaymentProcessor processor, decimal sum, IPaymentDataContext context)
        {
            processor.ReturnPayment(sum, null, Guid.Empty, Guid.NewGuid(), null, null, Front.Printer, Front.ViewManager, context);
        }

        protected void Press(string button)
        {
            Front.Operations.Buttons[button]((Front.ViewManager, Front.Printer));
        }

        protected string LastStatus => Journal.GetLastStatus().Status;

        public void Dispose()
        {
            _plugin?.Dispose();
            Directory.Delete(_folder, true);
        }
    }
}
