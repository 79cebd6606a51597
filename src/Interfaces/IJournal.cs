/*
 * Issues ERC numbers, records each one's terminal status, and returns the last recorded status.
 */
using Resto.Front.Api.FirstDataPlugin.Model;

namespace Resto.Front.Api.FirstDataPlugin.Interfaces
{
    public interface IJournal
    {
        string GetNextNumber();
        void SetStatus(string ERCNumber, string status);
        TransactionStatus GetLastStatus();
    }
}
