// Stand-in for the transfers service: transfer documents between the branches of a business,
// operations applied once by operation id, and a change sequence that the branches sync from.
using System;
using System.Collections.Generic;
using System.Linq;
using Kodomo.Access;
using Kodomo.Access.Transfers;

namespace AllaLia.Simulado
{
    public sealed partial class ServidorSimulado
    {
        public sealed class HabilitacionTraspasos { public string Owner { get; set; } public string Authority { get; set; } }
        /// <summary>An outbox entry of a branch: Payload is a TransferDocument (enviar, devolver) or a TransferReceiptRequest (recibir).</summary>
        public sealed class OperacionTraspaso
        {
            public string OperationId { get; set; } public string OperationType { get; set; }
            public string Payload { get; set; } public string PayloadHash { get; set; } public string RequestHash { get; set; }
        }

        readonly Dictionary<string, TransferDocument> traspasos = new Dictionary<string, TransferDocument>();
        /// <summary>Applied operations: id → (request hash, document id).</summary>
        readonly Dictionary<string, Tuple<string, string>> operacionesTraspaso = new Dictionary<string, Tuple<string, string>>();
        readonly HashSet<string> sucursalesConTraspasos = new HashSet<string>();
        long secuenciaTraspasos;

        Respuesta Traspasos(Solicitud s)
        {
            var d = DispositivoPorToken(s.Token);
            if (d == null) return Respuesta.Error(401, "Este equipo ya no está vinculado. Vincúlalo de nuevo desde Cuenta y servicios.");
            var suc = d.Sucursal;
            if (s.Ruta == "habilitar")
            {
                var h = s.Leer<HabilitacionTraspasos>();
                if (h.Owner != suc.Negocio.Cuenta || !AutoridadValida(h.Owner, h.Authority)) return Respuesta.Error(403, "La autorización del dueño no es válida para este negocio.");
                sucursalesConTraspasos.Add(suc.Id);
                return Respuesta.Ok(null);
            }
            if (!sucursalesConTraspasos.Contains(suc.Id)) return Respuesta.Error(403, "Los traspasos de esta sucursal no están activos.");
            if (s.Ruta == "sucursales")
                return Respuesta.Ok(SucursalesDe(suc.Negocio).Where(b => b != suc && sucursalesConTraspasos.Contains(b.Id)).Select(b => new TransferContext
                    { AccountId = b.Negocio.Cuenta, BusinessId = b.Negocio.Id, BusinessName = b.Negocio.Nombre, BranchId = b.Id, BranchName = b.Nombre,
                      DatabaseId = b.BaseId, Generation = b.Generacion }).ToList());
            if (s.Ruta.StartsWith("documentos/", StringComparison.Ordinal))
            {
                long desde = long.Parse(s.Ruta.Substring(11));
                return Respuesta.Ok(traspasos.Values.Where(t => t.Sequence > desde && (t.FromBranchId == suc.Id || t.ToBranchId == suc.Id)).OrderBy(t => t.Sequence).ToList());
            }
            if (s.Ruta != "operaciones" || s.Metodo != "POST") return Respuesta.Error(404, "Ruta desconocida.");
            // Only the primary of the current generation writes for its branch.
            if (!d.EsPrincipal) return Respuesta.Error(409, "Este equipo ya no es el principal de la sucursal.");
            var op = s.Leer<OperacionTraspaso>();
            if (string.IsNullOrEmpty(op.OperationId) || AccessTokens.Hash(op.Payload ?? "") != op.PayloadHash) return Respuesta.Error(400, "La operación llegó alterada.");
            if (operacionesTraspaso.TryGetValue(op.OperationId, out var previa))
                return previa.Item1 == op.RequestHash ? Respuesta.Ok(traspasos[previa.Item2]) : Respuesta.Error(409, "La operación ya se registró con otros datos.");
            TransferDocument doc;
            if (op.OperationType == "recibir")
            {
                var r = Leer<TransferReceiptRequest>(op.Payload);
                if (!traspasos.TryGetValue(r.DocumentId ?? "", out doc) || doc.ToBranchId != suc.Id || (doc.Status != "en_transito" && doc.Status != "recibido_parcial"))
                    return Respuesta.Error(409, "El traspaso no está pendiente de recibir en esta sucursal.");
                var lineas = r.Lines?.Select(l => Tuple.Create(doc.Lines.FirstOrDefault(x => x.ProductCode == l.ProductCode), l.ReceivedQuantity)).ToList();
                if (lineas == null || lineas.Count == 0 || lineas.Any(l => l.Item1 == null || l.Item2 <= 0 || l.Item1.ReceivedQuantity + l.Item2 > l.Item1.Quantity))
                    return Respuesta.Error(409, "Lo recibido no cuadra con lo enviado.");
                foreach (var l in lineas) l.Item1.ReceivedQuantity += l.Item2;
                doc.Status = doc.Lines.All(x => x.ReceivedQuantity >= x.Quantity) ? "recibido" : "recibido_parcial";
            }
            else if (op.OperationType == "enviar" || op.OperationType == "devolver")
            {
                doc = Leer<TransferDocument>(op.Payload);
                var destino = SucursalesDe(suc.Negocio).FirstOrDefault(b => b.Id == doc.ToBranchId && b != suc);
                if (doc.Id == null || traspasos.ContainsKey(doc.Id) || doc.FromBranchId != suc.Id || doc.BusinessId != suc.Negocio.Id || destino == null)
                    return Respuesta.Error(409, "El traspaso no corresponde a las sucursales de este negocio.");
                if (!sucursalesConTraspasos.Contains(destino.Id)) return Respuesta.Error(409, "La sucursal " + destino.Nombre + " aún no activa los traspasos.");
                if (doc.Lines == null || doc.Lines.Count == 0 || doc.Lines.Any(l => l.Quantity <= 0 || string.IsNullOrEmpty(l.ProductCode)))
                    return Respuesta.Error(400, "El traspaso no tiene productos válidos.");
                if ((op.OperationType == "devolver") != (doc.ReturnOfTransferId != null)
                    || (doc.ReturnOfTransferId != null && !(traspasos.TryGetValue(doc.ReturnOfTransferId, out var original) && original.ToBranchId == suc.Id && original.FromBranchId == destino.Id)))
                    return Respuesta.Error(409, "La devolución no corresponde a un traspaso recibido aquí.");
                doc.Status = "en_transito";
                doc.Lines.ForEach(l => l.ReceivedQuantity = 0);
                traspasos.Add(doc.Id, doc);
            }
            else return Respuesta.Error(400, "Operación desconocida.");
            doc.Sequence = ++secuenciaTraspasos;
            operacionesTraspaso.Add(op.OperationId, Tuple.Create(op.RequestHash, doc.Id));
            return Respuesta.Ok(doc);
        }
    }
}
