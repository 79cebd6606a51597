// Stand-in for the card terminal's COM library (ECR2ATLLib), which drives a device: one terminal in
// memory, however many objects the plugin makes, that works out each answer from what it is asked.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ECR2ATLLib
{
    /// <summary>
    /// The one terminal: its open batch, its receipt numbers and the commands it was given.
    /// </summary>
    public static class Terminal
    {
        /// <summary>
        /// Set by a test's own call: the next answers (Times of them) carry ErrorCode and ErrorMessage
        /// instead of the terminal's own work, where ErrorCode is set, and CardholderVerifchar.
        /// </summary>
        public sealed class Answer
        {
            public string ErrorCode;
            public string ErrorMessage = "";
            public string CardholderVerifchar = "";
            public int Times = 1;
        }

        public static Answer Next;

        /// <summary>
        /// What the terminal was asked, in order, such as "Purchase 3 1234".
        /// </summary>
        public static readonly List<string> Commands = new List<string>();

        internal static readonly List<Operation> Batch = new List<Operation>();
        internal static int LastReceiptNumber;

        public static void Reset()
        {
            Next = null;
            Commands.Clear();
            Batch.Clear();
            LastReceiptNumber = 0;
        }
    }

    internal sealed class Operation
    {
        public string Kind;
        public string Erc;
        public long Amount;
        public string Invoice;
        public bool Voided;
        public long Refunded;
        public Operation Purchase;
    }

    public class ECR2Transaction
    {
        private const string PurchaseKind = "PIRKUMS";
        private const string RefundKind = "ATMAKSA";

        public string ErrorCode { get; set; } = "";
        public string ErrorMessage { get; set; } = "";
        public string Receipt { get; set; } = "";
        public string CardholderVerifchar { get; set; } = "";
        public string CardDataEnc { get; set; }
        public string CardFilter { get; set; }
        public string Challenge { get; set; }
        public string CurrencyCode { get; set; }
        public string LoyaltyData { get; set; }
        public int LoyaltyType { get; set; }
        public string MerchantID { get; set; }
        public string Track1Data { get; set; }
        public string Track2Data { get; set; }
        public string Track3Data { get; set; }
        public string ReqInvoiceNumber { get; set; }

        /// <summary>
        /// amount is in minor units: "1234" is 12.34.
        /// </summary>
        public void Purchase(string erc, string amount)
        {
            if (Begin("Purchase " + erc + " " + amount) || !TryAmount(amount, out long minor))
            {
                return;
            }
            Operation purchase = Approve(PurchaseKind, erc, minor);
            // The card that the terminal read: its data comes back with a refund.
            Track2Data = "4000000000000002=3012";
            CardDataEnc = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(Track2Data));
            CardFilter = "VISA";
            Challenge = purchase.Invoice;
            CurrencyCode = "978";
            LoyaltyData = "";
            LoyaltyType = 0;
            MerchantID = "000000001";
            Track1Data = "";
            Track3Data = "";
        }

        /// <summary>
        /// Refunds a part or all of the open batch's purchase whose receipt number is ReqInvoiceNumber.
        /// </summary>
        public void Refund(string erc, string amount)
        {
            if (Begin("Refund " + erc + " " + amount) || !TryAmount(amount, out long minor))
            {
                return;
            }
            Operation purchase = Terminal.Batch.FirstOrDefault(o => o.Kind == PurchaseKind && !o.Voided && o.Invoice == ReqInvoiceNumber);
            if (purchase == null)
            {
                Fail("B014", "No transaction");
                return;
            }
            if (minor > purchase.Amount - purchase.Refunded)
            {
                ErrorCode = "P051";
                ErrorMessage = "Amount exceeds the purchase";
                Receipt = Lines(RefundKind, "ERC: " + erc, "SUMMA: " + Money(minor), "ATLIKUMS: " + Money(purchase.Amount - purchase.Refunded), "ATTEIKTS");
                return;
            }
            purchase.Refunded += minor;
            Approve(RefundKind, erc, minor).Purchase = purchase;
        }

        public void Void(string erc, string mode)
        {
            if (Begin("Void " + erc))
            {
                return;
            }
            Operation operation = Terminal.Batch.LastOrDefault(o => o.Erc == erc);
            if (operation == null || operation.Voided)
            {
                Fail("B014", "No transaction");
                return;
            }
            operation.Voided = true;
            if (operation.Purchase != null)
            {
                operation.Purchase.Refunded -= operation.Amount;
            }
            Approved(Lines("ANULĒŠANA", operation.Kind, "ERC: " + erc, "SUMMA: " + Money(operation.Amount), "KVĪTS NR.: " + operation.Invoice));
        }

        /// <summary>
        /// Closes the open batch with its counters and opens a new one.
        /// </summary>
        public void SettlementForAllHost(string erc)
        {
            if (Begin("Settlement " + erc))
            {
                return;
            }
            Approved(Lines("DIENAS SLĒGŠANA", "ERC: " + erc, Counters()));
            Terminal.Batch.Clear();
        }

        /// <summary>
        /// The open batch's counters; the batch stays open.
        /// </summary>
        public void ReportForAllHost()
        {
            if (!Begin("Report"))
            {
                Approved(Lines("DEBETA UN KREDĪTA SKAITĪTĀJI", Counters()));
            }
        }

        /// <summary>
        /// Takes the command and clears the last answer. True when Terminal.Next has answered it.
        /// </summary>
        private bool Begin(string command)
        {
            Terminal.Commands.Add(command);
            ErrorCode = ErrorMessage = Receipt = CardholderVerifchar = "";
            Terminal.Answer next = Terminal.Next;
            if (next == null)
            {
                return false;
            }
            if (--next.Times <= 0)
            {
                Terminal.Next = null;
            }
            CardholderVerifchar = next.CardholderVerifchar;
            if (next.ErrorCode == null)
            {
                return false;
            }
            ErrorCode = next.ErrorCode;
            ErrorMessage = next.ErrorMessage;
            if (ErrorCode.StartsWith("P0"))
            {
                Receipt = Lines(command, "ATTEIKTS: " + next.ErrorMessage);
            }
            return true;
        }

        private bool TryAmount(string amount, out long minor)
        {
            if (long.TryParse(amount, NumberStyles.None, CultureInfo.InvariantCulture, out minor) && minor > 0)
            {
                return true;
            }
            Fail("B010", "Invalid amount: " + amount);
            return false;
        }

        private Operation Approve(string kind, string erc, long minor)
        {
            var operation = new Operation { Kind = kind, Erc = erc, Amount = minor, Invoice = (++Terminal.LastReceiptNumber).ToString("D6") };
            Terminal.Batch.Add(operation);
            Approved(Lines(kind, "ERC: " + erc, "SUMMA: " + Money(minor), "KVĪTS NR.: " + operation.Invoice));
            return operation;
        }

        private void Approved(string receipt)
        {
            ErrorCode = "P000";
            ErrorMessage = "Approved";
            Receipt = receipt;
        }

        private void Fail(string code, string message)
        {
            ErrorCode = code;
            ErrorMessage = message;
        }

        private static string Counters()
        {
            var live = Terminal.Batch.Where(o => !o.Voided).ToList();
            var purchases = live.Where(o => o.Kind == PurchaseKind).ToList();
            var refunds = live.Where(o => o.Kind == RefundKind).ToList();
            return Lines(
                "PIRKUMI: " + purchases.Count + " " + Money(purchases.Sum(o => o.Amount)),
                "ATMAKSAS: " + refunds.Count + " " + Money(refunds.Sum(o => o.Amount)));
        }

        private static string Money(long minor) => (minor / 100m).ToString("0.00", CultureInfo.InvariantCulture);

        private static string Lines(params string[] lines) => string.Join("\r\n", lines);
    }

    public class ECR2InitiateCommand
    {
        public void TerminalInit()
        {
            Terminal.Commands.Add("TerminalInit");
        }
    }
}
