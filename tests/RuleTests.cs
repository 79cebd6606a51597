/*
 * Sets the journal's last record with Journal.SetStatus and the terminal's answer with
 * Terminal.Next before each call. It then reads the commands sent, the slips printed and the
 * journal's last status. Most tests go through PluginTest's helpers, while the void and numbering
 * tests call Api.DoVoid, ECR2Transaction and the journal directly.
 */
using System.Linq;
using ECR2ATLLib;
using Resto.Front.Api.Exceptions;
using Xunit;

namespace Resto.Front.Api.FirstDataPlugin.Tests
{
    using Api = Service.Project.Api;

    /// <summary>
    /// The rules that the jobs rest on: void-first, the cashier's answer, declines, the void itself,
    /// the journal's numbering and the terminal init.
    /// </summary>
    public class RuleTests : PluginTest
    {
        [Theory]
        [InlineData("", true)]
        [InlineData("E101", true)]
        [InlineData("P000", false)]
        public void AnEmptyOrEStatusIsVoidedBeforeTheNextPayment(string status, bool voided)
        {
            var processor = StartPlugin();
            Pay(processor, 10m);
            // The status of record 1 is overwritten after the payment. An empty or E status is
            // voided before the next purchase and P000 is not, and either way the new purchase
            // takes number 2.
            Journal.SetStatus("1", status);

            Pay(processor, 20m);

            Assert.Equal(voided, Terminal.Commands.Contains("Void 1"));
            Assert.Equal("Purchase 2 2000", Terminal.Commands.Last());
        }

        [Fact]
        public void AFailedVoidStopsThePaymentTheReturnAndTheReports()
        {
            var processor = StartPlugin();
            var context = Pay(processor, 10m);
            // The terminal answers each void of record 1 with B003, so every job throws before its
            // own command. The four calls therefore send four voids and nothing else.
            var calls = new System.Action[] { () => Pay(processor, 1m), () => Return(processor, 1m, context), () => Press(Settlement), () => Press(Report) };

            foreach (var call in calls)
            {
                Journal.SetStatus("1", "");
                Terminal.Next = new Terminal.Answer { ErrorCode = "B003", ErrorMessage = "Busy" };
                Assert.Throws<PaymentActionFailedException>(call);
            }

            Assert.Equal(new[] { "Purchase 1 1000", "Void 1", "Void 1", "Void 1", "Void 1" }, Terminal.Commands);
        }

        [Fact]
        public void TheCashiersNoVoidsThePurchaseAndFailsThePayment()
        {
            // The popup's answer is ReceiptPrinted, so this is the cashier's No: purchase 1 is
            // voided and marked VOID.
            ReceiptPrinted = false;

            Assert.Throws<PaymentActionFailedException>(() => Pay(StartPlugin(), 10m));

            Assert.Equal(new[] { "Purchase 1 1000", "Void 1" }, Terminal.Commands);
            Assert.Equal("VOID", LastStatus);
        }

        [Theory]
        [InlineData("S", 2)]
        [InlineData("C", 2)]
        [InlineData("", 1)]
        public void TheCardholderVerificationSOrCPrintsASecondCopy(string verification, int copies)
        {
            Terminal.Next = new Terminal.Answer { CardholderVerifchar = verification };

            Pay(StartPlugin(), 10m);

            Assert.Equal(copies, Front.Printer.Slips.Count);
        }

        [Theory]
        [InlineData("P005", "ATTEIKTS: Do not honour", "Error code: P005")]
        [InlineData("B010", "Error code: B010 Error message: Do not honour", "Error code: B010")]
        [InlineData("E001", null, "Error!")]
        public void DeclinesAndErrorsFailThePayment(string code, string slip, string message)
        {
            // P005 prints a decline slip with the terminal's message, B010 prints a slip with code
            // and message, and E001 prints no slip. Each fails the payment and leaves its code as
            // the journal status.
            Terminal.Next = new Terminal.Answer { ErrorCode = code, ErrorMessage = "Do not honour" };

            var ex = Assert.Throws<PaymentActionFailedException>(() => Pay(StartPlugin(), 10m));

            Assert.StartsWith(message, ex.Message);
            Assert.Equal(slip == null ? 0 : 1, Front.Printer.Slips.Count);
            if (slip != null)
            {
                Assert.Contains(slip, Front.Printer.Slips[0]);
            }
            Assert.Equal(code, LastStatus);
        }

        [Fact]
        public void ARefundOverWhatIsLeftIsDeclinedWithItsReceipt()
        {
            var processor = StartPlugin();
            var context = Pay(processor, 10m);

            // 10.01 is one cent over the 10.00 left to refund, so the refund fails with P051 and
            // its slip shows the amount left.
            var ex = Assert.Throws<PaymentActionFailedException>(() => Return(processor, 10.01m, context));

            Assert.StartsWith("Error code: P051", ex.Message);
            Assert.Contains("ATLIKUMS: 10.00", Front.Printer.Slips.Last());
        }

        [Theory]
        [InlineData(null, true, true, "VOID", 1, 5)]
        [InlineData("P012", true, false, "", 1, 2)]
        [InlineData(null, false, true, "no transaction found", 1, 0)]
        [InlineData("B003", true, false, "", 1, 1)]
        [InlineData("E001", true, false, "", 3, 0)]
        public void DoVoidAnswersByTheTerminalsCode(string code, bool purchaseFirst, bool voided, string status, int tries, int printedLines)
        {
            // With no set answer and no purchase 1, the void still counts as done, with "no
            // transaction found". Of the codes, only E001 shows three tries, and after a failed
            // void the status stays empty.
            if (purchaseFirst)
            {
                new ECR2Transaction().Purchase("1", "1000");
            }
            Journal.SetStatus("1", "");
            // Cleared so that only the void's tries are counted, not the direct purchase.
            Terminal.Commands.Clear();
            Terminal.Next = code == null ? null : new Terminal.Answer { ErrorCode = code, Times = 3 };

            Assert.Equal(voided, new Api(Journal).DoVoid("1", Front.Printer, true, out string result));

            Assert.Equal(status, LastStatus);
            Assert.Equal(tries, Terminal.Commands.Count);
            Assert.NotEmpty(result);
            // Each line of the terminal's receipt is printed as a line of its own.
            Assert.Equal(printedLines, Front.Printer.Slips.Sum(slip => slip.Split('\n').Length));
        }

        [Fact]
        public void TheJournalNumbersOnFromTheLastRecord()
        {
            // An empty journal has no last record and starts at 1; after record 41 the next is 42.
            Assert.Null(Journal.GetLastStatus());
            Assert.Equal("1", Journal.GetNextNumber());

            Journal.SetStatus("41", "P000");

            Assert.Equal("42", Journal.GetNextNumber());
            Assert.Equal("41", Journal.GetLastStatus().ERCNumber);
        }

        [Theory]
        [InlineData("P012", 1)]
        [InlineData("B003", 1)]
        [InlineData("E001", 0)]
        public void OnlyAnApprovedSettlementInitialisesTheTerminal(string code, int slips)
        {
            StartPlugin();
            Terminal.Next = new Terminal.Answer { ErrorCode = code, ErrorMessage = "Host down" };

            // Each answer is kept as the status. P012 and B003 print one slip and E001 none, and
            // none is followed by TerminalInit.
            Press(Settlement);

            Assert.Equal(new[] { "Settlement 1" }, Terminal.Commands);
            Assert.Equal(slips, Front.Printer.Slips.Count);
            Assert.Equal(code, LastStatus);
        }
    }
}
