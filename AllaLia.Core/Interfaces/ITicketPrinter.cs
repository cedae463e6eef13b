/*
 * Prints TicketData to a named printer, renders a text preview, lists printers and opens a drawer
 * through a named printer.
 */
using System.Collections.Generic;
using AllaLia.Core.Dtos;

namespace AllaLia.Core.Interfaces
{
    public interface ITicketPrinter
    {
        void Imprimir(TicketData data, string impresora);
        string VistaPreviaTexto(TicketData data);
        IList<string> ListarImpresoras();
        void AbrirCajon(string impresora);
    }
}
