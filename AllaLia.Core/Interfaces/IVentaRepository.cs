using System;
using System.Collections.Generic;
using AllaLia.Core.Dtos;
using AllaLia.Core.Models;

namespace AllaLia.Core.Interfaces
{
    public interface IVentaRepository
    {
        /// <summary>Registra la venta atómicamente y devuelve el resultado con Id y Folio.</summary>
        Venta Registrar(Venta venta);
        Venta ObtenerPorId(int id);

        /// <summary>Cancela una venta, reintegra stock y opcionalmente resta el efectivo de la caja abierta.</summary>
        DevolucionResultado Cancelar(int ventaId, int usuarioId, string motivo,
            bool reintegrarStock, int? cajaSesionDevolucionId);

        /// <summary>
        /// topProductos limits how many products the report ranks.
        /// </summary>
        ReporteVentas GenerarReporte(DateTime desde, DateTime hasta, int topProductos);

        /// <summary>Agregados del negocio: periodo, mes actual y últimos 6 meses en una sola consulta.</summary>
        ResumenNegocio GenerarResumenNegocio(DateTime desde, DateTime hasta, DateTime refMes);

        /// <summary>
        /// Returns summary rows, not full Venta objects. Load one by Id with ObtenerPorId for its
        /// details.
        /// </summary>
        List<VentaResumen> ListarTickets(DateTime desde, DateTime hasta);
    }
}
