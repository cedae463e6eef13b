using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AllaLia.Core.Interfaces;
using AllaLia.Core.Models;
using AllaLia.Data.Repositories;
using Kodomo.Access;
using Kodomo.Access.Transfers;

namespace AllaLia.Services
{
    /// <summary>This device's link to the transfers service, taken from the cloud registration.</summary>
    public sealed class TransferConnection
    {
        public string DeviceToken { get; set; }
        public TransferContext Context { get; set; }
    }

    /// <summary>What the owner's confirmation sends to enable transfers for a branch.</summary>
    public sealed class TransferEnableRequest
    {
        public TransferContext Context { get; set; }
        public string Owner { get; set; }
        public string Authority { get; set; }
    }

    public sealed class TransferClient : ClienteServicio
    {
        public TransferClient(HttpMessageHandler handler, string baseUrl) : base(baseUrl, handler) { }

        public Task<object> Habilitar(string token, TransferEnableRequest solicitud) => Enviar<object>("habilitar", solicitud, token);
        /// <summary>The other branches of the business.</summary>
        public Task<List<TransferContext>> Sucursales(string token) => Enviar<List<TransferContext>>("sucursales", null, token);
        /// <summary>Applies an outbox entry (once per operation id) and returns the resulting document.</summary>
        public Task<TransferDocument> Operacion(string token, TransferOutboxEntry op) => Enviar<TransferDocument>("operaciones", op, token);
        /// <summary>Documents of this branch changed after the cursor, in sequence order.</summary>
        public Task<List<TransferDocument>> Documentos(string token, long desde) =>
            Enviar<List<TransferDocument>>("documentos/" + desde.ToString(CultureInfo.InvariantCulture), null, token);
    }

    /// <summary>
    /// Transfers of stock between the branches of a business. Every action applies at once to the
    /// local stock and goes to the outbox; TickAsync pushes the outbox and pulls the documents.
    /// </summary>
    public sealed class TransferService
    {
        private readonly TransferRepository _repo;
        private readonly TransferClient _client;
        private readonly Func<TransferConnection> _conexion;
        private readonly Func<bool> _principal;
        private readonly AppSession _session;
        private int _enCurso;

        public TransferService(IDbConnectionFactory factory, TransferClient client, Func<TransferConnection> conexion, Func<bool> isPrimary, AppSession session)
        {
            _repo = new TransferRepository(factory); _client = client; _conexion = conexion; _principal = isPrimary; _session = session;
        }

        /// <summary>Enabled, branch, cursor and the last sync problem (BlockedReason).</summary>
        public TransferLocalState Estado() => _repo.Estado();

        /// <summary>Called once the owner's account is confirmed: the server registers this branch for transfers.</summary>
        public async Task HabilitarDesdeCuentaAsync(string owner, string authority)
        {
            var c = Conexion();
            await _client.Habilitar(c.DeviceToken, new TransferEnableRequest { Context = c.Context, Owner = owner, Authority = authority }).ConfigureAwait(false);
            _repo.Habilitar(c.Context);
        }

        /// <summary>
        /// Primary device only: pushes the outbox in order, then pulls the documents since the
        /// cursor. A tick still running makes another return at once; a failure is kept in BlockedReason.
        /// </summary>
        public async Task TickAsync()
        {
            if (!_principal() || Interlocked.Exchange(ref _enCurso, 1) == 1) return;
            try
            {
                var c = _conexion();
                var estado = _repo.Estado();
                if (c == null || !estado.Enabled) return;
                foreach (var op in _repo.Pendientes())
                    _repo.Confirmar(op, await _client.Operacion(c.DeviceToken, op).ConfigureAwait(false));
                _repo.Sincronizar(await _client.Documentos(c.DeviceToken, estado.SyncCursor).ConfigureAwait(false));
            }
            catch (Exception ex) { try { _repo.Bloquear(ex.Message); } catch (Exception) { } }
            finally { Volatile.Write(ref _enCurso, 0); }
        }

        public async Task<List<TransferContext>> SucursalesAsync()
        {
            Exigir(Permisos.TraspasosVer);
            return await _client.Sucursales(Conexion().DeviceToken).ConfigureAwait(false) ?? new List<TransferContext>();
        }

        /// <summary>Sent and received documents of this branch, newest first, after a sync attempt.</summary>
        public async Task<List<TransferDocument>> DocumentosAsync()
        {
            Exigir(Permisos.TraspasosVer);
            await TickAsync().ConfigureAwait(false);
            return _repo.Documentos().OrderByDescending(d => d.CreatedUtc, StringComparer.Ordinal).ToList();
        }

        public List<TransferAlert> Alertas()
        {
            var e = _repo.Estado();
            return e.Enabled ? TransferAlerts.Build(_repo.Documentos(), e.BusinessId, e.BranchId, DateTimeOffset.UtcNow) : new List<TransferAlert>();
        }

        /// <summary>Sends products (id → quantity) to another branch; their stock leaves at once. Returns the document id.</summary>
        public string Enviar(string sucursalDestino, IDictionary<int, decimal> cantidades)
        {
            Exigir(Permisos.TraspasosEnviar);
            var e = Habilitado();
            if (string.IsNullOrWhiteSpace(sucursalDestino) || sucursalDestino == e.BranchId) throw new ArgumentException("Elige la sucursal que recibe.");
            if (cantidades == null || cantidades.Count == 0 || cantidades.Values.Any(q => q <= 0)) throw new ArgumentException("Agrega productos con cantidad mayor a cero.");
            var lineas = cantidades.Select(x => _repo.Linea(x.Key, x.Value)
                ?? throw new ArgumentException("Un producto ya no está activo o no tiene clave ni código de barras.")).ToList();
            return Salida("enviar", e, sucursalDestino, null, lineas);
        }

        /// <summary>
        /// Receives a transfer sent to this branch: quantities by product code, or everything still
        /// pending when null. The stock enters at once; a partial receipt leaves it 'recibido_parcial'.
        /// </summary>
        public void Recibir(string documentoId, IDictionary<string, decimal> recibido = null)
        {
            Exigir(Permisos.TraspasosRecibir);
            var e = Habilitado();
            var doc = _repo.Documentos().FirstOrDefault(d => d.Id == documentoId);
            if (doc == null || doc.ToBranchId != e.BranchId || (doc.Status != "en_transito" && doc.Status != "recibido_parcial"))
                throw new InvalidOperationException("Este traspaso no está pendiente de recibir en esta sucursal.");
            if (recibido != null && recibido.Keys.Any(k => doc.Lines.All(l => l.ProductCode != k))) throw new ArgumentException("Un producto capturado no viene en este traspaso.");
            var lineas = new List<TransferReceiptLine>();
            foreach (var l in doc.Lines)
            {
                decimal q = recibido == null ? l.Quantity - l.ReceivedQuantity : recibido.TryGetValue(l.ProductCode, out var r) ? r : 0;
                if (q < 0 || l.ReceivedQuantity + q > l.Quantity) throw new ArgumentException("La cantidad recibida de " + l.ProductName + " no puede pasar de lo enviado.");
                if (q == 0) continue;
                l.ReceivedQuantity += q;
                lineas.Add(new TransferReceiptLine { ProductCode = l.ProductCode, ReceivedQuantity = q });
            }
            if (lineas.Count == 0) throw new ArgumentException("Captura al menos una cantidad recibida.");
            doc.Status = doc.Lines.All(l => l.ReceivedQuantity >= l.Quantity) ? "recibido" : "recibido_parcial";
            var req = new TransferReceiptRequest { DocumentId = doc.Id, ReceiptId = Guid.NewGuid().ToString("N"), Lines = lineas };
            var op = Operacion("recibir", req, doc.Id, req.ReceiptId);
            _repo.Registrar(op, doc, new TransferLocalReceipt { Id = req.ReceiptId, DocumentId = doc.Id, Payload = op.Payload, PayloadHash = op.PayloadHash,
                Phase = "pendiente", UserId = _session.UsuarioActual.Id }, _session.UsuarioActual.Id);
            Despertar();
        }

        /// <summary>Returns received products (code → quantity) to the branch that sent them, as a new document. Returns its id.</summary>
        public string Devolver(string documentoId, IDictionary<string, decimal> cantidades)
        {
            Exigir(Permisos.TraspasosDevolver);
            var e = Habilitado();
            if (cantidades == null || cantidades.Count == 0 || cantidades.Values.Any(q => q <= 0)) throw new ArgumentException("Captura cantidades mayores a cero para devolver.");
            var docs = _repo.Documentos();
            var original = docs.FirstOrDefault(d => d.Id == documentoId);
            if (original == null || original.ToBranchId != e.BranchId) throw new InvalidOperationException("Solo se devuelve lo recibido de un traspaso que llegó a esta sucursal.");
            var lineas = new List<TransferLine>();
            foreach (var x in cantidades)
            {
                var l = original.Lines.FirstOrDefault(y => y.ProductCode == x.Key) ?? throw new ArgumentException("Un producto capturado no viene en este traspaso.");
                decimal devuelto = docs.Where(d => d.ReturnOfTransferId == original.Id).SelectMany(d => d.Lines).Where(y => y.ProductCode == x.Key).Sum(y => y.Quantity);
                if (devuelto + x.Value > l.ReceivedQuantity) throw new ArgumentException("De " + l.ProductName + " solo puedes devolver lo recibido.");
                lineas.Add(new TransferLine { ProductCode = l.ProductCode, ProductName = l.ProductName, Quantity = x.Value });
            }
            return Salida("devolver", e, original.FromBranchId, original.Id, lineas);
        }

        private string Salida(string tipo, TransferLocalState e, string destino, string devolucionDe, List<TransferLine> lineas)
        {
            var doc = new TransferDocument
            {
                Id = Guid.NewGuid().ToString("N"), BusinessId = e.BusinessId, FromBranchId = e.BranchId, ToBranchId = destino, Status = "pending_send",
                ReturnOfTransferId = devolucionDe, CreatedUtc = DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture), Lines = lineas
            };
            _repo.Registrar(Operacion(tipo, doc, doc.Id, null), doc, null, _session.UsuarioActual.Id);
            Despertar();
            return doc.Id;
        }

        // The server applies each operation id once; a resent entry carries the same RequestHash.
        private static TransferOutboxEntry Operacion<T>(string tipo, T payload, string documento, string recibo)
        {
            string json = TransferRepository.Encode(payload, out string hash);
            return new TransferOutboxEntry { OperationId = Guid.NewGuid().ToString("N"), OperationType = tipo, DocumentId = documento, ReceiptId = recibo,
                Payload = json, PayloadHash = hash, RequestHash = AccessTokens.Hash(tipo + "|" + hash) };
        }

        private void Exigir(string permiso)
        {
            if (!_session.TienePermiso(permiso)) throw new InvalidOperationException("Tu usuario no tiene permiso para esta acción de traspasos.");
        }

        private TransferLocalState Habilitado()
        {
            var e = _repo.Estado();
            if (!e.Enabled) throw new InvalidOperationException("Activa los traspasos de esta sucursal desde Cuenta y sucursales.");
            return e;
        }

        private TransferConnection Conexion() =>
            _conexion() ?? throw new InvalidOperationException("Vincula esta sucursal desde Cuenta y sucursales para usar traspasos.");

        // Pushes the new entry without waiting for the next 30-second tick.
        private void Despertar() => Task.Run(TickAsync);
    }
}
