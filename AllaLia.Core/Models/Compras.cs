/*
 * Purchase records and shared receiving drafts. A Compra owns its DetalleCompra lines, and a
 * RecepcionCompartida owns LineaRecepcion lines together with a revision counter and an optional
 * link to a purchase. Stored totals sit beside computed ones: DetalleCompra.Subtotal and
 * Compra.Total are set by callers, while LineaRecepcion computes its Subtotal.
 */
using System;
using System.Collections.Generic;

namespace AllaLia.Core.Models
{
    public class Compra
    {
        public int Id { get; set; }
        public int? ProveedorId { get; set; }
        public string ProveedorNombre { get; set; }
        public DateTime Fecha { get; set; }
        /// <summary>
        /// Stored value; it is not summed from Detalles here.
        /// </summary>
        public decimal Total { get; set; }
        public int UsuarioId { get; set; }
        public string UsuarioNombre { get; set; }
        public string Nota { get; set; }
        public List<DetalleCompra> Detalles { get; set; } = new List<DetalleCompra>();
    }

    public class DetalleCompra
    {
        public int Id { get; set; }
        public int CompraId { get; set; }
        public int ProductoId { get; set; }
        public string ProductoNombre { get; set; }
        public decimal Cantidad { get; set; }
        public decimal CostoUnitario { get; set; }
        /// <summary>
        /// Stored value, unlike LineaRecepcion.Subtotal, which is computed.
        /// </summary>
        public decimal Subtotal { get; set; }
    }

    /// <summary>Operación de red ya aplicada; su Id evita aplicarla dos veces.</summary>
    public class OperacionRed
    {
        public string Id { get; set; }
        public string Equipo { get; set; }
        public int UsuarioId { get; set; }
        public string Accion { get; set; }
        public string Contenido { get; set; }
    }

    public class RecepcionCompartida
    {
        public int Id { get; set; }
        public int ProveedorId { get; set; }
        public string Proveedor { get; set; }
        public string Folio { get; set; }
        /// <summary>
        /// Integer counter; nothing in this class changes it.
        /// </summary>
        public int Revision { get; set; }
        /// <summary>
        /// Null while no purchase is linked.
        /// </summary>
        public int? CompraId { get; set; }
        public List<LineaRecepcion> Lineas { get; set; } = new List<LineaRecepcion>();
    }

    public class LineaRecepcion
    {
        public int ProductoId { get; set; }
        public string Nombre { get; set; }
        public string Unidad { get; set; }
        public bool Activo { get; set; }
        public decimal Cantidad { get; set; }
        /// <summary>
        /// For the computed Subtotal: 4 units at 12.50 give 50.00.
        /// </summary>
        public decimal CostoUnitario { get; set; }
        /// <summary>Ninguna consulta lo carga: siempre es Cantidad × CostoUnitario.</summary>
        public decimal Subtotal => Cantidad * CostoUnitario;
    }
}
