/*
 * Prints the settlement and debit-credit reports on a given receipt printer.
 */
namespace Resto.Front.Api.FirstDataPlugin.Interfaces
{
    public interface IReportManager
    {
        void PrintReportSettlement(IReceiptPrinter printer);
        void PrintReportDebitCredit(IReceiptPrinter printer);
    }
}
