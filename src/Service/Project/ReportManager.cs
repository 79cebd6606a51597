/*
 * Runs the two end-of-day terminal operations behind the plugin menu buttons and prints their
 * receipts on the given printer. Each method first voids the journal's last transaction if its
 * status is empty or begins with "E", and aborts with PaymentActionFailedException when that void
 * fails. It then calls the terminal through a new ECR2Transaction. Only settlement takes a fresh
 * ERC number and writes the journal; errors are logged and rethrown to the menu caller.
 */
using ECR2ATLLib;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.FirstDataPlugin.Extensions;
using Resto.Front.Api.FirstDataPlugin.Interfaces;
using Resto.Front.Api.FirstDataPlugin.Model;
using System;
using System.Xml.Linq;

namespace Resto.Front.Api.FirstDataPlugin.Service.Project
{
    internal class ReportManager : IReportManager
    {
        private readonly IApi _api;
        private readonly IJournal _journal;

        public ReportManager(IApi api, IJournal journal)
        {
            _api = api;
            _journal = journal;
        }

        public void PrintReportSettlement(IReceiptPrinter printer)
        {
            PluginContext.Log.InfoFormat("Latv - End of day (Settlement)");
            try
            {
                // A failed void must stop the settlement, so its exception is rethrown. Any other
                // error here, such as an unreadable journal file, is logged and settlement
                // continues.
                try
                {
                    PluginContext.Log.InfoFormat("Void before PrintReportSettlement");
                    TransactionStatus status = _journal.GetLastStatus();
                    if (status != null)
                    {
                        PluginContext.Log.InfoFormat("Last status for {0} is {1}", status.ERCNumber, status.Status);
                    }

                    if (status != null)
                    {
                        if (status.Status.StartsWith("E") || status.Status == "")
                        {
                            // print is false, so the void's receipt is only logged inside Api.
                            if (_api.DoVoid(status.ERCNumber, printer, false, out string response))
                            {
                                PluginContext.Log.Info(response);
                            }
                            else
                            {
                                throw new PaymentActionFailedException(response);
                            }
                        }
                    }
                }
                catch (PaymentActionFailedException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Info(ex.Message);
                    PluginContext.Log.Info("Continue");
                }

                PluginContext.Log.InfoFormat("Settlement");
                PluginContext.Log.Info("Trying");

                ECR2Transaction ecr2Transaction = new ECR2Transaction();
                // If the journal holds 41, this settlement uses 42. Writing an empty status before
                // the call means an interruption inside SettlementForAllHost leaves 42 looking
                // unfinished, so the next startup or report voids it.
                string ERCNumber = _journal.GetNextNumber();
                PluginContext.Log.InfoFormat("Erc:{0}",ERCNumber);
                _journal.SetStatus(ERCNumber, "");
                ecr2Transaction.SettlementForAllHost(ERCNumber);
                // Stores the raw error code; a code starting with E triggers a void next time,
                // while P000 does not.
                _journal.SetStatus(ERCNumber, ecr2Transaction.ErrorCode);

                PluginContext.Log.InfoFormat("Error code: {0}, Error message: {1} Receipt: {2}",
                        ecr2Transaction.ErrorCode, ecr2Transaction.ErrorMessage, ecr2Transaction.Receipt);


                if (ecr2Transaction.ErrorCode == "P000")
                {
                    string receiptData = ecr2Transaction.Receipt;
                    XElement printDoc = new XElement("doc");
                    // Splits on both '\r' and '\n', so "A\r\nB" gives three left lines: A, an
                    // empty line and B.
                    foreach (string line in receiptData.Split('\n', '\r'))
                    {
                        printDoc.Add(new XElement("left", line));
                    }
                    printer.Print(new ReceiptSlip { Doc = printDoc });

                    PluginContext.Log.Info("Terminal init");
                    // After a successful settlement, the terminal is initialized through a
                    // separate command object.
                    ECR2InitiateCommand ecr2InitiateCommand = new ECR2InitiateCommand();

                    ecr2InitiateCommand.TerminalInit();
                    PluginContext.Log.InfoFormat("Error code: {0}, Error message: {1} Receipt: {2}",
                        ecr2Transaction.ErrorCode, ecr2Transaction.ErrorMessage, ecr2Transaction.Receipt);
                }
                else if (ecr2Transaction.ErrorCode.StartsWith("P0"))
                {
                    // Other P0 codes still print the terminal's receipt.
                    string receiptData = ecr2Transaction.Receipt;
                    XElement printDoc = new XElement("doc");
                    foreach (string line in receiptData.Split('\n', '\r'))
                    {
                        printDoc.Add(new XElement("left", line));
                    }
                    printer.Print(new ReceiptSlip { Doc = printDoc });
                }
                else if (ecr2Transaction.ErrorCode.StartsWith("B"))
                {
                    // Codes starting with B print a one-line error slip; any other code prints
                    // nothing.
                    printer.Print(new ReceiptSlip
                    {
                        Doc = new XElement("doc", string.Format("Error code: {0} Error message: {1}",
                            ecr2Transaction.ErrorCode, ecr2Transaction.ErrorMessage))
                    });
                }
            }

            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Prints the debit and credit counters for all hosts. Unlike settlement it uses no ERC
        /// number and writes nothing to the journal, so an interrupted report leaves nothing to
        /// void.
        /// </summary>
        public void PrintReportDebitCredit(IReceiptPrinter printer)
        {
            PluginContext.Log.Info("First Data Plugin - Report of debit and credit counters printing");
            try
            {
                try
                {
                    PluginContext.Log.InfoFormat("Void before PrintReportDebitCredit");
                    TransactionStatus status = _journal.GetLastStatus();
                    if (status != null)
                    {
                        PluginContext.Log.InfoFormat("Last status for {0} is {1}", status.ERCNumber, status.Status);
                    }

                    if (status != null)
                    {
                        if (status.Status.StartsWith("E") || status.Status == "")
                        {
                            if (_api.DoVoid(status.ERCNumber, printer, false, out string response))
                            {
                                PluginContext.Log.Info(response);
                            }
                            else
                            {
                                throw new PaymentActionFailedException(response);
                            }
                        }
                    }
                }
                catch (PaymentActionFailedException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Info(ex.Message);
                    PluginContext.Log.Info("Continue");
                }


                PluginContext.Log.InfoFormat("Report of debit and credit");
                ECR2Transaction ecr2Transaction = new ECR2Transaction();
                ecr2Transaction.ReportForAllHost();
                PluginContext.Log.InfoFormat("Error code: {0}, Error message: {1} Receipt: {2}",
                        ecr2Transaction.ErrorCode, ecr2Transaction.ErrorMessage, ecr2Transaction.Receipt);

                // Only P000 prints, splitting on '\n' alone; any other code is logged and nothing
                // is printed.
                if (ecr2Transaction.ErrorCode == "P000")
                {
                    string receiptData = ecr2Transaction.Receipt;
                    XElement printDoc = new XElement("doc");
                    foreach (string line in receiptData.Split('\n'))
                    {
                        printDoc.Add(new XElement("left", line));
                    }
                    printer.Print(new ReceiptSlip { Doc = printDoc });
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message);
                throw;
            }
        }
    }
}
