/*
 * Pairs an ERC number with the status last recorded for it.
 */
namespace Resto.Front.Api.FirstDataPlugin.Model
{
    public class TransactionStatus
    {
        public string ERCNumber { get; set; }
        public string Status { get; set; }
    }
}
