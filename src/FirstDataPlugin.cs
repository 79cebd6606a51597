/*
 * Plugin entry point. The constructor builds and starts the dependency-injection host, which
 * registers the payment system and menu buttons. It then voids a terminal transaction that the
 * journal shows as unfinished, checks the license and posts a start notification. Any exception in
 * that sequence posts an error message, logs it and asks the host to shut the plugin down. Either
 * way, the constructor then makes sure a WPF Application with a running dispatcher exists, and
 * Dispose stops that dispatcher only if this class started it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.FirstDataPlugin.Extensions;
using Resto.Front.Api.FirstDataPlugin.Interfaces;
using Resto.Front.Api.FirstDataPlugin.Model;
using Resto.Front.Api.FirstDataPlugin.Resources;
using Resto.Front.Api.FirstDataPlugin.Service.Project;

namespace Resto.Front.Api.FirstDataPlugin
{
    /// <summary>
    /// First Data Plugin
    /// </summary>
    [PluginLicenseModuleId(21017608)]
    public class FirstDataPlugin : IFrontPlugin
    {
        /// <summary>
        /// Disposables released in reverse order on Dispose; it holds the DependencyInjection
        /// wrapper, so popping it tears down the host and everything the host registered.
        /// </summary>
        private readonly Stack<IDisposable> _subscriptions = new Stack<IDisposable>();
        private readonly IServiceProvider _serviceProvider;
        private readonly IJournal _journal;
        private readonly IApi _api;
        /// <summary>
        /// True when InitializeUiDispatcher started the WPF Application itself. A reused one belongs to
        /// the process, and Dispose leaves it running.
        /// </summary>
        private static bool _ownsUiDispatcher;

        public FirstDataPlugin()
        {
            PluginLog.StartMethod(PluginContext.Log, GlobalConst.PluginName);

            try
            {
                DependencyInjection serviceDependency = new DependencyInjection();
                // Pushed before any later step can throw, so the host is already on the stack for
                // Dispose even when the catch below handles a failure.
                _subscriptions.Push(serviceDependency);


                // Starting the host inside the DependencyInjection constructor has already run the
                // Subscription hosted service, so the payment system and menu buttons exist before
                // the journal check.
                _serviceProvider = serviceDependency.ServiceHost.Services;
                _journal = _serviceProvider.GetRequiredService<IJournal>();
                _api = _serviceProvider.GetRequiredService<IApi>();

                // Runs before the license check, so a pending void is attempted even if the plugin
                // then shuts down.
                SettingTerminal();

                if (!LicenseValidation.IsLicenseValid())
                {
                    throw new PluginSettingsException(Resource.DeveloperLicenseIsNotSupported);
                }

                PluginContext.Operations.AddNotificationMessage(Resource.PluginStartedSuccessfully + " " + GlobalConst.PluginName, GlobalConst.PluginName);
                PluginLog.FinishMethod(PluginContext.Log, "Plugin " + GlobalConst.PluginName + " started successfully");
            }
            catch (Exception ex)
            {
                PluginContext.Operations.AddErrorMessage(Resource.PluginFailedToStart + " " + GlobalConst.PluginName, GlobalConst.PluginName);
                PluginLog.DebugError(PluginContext.Log, "Plugin not started", ex);
                // The exception is not rethrown; construction completes and the plugin asks to be
                // shut down instead.
                PluginContext.Shutdown();
            }

            // Outside the try, so it runs on both the success and the failure path.
            InitializeUiDispatcher();
        }

        /// <summary>
        /// Startup recovery: if the journal's last status is empty or begins with "E", Api.DoVoid
        /// voids that ERC number with a null printer and print false. ReportManager writes an empty
        /// status just before calling the terminal, so an empty status marks a call whose result
        /// was never saved. Errors are logged and swallowed so startup continues.
        /// </summary>
        private void SettingTerminal()
        {
            try
            {
                PluginLog.StartMethod(PluginContext.Log, "Void before Start");
                var status = _journal?.GetLastStatus();

                if (status != null)
                {
                    if (status.Status.StartsWith("E") || status.Status == "")
                    {
                        if (_api.DoVoid(status.ERCNumber, null, false, out string result))
                        {
                            PluginLog.DebugInfo(PluginContext.Log, result);
                        }
                        else
                        {
                            PluginLog.DebugWarn(PluginContext.Log, "Api.DoVoid is false");
                        }
                    }
                }

                PluginLog.FinishMethod(PluginContext.Log);
            }
            catch (Exception ex)
            {
                PluginLog.DebugError(PluginContext.Log, ex.Message);
                PluginLog.DebugWarn(PluginContext.Log, "Continue");
            }
        }

        public void Dispose()
        {
            ShutdownUiDispatcher();
            while (_subscriptions.Count > 0) _subscriptions.Pop().Dispose();
        }

        /// <summary>
        /// Reuses an existing Application without marking it as owned. Otherwise it starts a new
        /// STA thread (WPF needs STA) that creates the Application with OnExplicitShutdown, so
        /// closing windows never stops it, and runs its dispatcher loop.
        /// </summary>
        private static void InitializeUiDispatcher()
        {
            if (System.Windows.Application.Current != null)
            {
                return;
            }

            using (var uiThreadStartedSignal = new System.Threading.ManualResetEvent(false))
            {
                var uiThread = new System.Threading.Thread(() =>
                {
                    var app = new System.Windows.Application {ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown};
                    System.Windows.StartupEventHandler startupHandler = null;
                    startupHandler = (s, e) =>
                    {
                        // Fires once Run has started and releases the waiting caller; the handler
                        // then removes itself so it runs only once.
                        uiThreadStartedSignal.Set();
                        app.Startup -= startupHandler;
                    };
                    app.Startup += startupHandler;
                    app.Run();
                });
                uiThread.SetApartmentState(System.Threading.ApartmentState.STA);
                uiThread.Start();
                // Blocks until Startup fires, so on return Application.Current is set and its
                // dispatcher is running; disposing the event afterwards is fine because the
                // handler has already signalled.
                uiThreadStartedSignal.WaitOne();
                _ownsUiDispatcher = true;
            }
        }

        private static void ShutdownUiDispatcher()
        {
            if (!_ownsUiDispatcher)
            {
                return;
            }

            // Stops the dispatcher loop that InitializeUiDispatcher started and waits for its thread to end.
            System.Windows.Application.Current.Dispatcher.InvokeShutdown();
            System.Windows.Application.Current.Dispatcher.Thread.Join();
        }
    }
}
