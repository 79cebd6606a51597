/*
 * Adapter for the two plugin-menu buttons that Subscription registers. Each callback receives the
 * view manager and receipt printer as a tuple, ignores the view manager and passes the printer to
 * the matching ReportManager method, logging entry and exit. Exceptions from ReportManager
 * propagate unchanged, and the exit log is then skipped.
 */
using Resto.Front.Api.FirstDataPlugin.Interfaces;
using Resto.Front.Api.FirstDataPlugin.Service.Project;
using Resto.Front.Api.UI;
using Resto.Front.Api.FirstDataPlugin.Extensions;

namespace Resto.Front.Api.FirstDataPlugin.Service.Project
{
    internal sealed class AddButtonToPluginsMenu :IAddButtonToPluginsMenu
    {
        private readonly IReportManager _reportManager;
        private readonly ILog _log;

        public AddButtonToPluginsMenu(IReportManager reportManager, IPluginContextWrapper pluginContext)
        {
            _reportManager = reportManager;
            _log = pluginContext.Log;
        }

        public void PrintReportDebitCredit((IViewManager viewManager, IReceiptPrinter printer) tuple)
        {
            PluginLog.StartMethod(_log);
            _reportManager.PrintReportDebitCredit(tuple.printer);
            PluginLog.FinishMethod(_log);
        }

        public void PrintReportSettlement((IViewManager viewManager, IReceiptPrinter printer) tuple)
        {
            PluginLog.StartMethod(_log);
            _reportManager.PrintReportSettlement(tuple.printer);
            PluginLog.FinishMethod(_log);
        }
    }
}
