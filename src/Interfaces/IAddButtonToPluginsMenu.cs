/*
 * Declares the two plugin-menu report actions, each taking the view manager and printer as one
 * tuple.
 */
using Resto.Front.Api.UI;

namespace Resto.Front.Api.FirstDataPlugin.Interfaces
{
    public interface IAddButtonToPluginsMenu
    {
        void PrintReportDebitCredit((IViewManager viewManager, IReceiptPrinter printer) tuple);
        void PrintReportSettlement((IViewManager viewManager, IReceiptPrinter printer) tuple);
    }
}
