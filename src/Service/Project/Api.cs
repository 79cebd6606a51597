/*
 * Voids a terminal transaction by its ERC number through an ECR2ATLLib transaction object; it is
 * used at startup and before each report when the journal shows an unfinished transaction. DoVoid
 * classifies the terminal's error code, can print the returned receipt as a slip and records the
 * outcome in the journal. It returns success as a bool and puts a message in result.
 */
using ECR2ATLLib;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.FirstDataPlugin.Interfaces;
using System.Xml.Linq;

namespace Resto.Front.Api.FirstDataPlugin.Service.Project
{
    internal class Api : IApi
    {
        private readonly IJournal _journal;

        public Api(IJournal journal)
        {
            _journal = journal;
        }

        /// <summary>
        /// Makes up to three Void calls; every branch below returns, so the loop repeats only for a
        /// code that starts with neither P0 nor B. When print is false the printer is never
        /// touched, so callers may pass null.
        /// </summary>
        public bool DoVoid(string erc, IReceiptPrinter printer, bool print, out string result)
        {
            ECR2Transaction ecr2Transaction = new ECR2Transaction();
            for (int attempt = 0; attempt < 3; attempt++)
            {
                PluginContext.Log.InfoFormat("DoVoid {0}", attempt + 1);
                ecr2Transaction.Void(erc, "0");
                PluginContext.Log.InfoFormat("Error code: {0}, Error message: {1} Receipt: {2}",
                        ecr2Transaction.ErrorCode, ecr2Transaction.ErrorMessage, ecr2Transaction.Receipt);

                // P000 counts as success: the receipt is split on '\n' into left-aligned lines,
                // and the journal status becomes VOID, which fails the empty-or-E check, so later
                // runs do not void it again.
                if (ecr2Transaction.ErrorCode == "P000")
                {
                    string receiptData = ecr2Transaction.Receipt;
                    PluginContext.Log.Info(ecr2Transaction.Receipt);
                    XElement printDoc = new XElement("doc");
                    foreach (string line in receiptData.Split('\n'))
                    {
                        printDoc.Add(new XElement("left", line));
                    }
                    if (print)
                    {
                        printer.Print(new ReceiptSlip { Doc = printDoc });
                    }
                    result = "Void is succesful";
                    _journal.SetStatus(erc, "VOID");
                    return true;
                }

                // Any other code starting with P0 returns false with the raw receipt as result and
                // leaves the journal unchanged.
                if (ecr2Transaction.ErrorCode.StartsWith("P0"))
                {
                    string receiptData = ecr2Transaction.Receipt;
                    PluginContext.Log.Info(ecr2Transaction.Receipt);
                    XElement printDoc = new XElement("doc");
                    foreach (string line in receiptData.Split('\n'))
                    {
                        printDoc.Add(new XElement("left", line));
                    }
                    if (print)
                    {
                        printer.Print(new ReceiptSlip { Doc = printDoc });
                    }
                    result = ecr2Transaction.Receipt;
                    return false;
                }

                // B014 also returns true; the journal gets "no transaction found", which also
                // stops later void attempts.
                if (ecr2Transaction.ErrorCode == "B014")
                {
                    result = "No transaction";
                    _journal.SetStatus(erc, "no transaction found");
                    return true;
                }

                if (ecr2Transaction.ErrorCode.StartsWith("B"))
                {
                    string errorText = string.Format("Error code: {0} Error message: {1}",
                        ecr2Transaction.ErrorCode, ecr2Transaction.ErrorMessage);
                    PluginContext.Log.Info(string.Format("Error code: {0} Error message: {1}",
                        ecr2Transaction.ErrorCode, ecr2Transaction.ErrorMessage));
                    if (print)
                    {
                        printer.Print(new ReceiptSlip { Doc = new XElement("doc", errorText) });
                    }
                    result = errorText;
                    return false;
                }
            }

            // Reached only after three calls whose codes matched no branch.
            result = string.Format("Void done with Error code: {0} Error message: {1}",
                ecr2Transaction.ErrorCode, ecr2Transaction.ErrorMessage);
            return false;
        }
    }
}
