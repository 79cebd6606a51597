/*
 * Voids a terminal operation by ERC number, returning success plus result text.
 */
namespace Resto.Front.Api.FirstDataPlugin.Interfaces
{
    public interface IApi
    {
        bool DoVoid(string erc, IReceiptPrinter printer, bool print, out string result);
    }
}
