using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AllaLia.Core.Interfaces;
using AllaLia.Data.Repositories;
using Kodomo.Access.BranchStock;

namespace AllaLia.Services
{
    /// <summary>This device's link to the branch stock service, taken from the cloud registration.</summary>
    public sealed class BranchStockConnection
    {
        public string DeviceToken { get; set; }
        public string DeviceId { get; set; }
        public string BranchId { get; set; }
        public string BusinessId { get; set; }
        public int Generation { get; set; }
    }

    public sealed class BranchStockClient : ClienteServicio
    {
        public BranchStockClient(string baseUrl) : base(baseUrl) { }

        // The generation in the path lets the server refuse a device that is no longer primary.
        public Task<object> Publicar(BranchStockConnection c, StockSearchReply existencias, CancellationToken cancelacion) =>
            Enviar<object>("sucursales/" + Uri.EscapeDataString(c.BranchId) + "/existencias/" + c.Generation, existencias, c.DeviceToken, cancelacion);

        public Task<StockSearchReply> Buscar(BranchStockConnection c, StockQuery consulta, CancellationToken cancelacion) =>
            Enviar<StockSearchReply>("sucursales/" + Uri.EscapeDataString(c.BranchId) + "/buscar", consulta, c.DeviceToken, cancelacion);
    }

    /// <summary>
    /// Stock of the other branches of the business (Search) and, on the primary device, the
    /// publication of this branch's stock (RunAgent).
    /// </summary>
    public sealed class BranchStockService
    {
        private readonly IDbConnectionFactory _factory;
        private readonly BranchStockClient _client;
        private readonly Func<BranchStockConnection> _conexion;

        /// <summary>conexion yields null while this device is not the primary of a linked branch.</summary>
        public BranchStockService(IDbConnectionFactory factory, BranchStockClient client, Func<BranchStockConnection> conexion)
        {
            _factory = factory; _client = client; _conexion = conexion;
        }

        /// <summary>The text matches clave, barcode or name of the products the other branches published.</summary>
        public Task<StockSearchReply> Search(StockQuery query, CancellationToken cancellation = default)
        {
            string texto = query?.Text?.Trim();
            if (string.IsNullOrEmpty(texto)) throw new ArgumentException("Escribe la clave, el código o el nombre del producto.");
            var c = _conexion() ?? throw new InvalidOperationException(
                "Las existencias de otras sucursales se consultan desde la computadora principal de una sucursal vinculada. Vincúlala en Cuenta y sucursales.");
            return _client.Buscar(c, new StockQuery { Text = texto }, cancellation);
        }

        /// <summary>
        /// Publishes this branch's active products at once and then every 5 minutes, while the
        /// connection says this device is primary, until cancelled. A failed round waits for the next.
        /// Without a connection it looks again every 5 seconds, so a branch linked meanwhile publishes within seconds.
        /// </summary>
        public async Task RunAgent(CancellationToken cancellation)
        {
            while (true)
            {
                BranchStockConnection c = null;
                try
                {
                    c = _conexion();
                    if (c != null)
                        await _client.Publicar(c, new StockSearchReply
                        {
                            Rows = new ProductoRepository(_factory).Listar(true).Select(p => new StockRow
                                { Code = p.Clave, Barcode = p.CodigoBarras, Name = p.Nombre, Unit = p.Unidad, Quantity = p.Existencia }).ToList()
                        }, cancellation).ConfigureAwait(false);
                }
                catch (Exception) { if (cancellation.IsCancellationRequested) return; }
                try { await Task.Delay(c == null ? TimeSpan.FromSeconds(5) : TimeSpan.FromMinutes(5), cancellation).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
        }
    }
}
