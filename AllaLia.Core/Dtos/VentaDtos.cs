/*
 * Data that moves through a sale: cart lines with their prices and a stock snapshot, payment
 * entries, sale totals, everything printed on a ticket, a refund split by payment method, and the
 * result of a scan. Only VentaLinea computes a value, its Importe; every other member is a holder
 * filled by callers. TicketData reuses the saved DetalleVenta and PagoInput types, so a ticket is
 * built from a stored sale rather than from cart lines.
 */
using System;
using System.Collections.Generic;
using AllaLia.Core.Enums;
using AllaLia.Core.Models;

namespace AllaLia.Core.Dtos
{
    /// <summary>Partida del carrito: producto, servicio o producto común (ProductoId 0).</summary>
    public class VentaLinea
    {
        public int ProductoId { get; set; }
        public string CodigoBarras { get; set; }
        public string Nombre { get; set; }
        public string Unidad { get; set; }
        public decimal PrecioUnitario { get; set; }
        public decimal PrecioNormal { get; set; }
        /// <summary>
        /// Null when the product has no wholesale price; the same nullable shape as
        /// Producto.PrecioMayoreo.
        /// </summary>
        public decimal? PrecioMayoreo { get; set; }
        public bool Mayoreo { get; set; }
        public bool EsPromocion { get; set; }
        public decimal Descuento { get; set; }
        public decimal Cantidad { get; set; }
        public string ImagenPath { get; set; }
        /// <summary>
        /// Snapshot values copied from the product when the line was added, kept with the line.
        /// </summary>
        public DateTime ProductoFechaModificacion { get; set; }
        public decimal ExistenciaDisponible { get; set; }
        /// <summary>
        /// Line amount after its own discount, for example 12.50 × 3 − 2.50 = 35.00.
        /// </summary>
        public decimal Importe => PrecioUnitario * Cantidad - Descuento;
    }

    public class PagoInput
    {
        /// <summary>
        /// Sets both values at creation; the properties stay settable afterwards.
        /// </summary>
        public PagoInput(MetodoPago metodo, decimal monto)
        {
            Metodo = metodo;
            Monto = monto;
        }

        public MetodoPago Metodo { get; set; }
        public decimal Monto { get; set; }
    }

    public class TotalesVenta
    {
        public decimal Subtotal { get; set; }
        public decimal Descuento { get; set; }
        public decimal Impuesto { get; set; }
        public decimal Total { get; set; }
    }

    public class TicketData
    {
        public string NegocioNombre { get; set; }
        public string Sucursal { get; set; }
        public string Direccion { get; set; }
        public string Telefono { get; set; }
        public string Rfc { get; set; }
        /// <summary>
        /// Ticket paper width in millimetres, 58 unless it is set.
        /// </summary>
        public int AnchoMm { get; set; } = 58;
        /// <summary>Logo en PNG codificado en base64, para la vista previa.</summary>
        public string LogoPng { get; set; }
        /// <summary>Logo ya rasterizado (ESC/POS GS v 0) para el ancho del ticket.</summary>
        public byte[] LogoRaster { get; set; }
        public string Folio { get; set; }
        public DateTime Fecha { get; set; }
        public string Cajero { get; set; }
        /// <summary>
        /// Ticket lines use the stored sale detail type, not VentaLinea.
        /// </summary>
        public List<DetalleVenta> Lineas { get; set; } = new List<DetalleVenta>();
        public decimal Subtotal { get; set; }
        public decimal Descuento { get; set; }
        public decimal Impuesto { get; set; }
        public decimal Total { get; set; }
        public List<PagoInput> Pagos { get; set; } = new List<PagoInput>();
        public decimal EfectivoRecibido { get; set; }
        public decimal Cambio { get; set; }
        /// <summary>
        /// Currency symbol, "$" unless it is set.
        /// </summary>
        public string Moneda { get; set; } = "$";
        public bool Cancelada { get; set; }
        public string Mensaje { get; set; }
    }

    /// <summary>
    /// Amount to give back for each payment method.
    /// </summary>
    public class DevolucionResultado
    {
        public decimal Efectivo { get; set; }
        public decimal Tarjeta { get; set; }
        public decimal Transferencia { get; set; }
    }

    public class EscaneoResultado
    {
        public Producto Producto { get; set; }
    }
}
