/*
 * Writes a sales report as a CSV file with four blocks: summary label/value pairs, the sales
 * table, the best sellers and the totals per user, separated by blank rows. All rows are first
 * collected as string sequences. Each field then passes through Campo, and the file is written in
 * one pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using AllaLia.Core.Dtos;

namespace AllaLia.Reports
{
    /// <summary>
    /// Reporte de ventas en CSV (RFC 4180): UTF-8 con BOM para que Excel muestre los acentos, comas,
    /// comillas donde hacen falta y números con punto decimal. Bloques separados por un renglón vacío.
    /// </summary>
    public static class CsvExporter
    {
        public static void ExportarReporteVentas(ReporteVentas rep, string ruta)
        {
            if (rep == null) throw new ArgumentNullException("rep");
            // Amounts use two decimals and invariant culture, so 1234.5 becomes "1234.50" with no
            // thousands separator to clash with the commas.
            string D(decimal v) => v.ToString("0.00", CultureInfo.InvariantCulture);
            var filas = new List<IEnumerable<string>>
            {
                new[] { "Resumen" },
                new[] { "Desde", rep.Desde.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
                new[] { "Hasta", rep.Hasta.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
                new[] { "Número de ventas", rep.NumeroVentas.ToString(CultureInfo.InvariantCulture) },
                new[] { "Total vendido", D(rep.TotalVendido) },
                new[] { "Descuentos", D(rep.TotalDescuentos) },
                new[] { "Utilidad estimada", D(rep.UtilidadEstimada) },
                new[] { "Efectivo", D(rep.TotalEfectivo) },
                new[] { "Tarjeta", D(rep.TotalTarjeta) },
                new[] { "Transferencia", D(rep.TotalTransferencia) },
                new string[0],
                new[] { "Folio", "Fecha", "Usuario", "Conceptos", "Descuento", "Total", "Estado" }
            };
            filas.AddRange(rep.Ventas.Select(v => new[] { v.Folio, v.Fecha.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), v.UsuarioNombre, v.Conceptos, D(v.Descuento), D(v.Total), v.Estado }));
            // An empty row joins to an empty string, which produces the blank line between blocks.
            filas.Add(new string[0]);
            filas.Add(new[] { "Producto", "Cantidad vendida", "Importe", "Utilidad estimada" });
            filas.AddRange(rep.MasVendidos.Select(p => new[] { p.Nombre, Formato.Cantidad(p.CantidadVendida), D(p.ImporteTotal), D(p.UtilidadEstimada) }));
            filas.Add(new string[0]);
            filas.Add(new[] { "Usuario", "Ventas", "Total" });
            filas.AddRange(rep.PorUsuario.Select(u => new[] { u.UsuarioNombre, u.NumeroVentas.ToString(CultureInfo.InvariantCulture), D(u.Total) }));

            // Overwrites any existing file; every row ends in CRLF, as RFC 4180 uses.
            using (var w = new StreamWriter(ruta, false, new UTF8Encoding(true)))
                foreach (var f in filas) w.Write(string.Join(",", f.Select(Campo)) + "\r\n");
        }

        // Entre comillas si lleva coma, comillas o salto de línea; las comillas internas se duplican.
        private static string Campo(string s)
        {
            // Null becomes an empty field. Example: a,"b" is written as "a,""b""".
            s = s ?? "";
            return s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        }
    }
}
