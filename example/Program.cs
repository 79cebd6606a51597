/*
 * Drives the payment plugin from the console in place of the cashier front. A FrontHost gets the
 * console as its output and asks its yes/no questions there. The plugin is then constructed and
 * registers its payment system and buttons on the host's operations. Each typed line is split into
 * a command and an optional sum, then mapped to the matching processor or button call; any
 * exception is printed and the loop goes on. The context of the last successful pay is kept for
 * later return and cancel commands. Queued notifications and errors are printed and cleared after
 * every command.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.StandIn;

namespace Example
{
    /// <summary>
    /// Does the front program's part: loads the plugin, then runs the typed commands on what it registered.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            var front = new FrontHost(Console.Out, (title, message) =>
            {
                Console.Write(title + " " + message + " [y/n] ");
                // Answers yes only when the reply starts with y or Y. End of input gives null,
                // which is not equal to true, so it counts as no.
                return Console.ReadLine()?.Trim().StartsWith("y", StringComparison.OrdinalIgnoreCase) == true;
            });
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "iiko"));

            // Stays null when construction fails, hence the null-conditional Dispose on quit.
            IFrontPlugin plugin = null;
            try
            {
                plugin = new Resto.Front.Api.FirstDataPlugin.FirstDataPlugin();
            }
            catch (FileNotFoundException ex) when (ex.Message.Contains("PresentationFramework"))
            {
                // Only a missing PresentationFramework is tolerated here; whatever the plugin
                // registered before the failure stays on the host.
                Console.WriteLine("No WPF here: the plugin's UI dispatcher could not start; going on with what it registered.");
            }
            Console.WriteLine("Registered: " + string.Join(", ", front.Operations.PaymentSystems.Keys.Concat(front.Operations.Buttons.Keys)));
            Console.WriteLine("Commands: pay SUM, return SUM, cancel SUM, settlement, report, culture NAME, quit");
            ShowMessages(front.Operations);

            // Null until a pay succeeds, so a return or cancel before that fails inside the
            // processor and is printed by the catch.
            IPaymentDataContext paid = null;
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }
                try
                {
                    // Only the first registered payment system is used. With none, pay, return and
                    // cancel fail with a null reference.
                    IPaymentProcessor processor = front.Operations.PaymentSystems.Values.FirstOrDefault();
                    // A sum that does not parse goes to the terminal as 0, which it refuses.
                    decimal.TryParse(words.ElementAtOrDefault(1), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal sum);
                    switch (words[0])
                    {
                        case "pay":
                            var context = new FrontPaymentDataContext();
                            // When this answers true, none of the three calls runs, yet the
                            // context is still kept and the sum printed.
                            if (!processor.CanPaySilently(sum, null, Guid.Empty, context))
                            {
                                // Called in this order, with no order object and a fresh
                                // transaction id for Pay.
                                processor.CollectData(Guid.Empty, Guid.Empty, null, front.Printer, front.ViewManager, context);
                                processor.OnPaymentAdded(null, null, null, front.Operations, front.Printer, front.ViewManager, context);
                                processor.Pay(sum, null, null, Guid.NewGuid(), null, null, front.Operations, front.Printer, front.ViewManager, context);
                            }
                            // Reached only when Pay returned, so a failed pay keeps the earlier
                            // context.
                            paid = context;
                            Console.WriteLine("Paid " + sum);
                            break;
                        case "return":
                            // Return and cancel reuse that context, whose rollback data Pay
                            // stored.
                            processor.ReturnPayment(sum, null, Guid.Empty, Guid.NewGuid(), null, null, front.Printer, front.ViewManager, paid);
                            Console.WriteLine("Returned " + sum);
                            break;
                        case "cancel":
                            processor.EmergencyCancelPayment(sum, null, Guid.Empty, Guid.NewGuid(), null, null, front.Printer, front.ViewManager, paid);
                            Console.WriteLine("Cancelled " + sum);
                            break;
                        case "settlement":
                        case "report":
                            // report picks the first button whose name contains "counters", and
                            // settlement the first whose name contains "Settlement". No match
                            // throws, and the catch prints it.
                            string button = front.Operations.Buttons.Keys.First(name => name.Contains(words[0] == "report" ? "counters" : "Settlement"));
                            front.Operations.Buttons[button]((front.ViewManager, front.Printer));
                            break;
                        case "culture":
                            // A missing name or an unknown culture throws here and is printed
                            // below.
                            var culture = new CultureInfo(words[1]);
                            front.Notifications.ChangeCulture(culture, culture);
                            Console.WriteLine("Culture: " + CultureInfo.CurrentCulture.Name);
                            break;
                        case "quit":
                            // End of input leaves the loop without this Dispose, so the plugin is
                            // disposed only on quit.
                            plugin?.Dispose();
                            return;
                        default:
                            Console.WriteLine("Unknown command: " + words[0]);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Failed: " + ex.Message);
                }
                // Runs after failures too, so errors reported through the host show at once.
                ShowMessages(front.Operations);
            }
        }

        /// <summary>
        /// Prints notifications, then errors, and clears both lists so each message appears once.
        /// </summary>
        private static void ShowMessages(FrontOperations operations)
        {
            foreach (string message in operations.Notifications.Concat(operations.Errors))
            {
                Console.WriteLine("Message: " + message);
            }
            operations.Notifications.Clear();
            operations.Errors.Clear();
        }
    }
}
