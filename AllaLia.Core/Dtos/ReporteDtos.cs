/*
 * Plain data shapes for sales reports: a report for a date range with its sale list, best sellers
 * and per-user totals, and a business summary with per-weekday totals and a month-over-month
 * comparison. None of these classes compute anything; every figure is set by whoever builds the
 * report. The list properties start as empty lists, so a builder can add items without checking
 * for null.
 */
using System;
using System.Collections.Generic;

namespace AllaLia.Core.Dtos
{
    /// <summary>
    /// One sale row in a report listing. Conceptos stays null until the loader named in its note
    /// fills it.
    /// </summary>
    public class VentaResumen
    {
        public int Id { get; set; }
        public string Folio { get; set; }
        public DateTime Fecha { get; set; }
        public string UsuarioNombre { get; set; }
        public decimal Descuento { get; set; }
        public decimal Total { get; set; }
        public string Estado { get; set; }
        /// <summary>Lo llena ConceptosVentaReporte.Cargar.</summary>
        public string Conceptos { get; set; }
    }

    /// <summary>
    /// Report for the range Desde to Hasta. NumeroVentas and the money totals are stored values and
    /// are not summed from Ventas here.
    /// </summary>
    public class ReporteVentas
    {
        public DateTime Desde { get; set; }
        public DateTime Hasta { get; set; }
        public List<VentaResumen> Ventas { get; set; } = new List<VentaResumen>();
        public List<ProductoVendido> MasVendidos { get; set; } = new List<ProductoVendido>();
        public List<VentaPorUsuario> PorUsuario { get; set; } = new List<VentaPorUsuario>();
        public int NumeroVentas { get; set; }
        public decimal TotalVendido { get; set; }
        public decimal TotalDescuentos { get; set; }
        public decimal UtilidadEstimada { get; set; }
        /// <summary>
        /// The three payment-method totals are independent fields, and nothing here makes them add
        /// up to TotalVendido.
        /// </summary>
        public decimal TotalEfectivo { get; set; }
        public decimal TotalTarjeta { get; set; }
        public decimal TotalTransferencia { get; set; }
    }

    public class ProductoVendido
    {
        public string Nombre { get; set; }
        public decimal CantidadVendida { get; set; }
        public decimal ImporteTotal { get; set; }
        public decimal UtilidadEstimada { get; set; }
    }

    public class VentaPorUsuario
    {
        public string UsuarioNombre { get; set; }
        public int NumeroVentas { get; set; }
        public decimal Total { get; set; }
    }

    public class VentaPorDiaSemana
    {
        public string Nombre { get; set; }
        public int NumeroVentas { get; set; }
        public decimal Total { get; set; }
    }

    /// <summary>
    /// Business summary. TicketPromedio, MargenPorcentaje and VariacionPorcentaje are stored as
    /// given, and nothing in this class derives them from the other fields.
    /// </summary>
    public class ResumenNegocio
    {
        public int NumeroVentas { get; set; }
        public decimal UtilidadEstimada { get; set; }
        public decimal TicketPromedio { get; set; }
        public decimal MargenPorcentaje { get; set; }
        public string ProductoEstrella { get; set; }
        public decimal ProductoEstrellaCantidad { get; set; }
        public decimal ProductoEstrellaImporte { get; set; }
        public string MejorDiaNombre { get; set; }
        public decimal MejorDiaTotal { get; set; }
        public decimal VariacionPorcentaje { get; set; }
        public string MesActualNombre { get; set; }
        public decimal MesActualTotal { get; set; }
        public string MesAnteriorNombre { get; set; }
        public decimal MesAnteriorTotal { get; set; }
        public List<VentaPorDiaSemana> PorDiaSemana { get; set; } = new List<VentaPorDiaSemana>();
    }
}
