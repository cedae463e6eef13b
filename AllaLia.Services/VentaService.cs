using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AllaLia.Core.Dtos;
using AllaLia.Core.Enums;
using AllaLia.Core.Interfaces;
using AllaLia.Core.Models;

namespace AllaLia.Services
{
    /// <summary>Cálculo de totales, cobro, tickets y cancelación de ventas.</summary>
    public class VentaService
    {
        private readonly IVentaRepository _ventas;
        private readonly IProductoRepository _productos;
        private readonly ConfiguracionService _config;
        private readonly ITicketPrinter _printer;

        public VentaService(IVentaRepository ventas, IProductoRepository productos, ConfiguracionService config, ITicketPrinter printer)
        {
            _ventas = ventas; _productos = productos; _config = config; _printer = printer;
        }

        /// <summary>
        /// Descuentos de línea y general restan del subtotal; el impuesto se suma al neto o, si está
        /// incluido en los precios, se desglosa de él. Todos los campos son sumables entre sí.
        /// </summary>
        public TotalesVenta CalcularTotales(IList<VentaLinea> lineas, decimal descuentoGeneral)
        {
            lineas = lineas ?? new List<VentaLinea>();
            decimal bruto = lineas.Sum(l => Redondear(l.PrecioUnitario * l.Cantidad));
            decimal descuento = Math.Min(bruto, lineas.Sum(l => l.Descuento) + descuentoGeneral);
            decimal neto = Math.Max(0m, bruto - descuento);
            decimal tasa = _config.ImpuestoActivo ? _config.ImpuestoTasa : 0m;
            TotalesVenta t = new TotalesVenta { Subtotal = bruto, Descuento = descuento, Total = neto };
            if (tasa <= 0) return t;
            if (_config.ImpuestoIncluido) t.Impuesto = Redondear(neto - neto / (1 + tasa));
            else { t.Impuesto = Redondear(neto * tasa); t.Total = neto + t.Impuesto; }
            return t;
        }

        /// <summary>Venta de mostrador: calcula los totales con la configuración actual.</summary>
        public Venta RegistrarVenta(IList<VentaLinea> lineas, IList<PagoInput> pagos, decimal descuentoGeneral, int usuarioId, int cajaSesionId, out decimal cambio)
        {
            return RegistrarVentaConTotales(lineas, pagos, descuentoGeneral, CalcularTotales(lineas, descuentoGeneral), usuarioId, cajaSesionId, null, out cambio);
        }

        /// <summary>
        /// Registra la venta con los totales recibidos (los de una orden quedan fijos al crearla).
        /// Con ordenLavadoId el repositorio marca la orden como entregada en la misma transacción.
        /// </summary>
        public Venta RegistrarVentaConTotales(IList<VentaLinea> lineas, IList<PagoInput> pagos, decimal descuentoGeneral, TotalesVenta totales,
            int usuarioId, int cajaSesionId, int? ordenLavadoId, out decimal cambio)
        {
            if (lineas == null || lineas.Count == 0) throw new ArgumentException("Agregue al menos un producto o servicio.");
            if (totales == null) throw new ArgumentNullException("totales");
            if (descuentoGeneral < 0) throw new ArgumentException("El descuento no puede ser negativo.");
            foreach (VentaLinea l in lineas)
                if (l.Cantidad <= 0) throw new ArgumentException("La cantidad de '" + l.Nombre + "' debe ser mayor a cero.");

            // Existencias: se suman las líneas del mismo producto; servicios y productos comunes no mueven inventario.
            Dictionary<int, Producto> productos = new Dictionary<int, Producto>();
            foreach (var g in lineas.Where(l => l.ProductoId > 0 && l.Unidad != "servicio").GroupBy(l => l.ProductoId))
            {
                Producto p = _productos.ObtenerPorId(g.Key);
                if (p == null || !p.Activo) throw new InvalidOperationException("El producto '" + g.First().Nombre + "' ya no está disponible.");
                if (g.Sum(l => l.Cantidad) > p.Existencia) throw new InvalidOperationException("No hay existencia suficiente de '" + p.Nombre + "' (disponible: " + p.Existencia + ").");
                productos[p.Id] = p;
            }

            // Efectivo se recibe tal como se entrega (con cambio); tarjeta y transferencia no pueden pasar del total.
            pagos = pagos ?? new List<PagoInput>();
            if (pagos.Any(p => p.Monto < 0)) throw new ArgumentException("Los pagos no pueden ser negativos.");
            decimal efectivo = pagos.Where(p => p.Metodo == MetodoPago.Efectivo).Sum(p => p.Monto);
            decimal otros = pagos.Where(p => p.Metodo != MetodoPago.Efectivo).Sum(p => p.Monto);
            if (otros > totales.Total + 0.0001m) throw new InvalidOperationException("Los pagos con tarjeta o transferencia no pueden superar el total.");
            if (efectivo + otros + 0.0001m < totales.Total) throw new InvalidOperationException("El pago es menor al total.");
            cambio = Math.Max(0m, efectivo - Math.Max(0m, totales.Total - otros));

            Venta venta = new Venta
            {
                Fecha = DateTime.Now, UsuarioId = usuarioId, CajaSesionId = cajaSesionId, OrdenLavadoId = ordenLavadoId,
                Subtotal = totales.Subtotal, Descuento = totales.Descuento, Impuesto = totales.Impuesto, Total = totales.Total,
                Cambio = cambio, Estado = "completada", Pagos = pagos.Where(p => p.Monto > 0).ToList(),
                Detalles = lineas.Select(l => new DetalleVenta
                {
                    ProductoId = l.ProductoId > 0 ? l.ProductoId : (int?)null, Descripcion = l.Nombre, Cantidad = l.Cantidad,
                    PrecioUnitario = l.PrecioUnitario, Descuento = l.Descuento, Subtotal = l.Importe,
                    CostoUnitario = productos.TryGetValue(l.ProductoId, out Producto p) ? p.Costo : 0m
                }).ToList()
            };
            venta = _ventas.Registrar(venta);

            // El cajón se abre sólo si hubo efectivo; una falla del cajón no afecta la venta ya registrada.
            string impresora = _config.TicketImpresora;
            if (efectivo > 0 && _config.AbrirCajon && !string.IsNullOrWhiteSpace(impresora))
                try { _printer.AbrirCajon(impresora); } catch (Exception) { }
            return venta;
        }

        /// <summary>
        /// Con pagos guardados, el efectivo recibido y el cambio salen de la venta (una reimpresión de
        /// tarjeta no aparece como efectivo); si no, se usan los valores recibidos.
        /// </summary>
        public TicketData ConstruirTicket(Venta venta, string cajero, decimal efectivoRecibido, decimal cambio)
        {
            if (venta == null) throw new ArgumentNullException("venta");
            bool conPagos = venta.Pagos != null && venta.Pagos.Count > 0;
            return new TicketData
            {
                NegocioNombre = _config.NegocioNombre, Sucursal = _config.NegocioSucursal, Direccion = _config.NegocioDireccion,
                Telefono = _config.NegocioTelefono, Rfc = _config.NegocioRfc, AnchoMm = _config.TicketAncho, LogoPng = LogoBase64(),
                Folio = venta.Folio, Fecha = venta.Fecha, Cajero = cajero,
                Lineas = venta.Detalles ?? new List<DetalleVenta>(),
                Subtotal = venta.Subtotal, Descuento = venta.Descuento, Impuesto = venta.Impuesto, Total = venta.Total,
                Pagos = conPagos ? venta.Pagos : new List<PagoInput>(),
                EfectivoRecibido = conPagos ? venta.Pagos.Where(p => p.Metodo == MetodoPago.Efectivo).Sum(p => p.Monto) : efectivoRecibido,
                Cambio = conPagos ? venta.Cambio : cambio,
                Moneda = _config.MonedaSimbolo, Cancelada = venta.Estado == "cancelada", Mensaje = _config.TicketMensaje
            };
        }

        public void ImprimirTicket(TicketData t)
        {
            string impresora = _config.TicketImpresora;
            if (string.IsNullOrWhiteSpace(impresora)) throw new InvalidOperationException("No hay una impresora de tickets configurada.");
            _printer.Imprimir(t, impresora);
        }

        public string VistaPreviaTicket(TicketData t) => _printer.VistaPreviaTexto(t);

        public List<VentaResumen> ListarTickets(DateTime desde, DateTime hasta) => _ventas.ListarTickets(desde.Date, hasta.Date.AddDays(1).AddTicks(-1));
        public Venta ObtenerPorId(int id) => _ventas.ObtenerPorId(id);

        public DevolucionResultado Cancelar(int ventaId, int usuarioId, string motivo, bool reintegrarStock, int? cajaSesionDevolucionId)
        {
            if (string.IsNullOrWhiteSpace(motivo)) throw new ArgumentException("Indique el motivo de la cancelación.");
            Venta venta = _ventas.ObtenerPorId(ventaId);
            if (venta == null) throw new InvalidOperationException("El ticket no existe.");
            if (venta.Estado == "cancelada") throw new InvalidOperationException("El ticket ya está cancelado.");
            return _ventas.Cancelar(ventaId, usuarioId, motivo.Trim(), reintegrarStock, cajaSesionDevolucionId);
        }

        private static decimal Redondear(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

        // El logo sólo se toma si la ruta configurada es un PNG existente; LogoRaster lo genera la impresora.
        private string LogoBase64()
        {
            string ruta = _config.Get(ConfigKeys.NegocioLogoPath, "");
            if (string.IsNullOrWhiteSpace(ruta) || !File.Exists(ruta) || !string.Equals(Path.GetExtension(ruta), ".png", StringComparison.OrdinalIgnoreCase)) return null;
            try { return Convert.ToBase64String(File.ReadAllBytes(ruta)); }
            catch (IOException) { return null; }
        }
    }
}
