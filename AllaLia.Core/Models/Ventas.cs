/*
 * Sale-side entities: a Venta with its detail lines and payments, held carts (Pendiente), cash
 * sessions, cash movements and the end-of-session count (CorteCaja). CajaRepository reads and
 * writes CajaSesion, MovimientoCaja and CorteCaja. Its cash-cut queries depend on the fields
 * Venta.CajaSesionId, Venta.Estado, Venta.Cambio and the payment method strings.
 */
using System;
using System.Collections.Generic;
using AllaLia.Core.Dtos;

namespace AllaLia.Core.Models
{
    public class Venta
    {
        public int Id { get; set; }
        /// <summary>Folio completo tal como se imprime, p. ej. "Folio 000000001".</summary>
        public string Folio { get; set; }
        public DateTime Fecha { get; set; }
        public int UsuarioId { get; set; }
        public string UsuarioNombre { get; set; }
        /// <summary>
        /// CajaRepository.CalcularCorte groups sales by this session Id.
        /// </summary>
        public int? CajaSesionId { get; set; }
        /// <summary>Orden de lavado que se cobra con esta venta (no se guarda en ventas: la marca la orden).</summary>
        public int? OrdenLavadoId { get; set; }
        public decimal Subtotal { get; set; }
        public decimal Descuento { get; set; }
        public decimal Impuesto { get; set; }
        public decimal Total { get; set; }
        /// <summary>Cambio entregado; los pagos en efectivo se guardan tal como se recibieron.</summary>
        public decimal Cambio { get; set; }
        /// <summary>
        /// CajaRepository counts only 'completada' sales in the sale count, the sale total and the
        /// card and transfer totals.
        /// </summary>
        public string Estado { get; set; }
        public List<DetalleVenta> Detalles { get; set; } = new List<DetalleVenta>();
        /// <summary>
        /// Reuses PagoInput, so a payment is a method plus an amount.
        /// </summary>
        public List<PagoInput> Pagos { get; set; } = new List<PagoInput>();
    }

    public class DetalleVenta
    {
        /// <summary>Null para servicios y productos comunes, que no mueven inventario.</summary>
        public int? ProductoId { get; set; }
        public string Descripcion { get; set; }
        public decimal Cantidad { get; set; }
        public decimal PrecioUnitario { get; set; }
        public decimal Descuento { get; set; }
        public decimal Subtotal { get; set; }
        public decimal CostoUnitario { get; set; }
    }

    public class Pendiente
    {
        public int Id { get; set; }
        public int Numero { get; set; }
        public int UsuarioId { get; set; }
        public string UsuarioNombre { get; set; }
        public DateTime Fecha { get; set; }
        public string Etiqueta { get; set; }
        public decimal DescuentoGeneral { get; set; }
        public int Partidas { get; set; }
        public decimal Total { get; set; }
        /// <summary>
        /// A held sale keeps full cart lines, prices and stock snapshot included. Partidas and
        /// Total are stored and are not derived from Lineas here.
        /// </summary>
        public List<VentaLinea> Lineas { get; set; } = new List<VentaLinea>();
    }

    public class CajaSesion
    {
        public int Id { get; set; }
        public string UsuarioNombre { get; set; }
        public DateTime FechaApertura { get; set; }
        /// <summary>
        /// Starting cash, the first term of EfectivoEsperado in CalcularCorte.
        /// </summary>
        public decimal MontoInicial { get; set; }
    }

    /// <summary>Entrada, salida o devolución de efectivo en una sesión de caja.</summary>
    public class MovimientoCaja
    {
        public int CajaSesionId { get; set; }
        public int UsuarioId { get; set; }
        /// <summary>
        /// CalcularCorte sums 'entrada', 'salida' and 'devolucion' separately, and it ignores any
        /// other value.
        /// </summary>
        public string Tipo { get; set; }
        public decimal Monto { get; set; }
        public string Motivo { get; set; }
        public DateTime Fecha { get; set; }
    }

    public class CorteCaja
    {
        public int Id { get; set; }
        public int CajaSesionId { get; set; }
        public int UsuarioId { get; set; }
        /// <summary>
        /// Filled by the users join in ListarCortes; Cerrar does not store it.
        /// </summary>
        public string UsuarioNombre { get; set; }
        public DateTime FechaApertura { get; set; }
        public DateTime Fecha { get; set; }
        public decimal MontoInicial { get; set; }
        public int NumeroVentas { get; set; }
        public decimal TotalVentas { get; set; }
        /// <summary>Ventas en efectivo ya sin el cambio entregado.</summary>
        public decimal TotalEfectivo { get; set; }
        public decimal TotalTarjeta { get; set; }
        public decimal TotalTransferencia { get; set; }
        public decimal TotalEntradas { get; set; }
        public decimal TotalSalidas { get; set; }
        public decimal TotalDevoluciones { get; set; }
        /// <summary>
        /// Computed by CalcularCorte. EfectivoReal, Diferencia and Notas are written by Cerrar
        /// exactly as the caller set them.
        /// </summary>
        public decimal EfectivoEsperado { get; set; }
        public decimal EfectivoReal { get; set; }
        public decimal Diferencia { get; set; }
        public string Notas { get; set; }
    }
}
