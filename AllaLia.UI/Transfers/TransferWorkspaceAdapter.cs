using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AllaLia.Core.Models;
using AllaLia.Data.Repositories;
using AllaLia.Services;
using Kodomo.Access.BranchStock;
using Kodomo.Access.Transfers;

namespace AllaLia.UI.Transfers
{
    /// <summary>Lo que Mis sucursales usa de la aplicación: traspasos, productos, permisos y existencias.</summary>
    public sealed class TransferWorkspaceAdapter
    {
        private readonly AppServices _s;

        public TransferWorkspaceAdapter(AppServices s) { _s = s; }

        /// <summary>Esta instalación está registrada en una sucursal de la cuenta del dueño.</summary>
        public bool Vinculada => _s.Nube.State()?.Branch != null;
        public string NombreSucursal => _s.Nube.State()?.Branch?.Name;
        /// <summary>Habilitado, id de esta sucursal y el último problema de sincronización (BlockedReason).</summary>
        public TransferLocalState Estado() => _s.Traspasos.Estado();

        public bool PuedeEnviar => _s.Session.TienePermiso(Permisos.TraspasosEnviar);
        public bool PuedeRecibir => _s.Session.TienePermiso(Permisos.TraspasosRecibir);
        public bool PuedeDevolver => _s.Session.TienePermiso(Permisos.TraspasosDevolver);
        public bool PuedeConfigurar => _s.Session.TienePermiso(Permisos.TraspasosConfigurar);
        public bool PuedeVerStock => _s.Session.TienePermiso(Permisos.StockSucursalesVer);

        public Task<List<TransferContext>> SucursalesAsync() => _s.Traspasos.SucursalesAsync();
        /// <summary>Sincroniza (en el equipo principal) y devuelve los documentos, los más nuevos primero.</summary>
        public Task<List<TransferDocument>> DocumentosAsync() => _s.Traspasos.DocumentosAsync();
        public List<TransferAlert> Alertas() => _s.Traspasos.Alertas();

        public string Enviar(string sucursalDestino, IDictionary<int, decimal> cantidades) => _s.Traspasos.Enviar(sucursalDestino, cantidades);
        /// <summary>recibido null recibe todo lo pendiente; si no, cantidades por clave del producto.</summary>
        public void Recibir(string documentoId, IDictionary<string, decimal> recibido) => _s.Traspasos.Recibir(documentoId, recibido);
        public string Devolver(string documentoId, IDictionary<string, decimal> cantidades) => _s.Traspasos.Devolver(documentoId, cantidades);

        /// <summary>
        /// El producto activo con ese código de barras o clave; si no hay, el único que coincide por
        /// nombre. Null si no hay ninguno o hay varios.
        /// </summary>
        public Producto BuscarProducto(string texto)
        {
            texto = texto?.Trim();
            if (string.IsNullOrEmpty(texto)) return null;
            var lista = _s.Productos.Buscar(texto, 50);
            return lista.FirstOrDefault(p => p.CodigoBarras == texto || p.Clave == texto) ?? (lista.Count == 1 ? lista[0] : null);
        }

        public Task<StockSearchReply> BuscarStock(StockQuery query, CancellationToken cancelacion) => _s.BuscarStockSucursales(query, cancelacion);
    }
}
