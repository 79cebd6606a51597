/*
 * Hosted service, started by the DI host, that registers the plugin with the front: the payment
 * processor as a payment system, two plugin-menu buttons bound to the report handlers, and a
 * culture-change listener. Each registration returns a disposable kept on a stack. StopAsync and
 * DisposeAsync both empty that stack, so registrations are removed in reverse order, and a second
 * call finds the stack empty and does nothing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.FirstDataPlugin.Interfaces;

namespace Resto.Front.Api.FirstDataPlugin.Subscriptions
{
    /// <summary>
    /// Class is responsible for subscribing to events.
    /// </summary>
    sealed class Subscription : IHostedService, IAsyncDisposable
    {
        private readonly IAddButtonToPluginsMenu _addButtonToPluginsMenu;
        private readonly IPaymentProcessor _paymentProcessor;
        private readonly Stack<IDisposable> _subscriptions;
        private readonly IPluginContextWrapper _pluginContext;

        public Subscription(IPluginContextWrapper pluginContext, IPaymentProcessor paymentProcessor, IAddButtonToPluginsMenu addButtonToPluginsMenu)
        {
            _addButtonToPluginsMenu = addButtonToPluginsMenu;
            _paymentProcessor = paymentProcessor;
            _subscriptions = new Stack<IDisposable>();
            _pluginContext = pluginContext;
        }

        /// <summary>
        /// Performing subscribing.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            Subscribe();
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            Unsubscribe();
            return Task.CompletedTask;
        }

        public ValueTask DisposeAsync()
        {
            Unsubscribe();
            return default(ValueTask);
        }

        private void Subscribe()
        {
            _subscriptions.Push(_pluginContext.OperationService.RegisterPaymentSystem(_paymentProcessor, false, FiscalPaymentTypeGroup.None));

            _subscriptions.Push(_pluginContext.OperationService.AddButtonToPluginsMenu("FirstDataPlugin: Latv - End of day (Settlement)", _addButtonToPluginsMenu.PrintReportSettlement));
            _subscriptions.Push(_pluginContext.OperationService.AddButtonToPluginsMenu("FirstDataPlugin: Latv - Report of debit and credit counters printing", _addButtonToPluginsMenu.PrintReportDebitCredit));
            // Each culture change reported by the host resets the default and current-thread
            // cultures through InitLocalization.
            _subscriptions.Push(_pluginContext.NotificationService.CurrentCultureChanged.Subscribe(cultures => InitLocalization(cultures.culture, cultures.uiCulture)));
        }

        private void Unsubscribe()
        {
            while (_subscriptions.Count > 0) _subscriptions.Pop().Dispose();
        }
        
        /// <summary>
        /// Falls back to the host terminal settings only when both arguments are null; otherwise
        /// the given values are applied as they are. The Default* properties affect threads created
        /// later, while the CurrentThread ones change only the calling thread.
        /// </summary>
        private static void InitLocalization(System.Globalization.CultureInfo culture = null, System.Globalization.CultureInfo uiCulture = null)
        {
            if (culture == null && uiCulture == null)
            {
                var hostTerminalSettings = PluginContext.Operations.GetHostTerminalSettings();
                culture = hostTerminalSettings.Culture;
                uiCulture = hostTerminalSettings.UICulture;
            }
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = uiCulture;
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = uiCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = culture;
        }
    }
}
