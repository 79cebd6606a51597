/*
 * Drives each job of the plugin as the front would, through PluginTest's helpers and the shared
 * FrontHost. It then checks the commands the terminal got, the slips printed, the journal's last
 * status and the front's messages. Terminal.Commands lists commands in the order sent, each with
 * its journal number and the sum in cents, so 12.34 becomes "Purchase 1 1234". The plugin's full
 * constructor is expected to fail at its WPF step, so most tests start it through
 * DependencyInjection, which still registers the payment system and the buttons.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using ECR2ATLLib;
using Resto.Front.Api.FirstDataPlugin.Service.Project;
using Resto.Front.Api.StandIn;
using Xunit;

namespace Resto.Front.Api.FirstDataPlugin.Tests
{
    /// <summary>
    /// One test a job of the plugin, as the front drives it.
    /// </summary>
    public class JobTests : PluginTest
    {
        [Fact]
        public void StartRegistersVoidsTheUnfinishedTransactionAndNotifies()
        {
            // An unfinished record 7 with an empty status is voided at start. The fresh terminal
            // has no purchase 7, so the journal ends with "no transaction found".
            Journal.SetStatus("7", "");

            // The last step starts a WPF dispatcher, and Mono has no WPF.
            var ex = Assert.Throws<FileNotFoundException>(() => new FirstDataPlugin());

            Assert.Contains("PresentationFramework", ex.Message);
            // The steps before the dispatcher did run: one payment system, both buttons and a
            // notification ending in its key, with no error and no shutdown request.
            Assert.Equal(new[] { "FirstDataPlugin" }, Front.Operations.PaymentSystems.Keys);
            // Ordering by length gives a fixed order, as the Settlement caption is the shorter of
            // the two.
            Assert.Equal(new[] { Settlement, Report }, Front.Operations.Buttons.Keys.OrderBy(k => k.Length));
            Assert.Equal(new[] { "Void 7" }, Terminal.Commands);
            Assert.Equal("no transaction found", LastStatus);
            Assert.Contains(Front.Operations.Notifications, m => m.EndsWith(" FirstDataPlugin"));
            Assert.Empty(Front.Operations.Errors);
            Assert.False(PluginContext.ShutdownRequested);
        }

        [Fact]
        public void StartThatFailsShowsAnErrorAndAsksForShutdown()
        {
            StartPlugin();

            // The payment system's key is taken already, so registering it again throws.
            Assert.Throws<FileNotFoundException>(() => new FirstDataPlugin());

            // The duplicate registration doesn't escape the constructor. It adds one error, no
            // notification and a shutdown request, and the WPF step still throws.
            Assert.Single(Front.Operations.Errors);
            Assert.Empty(Front.Operations.Notifications);
            Assert.True(PluginContext.ShutdownRequested);
        }

        [Fact]
        public void PayPrintsTheReceiptAndKeepsTheCardData()
        {
            var context = Pay(StartPlugin(), 12.34m);

            Assert.Equal(new[] { "Purchase 1 1234" }, Terminal.Commands);
            // The receipt number, like the saved invoice number, is journal number 1 padded to six
            // digits.
            Assert.Contains("KVĪTS NR.: 000001", Assert.Single(Front.Printer.Slips));
            Assert.Equal("P000", LastStatus);
            var saved = context.GetRollbackData<SaveData>();
            Assert.Equal("000001", saved.ReqInvoiceNumber);
            Assert.Equal("978", saved.CurrencyCode);
        }

        [Fact]
        public void ReturnAndEmergencyCancelRefundWithThePaymentsCardData()
        {
            var processor = StartPlugin();
            var context = Pay(processor, 20m);

            // Both refunds use the 20.00 payment's context, and each takes the next journal
            // number. Together they refund all 20.00.
            Return(processor, 5m, context);
            processor.EmergencyCancelPayment(15m, null, Guid.Empty, Guid.NewGuid(), null, null, Front.Printer, Front.ViewManager, context);

            Assert.Equal(new[] { "Purchase 1 2000", "Refund 2 500", "Refund 3 1500" }, Terminal.Commands);
            Assert.Contains("ATMAKSA", Front.Printer.Slips.Last());
            Assert.Equal("P000", LastStatus);
        }

        [Fact]
        public void SettlementPrintsTheBatchAndInitialisesTheTerminal()
        {
            Pay(StartPlugin(), 10m);

            // Settlement takes number 2 after the purchase and is followed by TerminalInit, which
            // takes no number. Its slip counts the one purchase of 10.00.
            Press(Settlement);

            Assert.Equal(new[] { "Purchase 1 1000", "Settlement 2", "TerminalInit" }, Terminal.Commands);
            Assert.Contains("PIRKUMI: 1 10.00", Front.Printer.Slips.Last());
            Assert.Equal("P000", LastStatus);
        }

        [Fact]
        public void ReportPrintsTheCounters()
        {
            Pay(StartPlugin(), 10m);

            Press(Report);

            Assert.Equal("Report", Terminal.Commands.Last());
            Assert.Contains("PIRKUMI: 1 10.00", Front.Printer.Slips.Last());
        }

        [Fact]
        public void CultureChangeFromTheFrontSetsThePluginsCultures()
        {
            StartPlugin();
            var culture = CultureInfo.CurrentCulture;
            // The finally block resets the process-wide cultures, including the thread defaults
            // the plugin sets, so later tests see the culture they started with.
            try
            {
                Front.Notifications.ChangeCulture(new CultureInfo("lv-LV"), new CultureInfo("ru-RU"));

                Assert.Equal("lv-LV", CultureInfo.CurrentCulture.Name);
                Assert.Equal("ru-RU", CultureInfo.CurrentUICulture.Name);
                Assert.Equal("lv-LV", CultureInfo.DefaultThreadCurrentCulture.Name);
            }
            finally
            {
                CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = culture;
                CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = null;
            }
        }

        [Fact]
        public void UnloadRemovesEveryRegistration()
        {
            var culture = CultureInfo.CurrentCulture;
            // What the plugin's Dispose disposes after its first step, the WPF dispatcher's shutdown.
            new DependencyInjection().Dispose();

            // Disposal took back every registration: nothing is left with the front, and a later
            // culture change no longer reaches the plugin.
            Assert.Empty(Front.Operations.PaymentSystems);
            Assert.Empty(Front.Operations.Buttons);
            Front.Notifications.ChangeCulture(new CultureInfo("lv-LV"), new CultureInfo("lv-LV"));
            Assert.Equal(culture, CultureInfo.CurrentCulture);
        }

        [Fact]
        public void TheOtherPaymentCallsDoWhatTheyAreWrittenTo()
        {
            var processor = StartPlugin();
            var context = new FrontPaymentDataContext();

            // None of these calls is expected to reach the terminal, so an empty context will do.
            // Silent payment is refused, preliminary editing is allowed, and the silent and
            // orderless calls throw NotSupportedException.
            Assert.False(processor.CanPaySilently(1m, null, Guid.Empty, context));
            processor.CollectData(Guid.Empty, Guid.Empty, null, Front.Printer, Front.ViewManager, context);
            processor.OnPaymentAdded(null, null, null, Front.Operations, Front.Printer, Front.ViewManager, context);
            Assert.True(processor.OnPreliminaryPaymentEditing(null, null, null, Front.Operations, Front.Printer, Front.ViewManager, context));
            Assert.Throws<NotSupportedException>(() => processor.PaySilently(1m, null, null, Guid.Empty, null, null, Front.Printer, context));
            Assert.Throws<NotSupportedException>(() => processor.EmergencyCancelPaymentSilently(1m, null, Guid.Empty, Guid.Empty, null, null, Front.Printer, context));
            Assert.Throws<NotSupportedException>(() => processor.ReturnPaymentWithoutOrder(1m, null, Guid.Empty, null, null, Front.Printer, Front.ViewManager));
            Assert.Empty(Terminal.Commands);
        }
    }
}
