/*
 * Manages car-wash orders from creation to payment. Crear prices the chosen services for the
 * vehicle's type and stores the order with totals from VentaService. Iniciar and MarcarLista move
 * an order through espera, en_proceso and lista. Cancelar stops any order that is not already paid
 * or cancelled. Cobrar turns a ready order, plus optional extra products, into a sale recorded
 * through VentaService, and it does so under a lock held by this instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AllaLia.Core.Models;
using AllaLia.Core.Dtos;
using AllaLia.Core.Interfaces;

namespace AllaLia.Services
{
    public class CobroOrdenResultado
    {
        public Venta Venta { get; set; }
        public decimal Cambio { get; set; }
    }

    public class OrdenLavadoService
    {
        private readonly IOrdenLavadoRepository _ordenes;
        private readonly IVehiculoRepository _vehiculos;
        private readonly IServicioLavadoRepository _servicios;
        private readonly VentaService _ventas;
        /// <summary>
        /// This lock serializes calls to Cobrar made through the same service instance.
        /// </summary>
        private readonly object _candadoCobro = new object();

        public OrdenLavadoService(IOrdenLavadoRepository ordenes, IVehiculoRepository vehiculos, IServicioLavadoRepository servicios, VentaService ventas)
        {
            _ordenes = ordenes; _vehiculos = vehiculos; _servicios = servicios; _ventas = ventas;
        }

        public List<OrdenLavado> Listar(string estado, DateTime desde, DateTime hasta) { return _ordenes.Listar(estado ?? "", desde, hasta); }
        public OrdenLavado ObtenerPorId(int id) { return _ordenes.ObtenerPorId(id); }

        public int Crear(int vehiculoId, IEnumerable<int> serviciosIds, string empleado, string observaciones, int usuarioId)
        {
            Vehiculo vehiculo = _vehiculos.ObtenerPorId(vehiculoId);
            if (vehiculo == null || !vehiculo.Activo) throw new ArgumentException("Seleccione un vehículo activo.");
            // Duplicate service ids collapse into one, so [3, 3, 5] produces two detail lines,
            // each with quantity 1.
            List<int> ids = (serviciosIds ?? Enumerable.Empty<int>()).Distinct().ToList();
            if (ids.Count == 0) throw new ArgumentException("Seleccione al menos un servicio.");
            OrdenLavado orden = new OrdenLavado { VehiculoId = vehiculo.Id, ClienteId = vehiculo.ClienteId, UsuarioId = usuarioId, Empleado = (empleado ?? "").Trim(), Observaciones = (observaciones ?? "").Trim() };
            List<VentaLinea> lineas = new List<VentaLinea>();
            foreach (int id in ids)
            {
                ServicioLavado servicio = _servicios.ObtenerPorId(id);
                if (servicio == null || !servicio.Activo) throw new ArgumentException("Uno de los servicios ya no está disponible.");
                decimal precio = servicio.PrecioPara(vehiculo.Tipo);
                // A price of zero counts as missing. For example, the seeded "Aspirado interior"
                // has a moto price of 0, so it cannot be ordered for a motorcycle.
                if (precio <= 0) throw new ArgumentException("El servicio '" + servicio.Nombre + "' no tiene precio para " + TiposVehiculo.Nombre(vehiculo.Tipo) + ".");
                orden.Detalles.Add(new DetalleOrdenLavado { ServicioId = servicio.Id, ServicioNombre = servicio.Nombre, Precio = precio, Cantidad = 1 });
                lineas.Add(Linea(servicio.Nombre, precio));
            }
            // The order's totals come from VentaService with no discount. They are stored on the
            // order and reused when it is charged.
            TotalesVenta totales = _ventas.CalcularTotales(lineas, 0M);
            orden.Subtotal = totales.Subtotal; orden.Impuesto = totales.Impuesto; orden.Total = totales.Total;
            return _ordenes.Crear(orden);
        }

        /// <summary>
        /// Each state change passes both the expected current state and the new state to the
        /// repository, along with the current time.
        /// </summary>
        public void Iniciar(int id) { _ordenes.CambiarEstado(id, "espera", "en_proceso", DateTime.Now); }
        public void MarcarLista(int id) { _ordenes.CambiarEstado(id, "en_proceso", "lista", DateTime.Now); }
        public void Cancelar(int id)
        {
            OrdenLavado orden = ObtenerObligatoria(id);
            if (orden.Estado == "entregada") throw new InvalidOperationException("Una orden cobrada no se cancela aquí; utilice Devoluciones.");
            if (orden.Estado == "cancelada") throw new InvalidOperationException("La orden ya está cancelada.");
            // The state that was just read is passed along with the cancellation.
            _ordenes.Cancelar(id, orden.Estado, DateTime.Now);
        }

        public CobroOrdenResultado Cobrar(int id, IList<PagoInput> pagos, int usuarioId, int cajaSesionId)
        {
            return Cobrar(id, new List<VentaLinea>(), pagos, usuarioId, cajaSesionId);
        }

        public TotalesVenta CalcularTotalesConProductos(int id, IList<VentaLinea> productos)
        {
            OrdenLavado orden = ObtenerObligatoria(id);
            TotalesVenta extra = _ventas.CalcularTotales(productos ?? new List<VentaLinea>(), 0M);
            // Stored order amounts are added to the product amounts. For example, an order total
            // of 170 plus products totalling 30 gives 200. Only the products can carry a discount.
            return new TotalesVenta { Subtotal = orden.Subtotal + extra.Subtotal, Descuento = extra.Descuento, Impuesto = orden.Impuesto + extra.Impuesto, Total = orden.Total + extra.Total };
        }

        public CobroOrdenResultado Cobrar(int id, IList<VentaLinea> productos, IList<PagoInput> pagos, int usuarioId, int cajaSesionId)
        {
            lock (_candadoCobro)
            {
                OrdenLavado orden = ObtenerObligatoria(id);
                // An order can only be charged from the "lista" state, and only if no sale is
                // linked to it yet.
                if (orden.Estado != "lista") throw new InvalidOperationException("La orden debe estar marcada como LISTA antes de cobrarla.");
                if (orden.VentaId.HasValue) throw new InvalidOperationException("La orden ya fue cobrada.");
                // Service lines are rebuilt from the stored detail prices, not from current
                // catalog prices.
                List<VentaLinea> lineas = orden.Detalles.Select(d => Linea(d.ServicioNombre, d.Precio)).ToList();
                if (productos != null) lineas.AddRange(productos);
                decimal cambio;
                // The totals are taken from the stored order figures plus the products, not
                // recalculated from the combined lines, and the order id is passed so the sale is
                // linked to this order.
                TotalesVenta totales = CalcularTotalesConProductos(id, productos);
                Venta venta = _ventas.RegistrarVentaConTotales(lineas, pagos, 0M, totales, usuarioId, cajaSesionId, id, out cambio);
                return new CobroOrdenResultado { Venta = venta, Cambio = cambio };
            }
        }
        private OrdenLavado ObtenerObligatoria(int id)
        {
            OrdenLavado orden = _ordenes.ObtenerPorId(id);
            if (orden == null) throw new InvalidOperationException("La orden no existe.");
            return orden;
        }

        private static VentaLinea Linea(string servicio, decimal precio)
        {
            // Each service becomes a one-unit line whose normal price and unit price are both the
            // service price.
            return new VentaLinea { ProductoId = 0, Nombre = servicio, Unidad = "servicio", PrecioNormal = precio, PrecioUnitario = precio, Cantidad = 1, ExistenciaDisponible = 999999 };
        }
    }
}
