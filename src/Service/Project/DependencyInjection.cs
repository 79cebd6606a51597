/*
 * Builds and starts a generic .NET host whose container wires the plugin's services as singletons.
 * Starting the host runs the Subscription hosted service, so its registrations are in place when
 * the constructor returns. Constructor injection links the graph: Subscription takes the payment
 * processor and the menu handler, the handler takes ReportManager, and ReportManager takes Api and
 * Journal.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Resto.Front.Api.FirstDataPlugin.Interfaces;
using Resto.Front.Api.FirstDataPlugin.Service.PaymentProcessor;
using Resto.Front.Api.FirstDataPlugin.Subscriptions;

namespace Resto.Front.Api.FirstDataPlugin.Service.Project
{
    /// <summary>
    /// Класс, отвечающий за создание хоста и инициализацию внедрения зависимостей
    /// </summary>
    sealed class DependencyInjection : IDisposable
    {
        #region Public properties
        internal IHost ServiceHost { get; private set; }
        #endregion

        #region Construction
            
        /// <summary>
        /// Создает хост и добавляет зависимости
        /// </summary>
        public DependencyInjection()
        {
            var hostBuilder = Host.CreateDefaultBuilder();
            hostBuilder.ConfigureServices(RegisterServices);
            ServiceHost = hostBuilder.Build();
            ServiceHost.Start();
        }

        /// <summary>
        /// Registration order does not affect resolution. Each interface maps to one singleton, so
        /// Api, ReportManager and FirstDataPlugin share a single Journal.
        /// </summary>
        private void RegisterServices(HostBuilderContext context, IServiceCollection services)
        {
            services.AddSingleton<IPaymentProcessor, LuckyTicketPaymentProcessorDeposit>();
            services.AddSingleton<IAddButtonToPluginsMenu, AddButtonToPluginsMenu>();
            services.AddSingleton<IPluginContextWrapper, PluginContextWrapper>();
            services.AddSingleton<IReportManager, ReportManager>();
            
            services.AddHostedService<Subscription>();



            services.AddSingleton<IJournal, Journal>();
            services.AddSingleton<IApi, Api>();
        }
        #endregion
            
        /// <summary>
        /// Errors while disposing the host are swallowed so plugin teardown continues.
        /// </summary>
        public void Dispose()
        {
            try
            {
                ServiceHost?.Dispose();
            }
            catch (Exception)
            {
                // ignored
            }
        }
    }
}
