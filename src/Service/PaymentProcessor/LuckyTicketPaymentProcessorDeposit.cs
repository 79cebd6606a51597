/*
 * Runs card purchases and refunds for the front through an ECR2Transaction, keeping a journal of
 * ERC numbers and their terminal statuses. Pay and ReturnPayment both start by reading the
 * journal's last status; when it is empty or starts with E, they void that ERC and give up if the
 * void fails. Each then takes a new ERC, marks it empty before the terminal call and records the
 * returned error code after it, so a call that never finished is voided by the next operation. Pay
 * stores the terminal's card data as rollback data in the payment context. ReturnPayment, also
 * used for emergency cancels, reads that data back to address the refund.
 */
using System;
using System.Xml.Linq;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.FirstDataPlugin.Interfaces;
using Resto.Front.Api.FirstDataPlugin.Model;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.FirstDataPlugin.Service.PaymentProcessor
{
    public sealed class LuckyTicketPaymentProcessorDeposit : MarshalByRefObject, IPaymentProcessor
    {
        /// <summary>
        /// Emptied newest first by Dispose.
        /// </summary>
        private readonly System.Collections.Generic.Stack<IDisposable> subscriptions = new System.Collections.Generic.Stack<IDisposable>();
        private readonly IApi _api;
        private readonly IJournal _journal;

        public LuckyTicketPaymentProcessorDeposit(IApi api, IJournal journal)
        {
            _api = api;
            _journal = journal;
        }

        /// <summary>
        /// Returning null gives the remoting lease no expiry, so the proxy the front holds stays
        /// usable for the object's whole life.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
        private string token = "";

        public string PaymentSystemKey { get { return paymentSystemKey; } }
        public string PaymentSystemName { get { return paymentSystemName; } }

        private const string paymentSystemKey = "FirstDataPlugin";
        private const string paymentSystemName = "FirstDataPlugin";

        /// <summary>
        /// Always false, which sends payments through CollectData, OnPaymentAdded and Pay; the
        /// silent variants below throw NotSupportedException.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return false;
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Only logs, so the rollback data a refund needs comes solely from Pay.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.Info("Collect data");
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.Info("OnPaymentAdded");
        }

        private static IOrder GetOrderSafe(Guid? orderId)
        {
            return orderId == null ? null : PluginContext.Operations.TryGetOrderById((Guid)orderId);
        }

        /// <summary>
        /// Charges sum on the terminal and prints its receipt. It returns only when the terminal
        /// answered P000 and the cashier confirms the receipt printed; otherwise it logs and throws
        /// PaymentActionFailedException.
        /// </summary>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                // Only a failed void escapes this block. Any other error while checking, such as a
                // null Status or a journal failure, is logged and the payment goes ahead.
                try
                {
                    PluginContext.Log.InfoFormat("Void before Pay");
                    TransactionStatus transactionStatus = _journal.GetLastStatus();
                    if (transactionStatus != null)
                        PluginContext.Log.InfoFormat("Last status for {0} is {1}", transactionStatus.ERCNumber, transactionStatus.Status);

                    if (transactionStatus != null)
                    {
                        // Example: a last status of "" (an ERC marked before a terminal call whose
                        // code was never stored) or one starting with E triggers the void; "P000"
                        // or "B014" is left alone.
                        if (transactionStatus.Status.StartsWith("E") || transactionStatus.Status == "")
                        {
                            string return_result;
                            // A failed void stops the payment, with the void's result text as the
                            // message.
                            if (_api.DoVoid(transactionStatus.ERCNumber, printer, false, out return_result))
                            {
                                PluginContext.Log.Info("Void succesful");
                                PluginContext.Log.Info(return_result);
                            }
                            else
                            {
                                PluginContext.Log.Info("Error with void");
                                throw new PaymentActionFailedException(return_result);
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

                // Amounts go to the terminal as whole minor units: 12.345 becomes 1234.5, and
                // decimal.ToInt32 truncates it to 1234. A sum past the Int32 range throws
                // OverflowException, which the outer catch logs and rethrows.
                PluginContext.Log.InfoFormat("Pay for sum {0}", (decimal.ToInt32(sum * 100)).ToString());
                var erc = _journal.GetNextNumber();
                PluginContext.Log.InfoFormat("Erc:{0}", erc);
                // Marked empty before the terminal is called, so if Purchase never returns, the
                // next Pay or ReturnPayment voids this ERC.
                _journal.SetStatus(erc, "");

                // A new transaction object for each operation; its answer fields are read right
                // after the call.
                ECR2ATLLib.ECR2Transaction transaction = new ECR2ATLLib.ECR2Transaction();

                transaction.Purchase(erc, (decimal.ToInt32(sum * 100)).ToString());

                // The stored code, P000 on approval, is what the next operation's void check
                // reads.
                _journal.SetStatus(erc, transaction.ErrorCode);
                SaveData answer = null;
                PluginContext.Log.InfoFormat("Pay result: Error code: {0}, Error message: {1} Receipt: {2}", transaction.ErrorCode, transaction.ErrorMessage,
                         transaction.Receipt);
                string result;
                // Only P000 counts as approved; other P0 codes, B codes and anything else fail
                // below.
                if (transaction.ErrorCode == "P000")
                {
                    PluginContext.Log.Info("Error code is P000. Payment succesful");
                    var receipt = transaction.Receipt;
                    PluginContext.Log.InfoFormat("Pay receipt: {0}", transaction.Receipt);
                    // LoyaltyType is kept as its string form and parsed back with int.Parse in
                    // ReturnPayment.
                    answer = new SaveData();
                    answer.CardDataEnc = transaction.CardDataEnc;
                    answer.CardFilter = transaction.CardFilter;
                    answer.Challenge = transaction.Challenge;
                    answer.CurrencyCode = transaction.CurrencyCode;
                    answer.LoyaltyData = transaction.LoyaltyData;
                    answer.LoyaltyType = transaction.LoyaltyType.ToString();
                    answer.MerchantID = transaction.MerchantID;
                    answer.Track1Data = transaction.Track1Data;
                    answer.Track2Data = transaction.Track2Data;
                    answer.Track3Data = transaction.Track3Data;
                    answer.ReqInvoiceNumber = "";
                    // Picks the digits after the "KVĪTS NR.: " label, which ReturnPayment sends
                    // back as ReqInvoiceNumber. A receipt line "KVĪTS NR.: 000007" gives "000007";
                    // without a match the value stays "".
                    var regex = new System.Text.RegularExpressions.Regex(@"(?s)KVĪTS NR.: ([0-9]+)");
                    var match = regex.Match(receipt);
                    if (match.Success)
                    {
                        answer.ReqInvoiceNumber = match.Groups[1].Value;
                    }
                    PluginContext.Log.Info("Data from Pay: MerchantID=" + answer.MerchantID + ", ReqInvoiceNumber=" + answer.ReqInvoiceNumber);
                    // Kept in the payment context so a later return or emergency cancel can
                    // rebuild the card data for the refund.
                    context.SetRollbackData(answer);

                    XElement doc = new XElement("doc");
                    // Splitting on both characters turns each CR LF pair into a line plus an empty
                    // entry. "A", CR, LF, "B" therefore prints as A, a blank left element and B.
                    foreach (string line in receipt.Split('\n', '\r'))
                    {
                        PluginContext.Log.InfoFormat("Line: {0}| Length: {1}", line, line.Length);
                        doc.Add(new XElement("left", line));
                    }
                    PluginContext.Log.Info("Printing receipt");
                    printer.Print(new ReceiptSlip { Doc = doc });

                    PluginContext.Log.InfoFormat("CardholderVerifChar = {0}", transaction.CardholderVerifchar);
                    // When the terminal's cardholder verification char is S or C, the same receipt
                    // lines are printed a second time on a freshly built doc.
                    if (transaction.CardholderVerifchar == "S" || transaction.CardholderVerifchar == "C")
                    {
                        doc = new XElement("doc");
                        foreach (string line in receipt.Split('\n', '\r'))
                        {
                            doc.Add(new XElement("left", line));
                        }
                        PluginContext.Log.Info("Printing second receipt");
                        printer.Print(new ReceiptSlip { Doc = doc });
                    }

                    // Yes ends the payment with the journal status left at P000; no voids the
                    // approved charge and fails the payment.
                    if (viewManager.ShowYesNoPopup("Uzmanību!", "Vai čeks ir izdrukāts?"))
                    {
                        PluginContext.Log.Info("Payment ended succesfully");
                        return;
                    }
                    else
                    {
                        result = "Kļūdas paziņojums: Atteikts";
                        PluginContext.Log.Info(result);
                        // Reset to empty before the void and not updated after it, so even if this
                        // void fails, the next operation's check retries it.
                        _journal.SetStatus(erc, "");
                        string return_result;
                        _api.DoVoid(erc, printer, false, out return_result);
                        PluginContext.Log.Info("VOID: " + return_result);
                        // Thrown whether or not the void succeeded.
                        throw new PaymentActionFailedException(result);
                    }

                }
                else
                {
                    // P0 codes other than P000 come with a terminal receipt, which is printed
                    // before failing.
                    if (transaction.ErrorCode.StartsWith("P0") && transaction.ErrorCode != "P000")
                    {
                        PluginContext.Log.InfoFormat("Error code is {0}. Payment failed.", transaction.ErrorCode);
                        var receipt = transaction.Receipt;
                        PluginContext.Log.Info(transaction.Receipt);
                        XElement doc = new XElement("doc");
                        foreach (string line in receipt.Split('\n', '\r'))
                        {
                            doc.Add(new XElement("left", line));
                        }
                        PluginContext.Log.InfoFormat("Printing receipt");
                        printer.Print(new ReceiptSlip { Doc = doc });
                        throw new PaymentActionFailedException(string.Format("Error code: {0} Error message: {1}", transaction.ErrorCode, transaction.ErrorMessage));
                    }
                    // B codes print only a one-line slip with the code and message, not a terminal
                    // receipt.
                    if (transaction.ErrorCode.StartsWith("B"))
                    {
                        PluginContext.Log.InfoFormat("Error code is {0}. Payment failed.", transaction.ErrorCode);
                        PluginContext.Log.InfoFormat("Printing receipt");
                        printer.Print(new ReceiptSlip { Doc = new XElement("doc", string.Format("Error code: {0} Error message: {1}", transaction.ErrorCode, transaction.ErrorMessage)) });
                        throw new PaymentActionFailedException(string.Format("Error code: {0} Error message: {1}", transaction.ErrorCode, transaction.ErrorMessage));
                    }
                }
                // Any other code, including an empty one, ends here. An empty code was stored as
                // the ERC's status, so that ERC is voided before the next operation.
                PluginContext.Log.InfoFormat("We need to void operation");
                throw new PaymentActionFailedException("Error!");
            }
            catch (Exception ex)
            {
                // Every failure, including PaymentActionFailedException, is logged here and
                // rethrown unchanged.
                PluginContext.Log.Error(ex.Message);
                throw;
            }
            finally
            {
                PluginContext.Log.Info("Exit from pay");
            }
        }

        /// <summary>
        /// An emergency cancel is handled as a refund of the same sum with the same context.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, viewManager, context);
        }

        /// <summary>
        /// Refunds sum to the card of the purchase stored in the context's rollback data. It
        /// returns only on P000 with a confirmed receipt and throws otherwise.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                // Same void-before-operation check as in Pay: only a failed void escapes, and
                // other errors are logged and skipped.
                try
                {
                    PluginContext.Log.InfoFormat("Void before ReturnPayment");
                    TransactionStatus transactionStatus = _journal.GetLastStatus();
                    if (transactionStatus != null)
                        PluginContext.Log.InfoFormat("Last status for {0} is {1}", transactionStatus.ERCNumber, transactionStatus.Status);

                    if (transactionStatus != null)
                    {
                        if (transactionStatus.Status.StartsWith("E") || transactionStatus.Status == "")
                        {
                            string return_result;
                            if (_api.DoVoid(transactionStatus.ERCNumber, printer, false, out return_result))
                            {
                                PluginContext.Log.Info(return_result);
                            }
                            else
                            {
                                throw new PaymentActionFailedException(return_result);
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

                PluginContext.Log.InfoFormat("ReturnPayment");
                PluginContext.Log.Info((decimal.ToInt32(sum * 100)).ToString());
                PluginContext.Log.Info("REFUND");

                ECR2ATLLib.ECR2Transaction transaction = new ECR2ATLLib.ECR2Transaction();

                // A null context, or a null result here, makes this line or the copies below
                // throw, which the outer catch logs and rethrows.
                SaveData saveData = context.GetRollbackData<SaveData>();
                transaction.CardDataEnc = saveData.CardDataEnc;
                transaction.CardFilter = saveData.CardFilter;
                transaction.Challenge = saveData.Challenge;
                transaction.CurrencyCode = saveData.CurrencyCode;
                transaction.LoyaltyData = saveData.LoyaltyData;
                // Round-trips the string Pay made with LoyaltyType.ToString(); a non-numeric value
                // throws FormatException.
                transaction.LoyaltyType = int.Parse(saveData.LoyaltyType);
                transaction.MerchantID = saveData.MerchantID;
                transaction.Track1Data = saveData.Track1Data;
                transaction.Track2Data = saveData.Track2Data;
                transaction.Track3Data = saveData.Track3Data;
                // The terminal's Refund looks up the open batch's unvoided purchase by this number
                // and answers B014 when none matches, as when Pay's regex found nothing.
                transaction.ReqInvoiceNumber = saveData.ReqInvoiceNumber;
                PluginContext.Log.Info("Data: MerchantID=" + saveData.MerchantID + ", ReqInvoiceNumber=" + saveData.ReqInvoiceNumber);

                var erc = _journal.GetNextNumber();
                PluginContext.Log.InfoFormat("Erc:{0}", erc);
                // Marked empty before the refund call, as in Pay, so an unfinished refund is
                // voided by the next operation.
                _journal.SetStatus(erc, "");
                transaction.Refund(erc, (decimal.ToInt32(sum * 100)).ToString());
                _journal.SetStatus(erc, transaction.ErrorCode);
                PluginContext.Log.InfoFormat("Refund result: Error code: {0}, Error message: {1} Receipt: {2}", transaction.ErrorCode, transaction.ErrorMessage,
                         transaction.Receipt);
                // On P000 the receipt is printed, and a yes ends the refund.
                if (transaction.ErrorCode == "P000")
                {

                    var receipt = transaction.Receipt;
                    PluginContext.Log.Info(transaction.Receipt);
                    XElement doc = new XElement("doc");
                    foreach (string line in receipt.Split('\n', '\r'))
                    {
                        doc.Add(new XElement("left", line));
                    }
                    printer.Print(new ReceiptSlip { Doc = doc });
                    // A no here does not void. The code stays P000, neither check below matches,
                    // and the method ends at the generic failure with the approved refund not
                    // voided.
                    if (viewManager.ShowYesNoPopup("Uzmanību!", "Vai čeks ir izdrukāts?"))
                    {
                        return;
                    }
                }
                if (transaction.ErrorCode.StartsWith("P0") && transaction.ErrorCode != "P000")
                {
                    var receipt = transaction.Receipt;
                    PluginContext.Log.Info(transaction.Receipt);
                    XElement doc = new XElement("doc");
                    foreach (string line in receipt.Split('\n', '\r'))
                    {
                        doc.Add(new XElement("left", line));
                    }
                    printer.Print(new ReceiptSlip { Doc = doc });
                    throw new PaymentActionFailedException(string.Format("Error code: {0} Error message: {1}", transaction.ErrorCode, transaction.ErrorMessage));
                }
                if (transaction.ErrorCode.StartsWith("B"))
                {
                    printer.Print(new ReceiptSlip { Doc = new XElement("doc", string.Format("Error code: {0} Error message: {1}", transaction.ErrorCode, transaction.ErrorMessage)) });
                    throw new PaymentActionFailedException(string.Format("Error code: {0} Error message: {1}", transaction.ErrorCode, transaction.ErrorMessage));
                }

                // Reached by unconfirmed P000 refunds and by codes that are neither P0 nor B.
                throw new PaymentActionFailedException("Error!");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message);
                throw;
            }

        }
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return true;
        }

        /// <summary>
        /// Disposes every pushed subscription, newest first, leaving the stack empty.
        /// </summary>
        public void Dispose()
        {
            while (subscriptions.Count > 0)
            {
                subscriptions.Pop().Dispose();
            }
        }
    }
}
