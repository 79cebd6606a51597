/*
 * Voids a card transaction through the ECR2ATLLib transaction object and keeps the result in a
 * one-record XML status file in the user's application data folder. DoVoid tries the void up to
 * three times. It can print the terminal's receipt, and it writes to Journal when the void
 * succeeds or when no transaction is found. Journal always overwrites its file, so it holds only
 * the last ERC number and its status. GetNextNumber and GetLastStatus read that record back, and
 * SaveData is a plain set of string properties.
 */
using System;
using System.Xml.Linq;
using System.Xml.Serialization;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using System.IO;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.FirstDataPlugin.Model;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.FirstDataPlugin
{
    public class SaveData
    {
        public string CurrencyCode { get; set; }
        public string Track1Data { get; set; }
        public string Track2Data { get; set; }
        public string Track3Data { get; set; }
        public string ReqInvoiceNumber { get; set; }
        public string CardDataEnc { get; set; }
        public string MerchantID { get; set; }
        public string LoyaltyData { get; set; }
        public string LoyaltyType { get; set; }
        public string CardFilter { get; set; }
        public string Challenge { get; set; }

    }

    public static class Api
    {
        /// <summary>
        /// Returns true for code "P000" (status VOID) or "B014" (status "no transaction found").
        /// Returns false for any other "P0" code, with the receipt in result, and for any other "B"
        /// code, with a formatted error in result. It also returns false after three attempts that
        /// give some other code.
        /// </summary>
        public static bool DoVoid(string erc, IReceiptPrinter printer, bool print, out string result)
        {
            ECR2ATLLib.ECR2Transaction transaction = new ECR2ATLLib.ECR2Transaction();

            // Every branch below returns, so another attempt happens only when the code starts
            // with neither "P0" nor "B".
            for (int i = 0; i < 3; i++)
            {
                PluginContext.Log.InfoFormat("DoVoid {0}", i + 1);
                transaction.Void(erc, "0");
                PluginContext.Log.InfoFormat("Error code: {0}, Error message: {1} Receipt: {2}", transaction.ErrorCode, transaction.ErrorMessage,
                         transaction.Receipt);
                // The exact codes must be tested before their prefixes, or "P000" and "B014" would
                // fall into the failure branches.
                if (transaction.ErrorCode == "P000")
                {
                    var receipt = transaction.Receipt;
                    PluginContext.Log.Info(transaction.Receipt);

                    // Splitting on '\n' turns each receipt line into a "left" element, so "A\nB"
                    // gives two elements. Any '\r' stays inside the line text.
                    XElement doc = new XElement("doc");
                    foreach (string line in receipt.Split('\n'))
                    {
                        doc.Add(new XElement("left", line));
                    }

                    if (print)
                        printer.Print(new ReceiptSlip { Doc = doc });
                    result = "Void is succesful";
                    Journal.SetStatus(erc, "VOID");
                    return true;
                }
                if (transaction.ErrorCode.StartsWith("P0"))
                {
                    var receipt = transaction.Receipt;
                    PluginContext.Log.Info(transaction.Receipt);
                    XElement doc = new XElement("doc");
                    foreach (string line in receipt.Split('\n'))
                    {
                        doc.Add(new XElement("left", line));
                    }
                    if (print)
                        printer.Print(new ReceiptSlip { Doc = doc });
                    // Partial "P0" results hand back the raw receipt text instead of a message and
                    // leave the journal unchanged.
                    result = transaction.Receipt;
                    return false;
                }
                if (transaction.ErrorCode == "B014")
                {
                    result = "No transaction";
                    Journal.SetStatus(erc, "no transaction found");
                    return true;
                }
                if (transaction.ErrorCode.StartsWith("B"))
                {
                    var answer = string.Format("Error code: {0} Error message: {1}", transaction.ErrorCode, transaction.ErrorMessage);
                    PluginContext.Log.Info(string.Format("Error code: {0} Error message: {1}", transaction.ErrorCode, transaction.ErrorMessage));
                    if (print)
                        printer.Print(new ReceiptSlip { Doc = new XElement("doc", answer) });
                    result = answer;
                    return false;
                }
            }
            // Reached only after three attempts whose codes matched none of the prefixes above.
            result = string.Format("Void done with Error code: {0} Error message: {1}", transaction.ErrorCode, transaction.ErrorMessage);
            return false;
        }
    }


    public static class Journal
    {
        /// <summary>
        /// Reads the stored ERCNumber, parses it as an int and adds one, so a stored "41" gives
        /// "42" and a missing file gives "1". Nothing is written here; the number moves forward
        /// only when SetStatus stores it.
        /// </summary>
        public static string GetNextNumber()
        {
            int number = 0;
            // This path is built the same way in all three methods and must stay identical, or
            // they would read and write different files.
            string path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "/iiko/" + typeof(TransactionStatus).Namespace + ".TransactionStatus.xml";
            if (File.Exists(path))
            {

                using (StreamReader reader = new StreamReader(path))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(TransactionStatus));
                    // int.Parse throws if the stored number is not an integer.
                    number = int.Parse((serializer.Deserialize(reader) as TransactionStatus).ERCNumber);
                }

            }
            number++;
            return number.ToString();
        }

        /// <summary>
        /// Replaces the whole file with one record. The iiko folder must already exist, since
        /// StreamWriter does not create directories.
        /// </summary>
        public static void SetStatus(string ERCNumber, string status)
        {
            string path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "/iiko/" + typeof(TransactionStatus).Namespace + ".TransactionStatus.xml";
            using (StreamWriter writer = new StreamWriter(path))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(TransactionStatus));
                serializer.Serialize(writer, new TransactionStatus { ERCNumber = ERCNumber, Status = status });
            }

        }
        /// <summary>
        /// Returns null when no status file exists yet. Otherwise it returns the single record last
        /// written by SetStatus.
        /// </summary>
        public static TransactionStatus GetLastStatus()
        {
            TransactionStatus transactionStatus;
            string path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "/iiko/" + typeof(TransactionStatus).Namespace + ".TransactionStatus.xml";
            if (File.Exists(path))
            {
                using (StreamReader reader = new StreamReader(path))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(TransactionStatus));
                    transactionStatus = (serializer.Deserialize(reader) as TransactionStatus);
                }
            }
            else
            {
                return null;
            }
            return transactionStatus;
        }
    }

}
