/*
 * Builds a minimal .xlsx workbook from a sales report. Four sheets are first assembled in memory
 * as lists of row arrays, then written into a ZIP as the package parts a spreadsheet reader needs:
 * content types, relationships, workbook, styles and one worksheet per sheet. Each worksheet is
 * rendered by HojaXml, which picks a cell's style from the runtime type of its value. The style
 * constants must match the order of the cellXfs entries in styles.xml. The sheet position i ties
 * together sheetN.xml, sheetId and rIdN across three parts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using AllaLia.Core.Dtos;

namespace AllaLia.Reports
{
    /// <summary>
    /// Reporte de ventas en XLSX mínimo (SpreadsheetML en un ZIP): hojas Resumen, Ventas, Productos y
    /// Usuarios, textos en línea, importes como números con formato de moneda y fechas como fechas.
    /// </summary>
    public static class XlsxExporter
    {
        // Estilos de celda (cellXfs): 0 normal, 1 moneda, 2 fecha, 3 negrita (encabezados), 4 texto con saltos.
        private const int Moneda = 1, Fecha = 2, Negrita = 3, Ajustado = 4;

        /// <summary>
        /// The file at ruta is replaced, not appended to; rep.Ventas, rep.MasVendidos and
        /// rep.PorUsuario are read to fill the three data sheets.
        /// </summary>
        public static void ExportarReporteVentas(ReporteVentas rep, string moneda, string ruta)
        {
            if (rep == null) throw new ArgumentNullException("rep");
            // Each sheet starts with one header row, which HojaXml renders in bold; only Resumen
            // is complete here, and the other three get their data rows appended below by list
            // position.
            var hojas = new List<Tuple<string, double[], List<object[]>>>
            {
                Hoja("Resumen", new double[] { 24, 16 }, new object[] { "Reporte de ventas", "" },
                    new object[] { "Desde", rep.Desde.Date }, new object[] { "Hasta", rep.Hasta.Date },
                    new object[] { "Número de ventas", rep.NumeroVentas }, new object[] { "Total vendido", rep.TotalVendido },
                    new object[] { "Descuentos", rep.TotalDescuentos }, new object[] { "Utilidad estimada", rep.UtilidadEstimada },
                    new object[] { "Efectivo", rep.TotalEfectivo }, new object[] { "Tarjeta", rep.TotalTarjeta },
                    new object[] { "Transferencia", rep.TotalTransferencia }),
                Hoja("Ventas", new double[] { 18, 17, 18, 60, 13, 13, 12 }, new object[] { "Folio", "Fecha", "Usuario", "Conceptos", "Descuento", "Total", "Estado" }),
                Hoja("Productos", new double[] { 40, 16, 15, 17 }, new object[] { "Producto", "Cantidad vendida", "Importe", "Utilidad estimada" }),
                Hoja("Usuarios", new double[] { 30, 10, 15 }, new object[] { "Usuario", "Ventas", "Total" })
            };
            // hojas[1..3] are addressed by position, so reordering the list above would put data
            // under the wrong headers.
            hojas[1].Item3.AddRange(rep.Ventas.Select(v => new object[] { v.Folio, v.Fecha, v.UsuarioNombre, v.Conceptos, v.Descuento, v.Total, v.Estado }));
            // La cantidad va como double: los decimal se muestran como moneda.
            hojas[2].Item3.AddRange(rep.MasVendidos.Select(p => new object[] { p.Nombre, (double)p.CantidadVendida, p.ImporteTotal, p.UtilidadEstimada }));
            hojas[3].Item3.AddRange(rep.PorUsuario.Select(u => new object[] { u.UsuarioNombre, u.NumeroVentas, u.Total }));

            // Builds the currency number format with the symbol as a quoted literal, e.g. "MXN"
            // gives "MXN"#,##0.00 and shows 1234.5 as MXN1,234.50; null falls back to "$", and
            // quotes are stripped so the symbol cannot close the literal early.
            string formato = "\"" + (moneda ?? "$").Replace("\"", "") + "\"#,##0.00";
            // FileMode.Create truncates an existing file; the archive owns the stream, so
            // disposing it writes the ZIP directory and closes the file.
            using (var zip = new ZipArchive(new FileStream(ruta, FileMode.Create, FileAccess.ReadWrite), ZipArchiveMode.Create))
            {
                // One Override per worksheet, numbered from 1 exactly as the part names written at
                // the end.
                string tipos = string.Concat(hojas.Select((h, i) => "<Override PartName=\"/xl/worksheets/sheet" + (i + 1) + ".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>"));
                Parte(zip, "[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                    + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                    + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
                    + "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>" + tipos + "</Types>");
                // The package root relationship points to the workbook part, which is where
                // readers start.
                Parte(zip, "_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                // sheetId and r:id both use i+1, matching the relationship Ids written into
                // workbook.xml.rels.
                Parte(zip, "xl/workbook.xml", "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets>"
                    + string.Concat(hojas.Select((h, i) => "<sheet name=\"" + h.Item1 + "\" sheetId=\"" + (i + 1) + "\" r:id=\"rId" + (i + 1) + "\"/>")) + "</sheets></workbook>");
                // The styles relationship takes the next free Id, rId5 with four sheets, so it
                // never collides with a sheet's Id.
                Parte(zip, "xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + string.Concat(hojas.Select((h, i) => "<Relationship Id=\"rId" + (i + 1) + "\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet" + (i + 1) + ".xml\"/>"))
                    + "<Relationship Id=\"rId" + (hojas.Count + 1) + "\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/></Relationships>");
                // Custom formats start at 164, above the built-in ids; cellXfs entries 0 to 4 are
                // normal, currency (164), date (165), bold font 1 and wrapped top-aligned, in the
                // order the constants assume.
                Parte(zip, "xl/styles.xml", "<styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">"
                    + "<numFmts count=\"2\"><numFmt numFmtId=\"164\" formatCode=\"" + SecurityElement.Escape(formato) + "\"/><numFmt numFmtId=\"165\" formatCode=\"dd/mm/yyyy hh:mm\"/></numFmts>"
                    + "<fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>"
                    + "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>"
                    + "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>"
                    + "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs><cellXfs count=\"5\">"
                    + "<xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/><xf numFmtId=\"164\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\"/>"
                    + "<xf numFmtId=\"165\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\"/><xf numFmtId=\"0\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/>"
                    + "<xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyAlignment=\"1\"><alignment wrapText=\"1\" vertical=\"top\"/></xf></cellXfs>"
                    + "<cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles></styleSheet>");
                // Worksheets are written last, each to sheet(i+1).xml as referenced above.
                for (int i = 0; i < hojas.Count; i++) Parte(zip, "xl/worksheets/sheet" + (i + 1) + ".xml", HojaXml(hojas[i].Item2, hojas[i].Item3));
            }
        }

        /// <summary>
        /// params rows become a mutable List, so data rows can be added after the header.
        /// </summary>
        private static Tuple<string, double[], List<object[]>> Hoja(string nombre, double[] anchos, params object[][] filas) =>
            Tuple.Create(nombre, anchos, filas.ToList());

        private static void Parte(ZipArchive zip, string nombre, string xml)
        {
            // UTF8Encoding(false) writes no byte-order mark before the declaration; disposing the
            // writer closes the entry, which must happen before the archive can create the next
            // one.
            using (var w = new StreamWriter(zip.CreateEntry(nombre).Open(), new UTF8Encoding(false)))
                w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n" + xml);
        }

        // La primera fila va en negrita; string como texto en línea, decimal como moneda, DateTime como fecha.
        private static string HojaXml(double[] anchos, List<object[]> filas)
        {
            // cols must come before sheetData in a worksheet; widths are in character units.
            var sb = new StringBuilder("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><cols>");
            // InvariantCulture keeps a decimal point in widths such as 17.5 whatever the machine's
            // culture.
            for (int c = 0; c < anchos.Length; c++)
                sb.AppendFormat(CultureInfo.InvariantCulture, "<col min=\"{0}\" max=\"{0}\" width=\"{1}\" customWidth=\"1\"/>", c + 1, anchos[c]);
            sb.Append("</cols><sheetData>");
            for (int r = 0; r < filas.Count; r++)
            {
                // Row and cell references are 1-based while r is 0-based.
                sb.Append("<row r=\"" + (r + 1) + "\">");
                for (int c = 0; c < filas[r].Length; c++)
                {
                    object v = filas[r][c];
                    // Each sheet has at most seven columns, so a single letter A to G names every
                    // column; e.g. c = 3 and r = 0 give "D1".
                    string celda = "<c r=\"" + (char)('A' + c) + (r + 1) + "\"";
                    // decimal gets the currency style and DateTime the date style as an OLE
                    // Automation serial (days plus fraction of a day, so 18:00 adds 0.75); int and
                    // double stay plain numbers. All are written with the invariant decimal point.
                    if (v is decimal m) sb.Append(celda + " s=\"" + Moneda + "\"><v>" + m.ToString(CultureInfo.InvariantCulture) + "</v></c>");
                    else if (v is DateTime f) sb.Append(celda + " s=\"" + Fecha + "\"><v>" + f.ToOADate().ToString("R", CultureInfo.InvariantCulture) + "</v></c>");
                    else if (v is int || v is double) sb.Append(celda + "><v>" + Convert.ToString(v, CultureInfo.InvariantCulture) + "</v></c>");
                    else
                    {
                        // Any other value, including null and strings, becomes inline text; null
                        // ends up as an empty text cell.
                        string s = Convert.ToString(v) ?? "";
                        // The first row is bold even when its text has line breaks; later text
                        // containing "\n" gets the wrap style so breaks show.
                        int estilo = r == 0 ? Negrita : s.Contains("\n") ? Ajustado : 0;
                        // xml:space="preserve" keeps leading spaces and line breaks, and Escape
                        // turns &, <, >, quotes and apostrophes into entities.
                        sb.Append(celda + (estilo > 0 ? " s=\"" + estilo + "\"" : "") + " t=\"inlineStr\"><is><t xml:space=\"preserve\">" + SecurityElement.Escape(s) + "</t></is></c>");
                    }
                }
                sb.Append("</row>");
            }
            return sb.Append("</sheetData></worksheet>").ToString();
        }
    }
}
