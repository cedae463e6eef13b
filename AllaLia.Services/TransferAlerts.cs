/*
 * Builds the alerts for one business and one branch, taking only transfers the branch sends or
 * receives. Each document yields at most one alert: a draft return, a pending sync, a partial
 * reception with outstanding quantity, or a transfer left in transit longer than the window. Other
 * businesses, other branches and other states are skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kodomo.Access.Transfers;

namespace AllaLia.Services
{
    public sealed class TransferAlert
    {
        public string TransferId { get; set; }
        public string Kind { get; set; }
        public string Message { get; set; }
    }

    public static class TransferAlerts
    {
        public static List<TransferAlert> Build(IEnumerable<TransferDocument> documents, string business, string branch, DateTimeOffset now, int hours = 24)
        {
            // The window is limited to 1 through 168 hours.
            if (hours < 1 || hours > 168) throw new ArgumentOutOfRangeException("hours");
            var alerts = new List<TransferAlert>();
            foreach (var item in documents ?? Enumerable.Empty<TransferDocument>())
            {
                if (item.BusinessId != business || (item.FromBranchId != branch && item.ToBranchId != branch)) continue;
                string kind = null;
                // The checks run in order and the first match wins. For in-transit items with
                // hours = 24, a CreatedUtc 25 hours before now alerts, a CreatedUtc 23 hours
                // before now does not, and an unparseable date never alerts.
                if (item.Status == "draft" && !string.IsNullOrEmpty(item.ReturnOfTransferId)) kind = "devolución por confirmar o cancelar";
                else if (item.Status == "pending_send") kind = "pendiente de sincronizar";
                else if (item.Status == "recibido_parcial" && item.Lines.Any(x => x.Quantity > x.ReceivedQuantity)) kind = "recepción parcial por completar";
                else { DateTimeOffset sent; if (item.Status == "en_transito" && DateTimeOffset.TryParse(item.CreatedUtc, out sent) && sent <= now.AddHours(-hours)) kind = "sin recepción completa por más de " + hours + " horas"; }
                // The message starts with "Envío" or "Devolución" depending on ReturnOfTransferId,
                // followed by the Id cut to at most 8 characters.
                if (kind != null) alerts.Add(new TransferAlert { TransferId = item.Id, Kind = kind, Message = (string.IsNullOrEmpty(item.ReturnOfTransferId) ? "Envío " : "Devolución ") + item.Id.Substring(0, Math.Min(8, item.Id.Length)) + ": " + kind });
            }
            return alerts;
        }
    }
}
