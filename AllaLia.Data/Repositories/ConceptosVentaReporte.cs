/*
 * Fills each sales summary's Conceptos text with the lines sold in that sale. Cargar runs one
 * query for all completed sales in the date range, groups the rows by sale id, and joins each
 * group's formatted lines with newlines. Each summary then takes the text found under its Id.
 * Texto formats one row, and Fila is the shape Dapper maps rows into.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Dapper;
using AllaLia.Core.Dtos;

namespace AllaLia.Data.Repositories
{
    internal static class ConceptosVentaReporte
    {
        public static void Cargar(IDbConnection connection, DateTime desde, DateTime hasta, IList<VentaResumen> ventas)
        {
            // A null or empty list returns before any query runs.
            if (ventas == null || ventas.Count == 0) return;

            // Rows cover the whole range, not just the ids in ventas; extra groups are ignored.
            // Ordering by venta_id, d.id keeps each sale's lines in insertion order.
            var filas = connection.Query<Fila>(
                @"SELECT d.venta_id AS VentaId, d.descripcion AS Descripcion,
                         CAST(d.cantidad AS REAL) AS Cantidad,
                         CAST(d.precio_unitario AS REAL) AS Precio,
                         CAST(d.subtotal AS REAL) AS Importe
                  FROM detalle_ventas d
                  JOIN ventas v ON v.id=d.venta_id
                  WHERE v.estado='completada' AND v.fecha BETWEEN @desde AND @hasta
                  ORDER BY d.venta_id,d.id", new { desde, hasta });
            var porVenta = filas.GroupBy(x => x.VentaId)
                .ToDictionary(g => g.Key, g => string.Join("\n", g.Select(Texto)));
            foreach (var venta in ventas)
            {
                string conceptos;
                // Sales with no completed lines in the range get the fixed placeholder text.
                venta.Conceptos = porVenta.TryGetValue(venta.Id, out conceptos) ? conceptos : "Sin conceptos registrados";
            }
        }

        private static string Texto(Fila fila)
        {
            var desc = string.IsNullOrWhiteSpace(fila.Descripcion) ? "Concepto sin descripción registrada" : fila.Descripcion;
            // Quantity 2, price 15.5, amount 31 gives "2 × desc · 15.50 = 31.00" with dot
            // decimals; separators follow the current culture and 0.### drops trailing zeros.
            return string.Format(CultureInfo.CurrentCulture,
                "{0:0.###} × {1} · {2:N2} = {3:N2}", fila.Cantidad, desc, fila.Precio, fila.Importe);
        }

        private sealed class Fila
        {
            public int VentaId { get; set; }
            public string Descripcion { get; set; }
            public decimal Cantidad { get; set; }
            public decimal Precio { get; set; }
            public decimal Importe { get; set; }
        }
    }
}
