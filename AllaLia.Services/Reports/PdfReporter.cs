/*
 * Builds a multi-page letter-size PDF of the sales report by writing PDF syntax directly.
 * GenerarReporteVentas drives a Paginas object, which keeps one content stream per page and a
 * shared vertical position. It adds a title block, a two-column summary and three tables whose
 * rows move to a new page when they don't fit. Medir estimates text width from the Helvetica table
 * so values can be right-aligned. Escribir must come last: it adds page footers, numbers the
 * objects and writes the cross-reference table with byte offsets.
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
    /// Reporte de ventas en PDF 1.4 escrito a mano: tamaño carta, Helvetica base-14 con WinAnsiEncoding
    /// (acentos, ñ, × y · incluidos), tantas páginas como haga falta.
    /// </summary>
    public static class PdfReporter
    {
        /// <summary>
        /// In points: 612 by 792 is US Letter at 72 points per inch, with a 36-point margin. The y
        /// axis grows upward from the bottom.
        /// </summary>
        private const float Ancho = 612, Alto = 792, Margen = 36;
        /// <summary>
        /// Every byte written uses code page 1252, so stream lengths and xref offsets are counted
        /// in the same encoding the fonts declare.
        /// </summary>
        private static readonly Encoding Ansi = Encoding.GetEncoding(1252);
        // Anchos de Helvetica (milésimas de em) para los caracteres 32..126.
        private static readonly short[] Anchos = {
            278,278,355,556,556,889,667,191,333,333,389,584,278,333,278,278,556,556,556,556,556,556,556,556,556,556,
            278,278,584,584,584,556,1015,667,667,722,722,667,611,778,722,278,500,667,556,833,722,778,667,778,722,667,
            611,722,667,944,667,667,611,278,278,278,469,556,333,556,556,500,556,556,278,556,556,222,222,500,222,833,
            556,556,556,556,333,500,278,556,500,722,500,500,500,334,260,334,584 };

        public static void GenerarReporteVentas(ReporteVentas rep, string negocio, string moneda, string ruta)
        {
            if (rep == null) throw new ArgumentNullException("rep");
            string M(decimal v) => Formato.Dinero(v, moneda);
            var p = new Paginas();
            p.Texto(Margen, "Reporte de ventas", 16, true);
            p.Renglon(20);
            if (!string.IsNullOrWhiteSpace(negocio)) { p.Texto(Margen, negocio.Trim(), 11, false); p.Renglon(15); }
            p.Texto(Margen, "Periodo: del " + rep.Desde.ToString("dd/MM/yyyy") + " al " + rep.Hasta.ToString("dd/MM/yyyy")
                + "    Generado: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"), 9, false);
            p.Renglon(22);

            p.Titulo("Resumen");
            var resumen = new[] {
                new[] { "Número de ventas", rep.NumeroVentas.ToString(CultureInfo.InvariantCulture), "Efectivo", M(rep.TotalEfectivo) },
                new[] { "Total vendido", M(rep.TotalVendido), "Tarjeta", M(rep.TotalTarjeta) },
                new[] { "Descuentos", M(rep.TotalDescuentos), "Transferencia", M(rep.TotalTransferencia) },
                new[] { "Utilidad estimada", M(rep.UtilidadEstimada), "", "" } };
            // Each summary row puts a label at the margin with its value right-aligned at 266. It
            // puts a second label at 326 with its value right-aligned at 556, the right margin
            // (612 − 36).
            foreach (var f in resumen)
            {
                p.Espacio(13);
                p.Texto(Margen, f[0], 9, false); p.Derecha(Margen + 230, f[1], 9, true);
                p.Texto(Margen + 290, f[2], 9, false); p.Derecha(Margen + 520, f[3], 9, true);
                p.Renglon(13);
            }
            p.Renglon(10);

            p.Titulo("Ventas");
            // Column widths add up to 540, the page width minus both margins. The number after the
            // widths is the first right-aligned column, here Descuento.
            p.Tabla(new[] { "Folio", "Fecha", "Usuario", "Conceptos", "Descuento", "Total" }, new float[] { 72, 70, 74, 204, 60, 60 }, 4,
                rep.Ventas.Select(v => new[] { v.Folio, v.Fecha.ToString("dd/MM/yyyy HH:mm"), v.UsuarioNombre, v.Conceptos, M(v.Descuento), M(v.Total) }));
            p.Titulo("Productos más vendidos");
            p.Tabla(new[] { "Producto", "Cantidad", "Importe", "Utilidad estimada" }, new float[] { 270, 80, 95, 95 }, 1,
                rep.MasVendidos.Select(x => new[] { x.Nombre, Formato.Cantidad(x.CantidadVendida), M(x.ImporteTotal), M(x.UtilidadEstimada) }));
            p.Titulo("Ventas por usuario");
            p.Tabla(new[] { "Usuario", "Ventas", "Total" }, new float[] { 300, 110, 130 }, 1,
                rep.PorUsuario.Select(u => new[] { u.UsuarioNombre, u.NumeroVentas.ToString(CultureInfo.InvariantCulture), M(u.Total) }));
            p.Escribir(ruta);
        }

        private static float Medir(string s, float tam, bool negrita)
        {
            float total = 0;
            foreach (char c in s ?? "")
            {
                // Acentuadas y ñ miden como su letra base; el resto fuera de ASCII, como un dígito.
                char b = c < 127 ? c : c.ToString().Normalize(NormalizationForm.FormD)[0];
                // Index b − 32 maps the space to the first entry. Characters below 32, or still
                // outside ASCII after normalization, take 556.
                total += b >= 32 && b < 127 ? Anchos[b - 32] : 556;
            }
            // Widths are thousandths of the font size, and bold is approximated as 6% wider.
            // Example: "1000" at 8 points measures 4 × 556 × 8 / 1000 ≈ 17.8 points.
            return total * tam / 1000 * (negrita ? 1.06f : 1f);
        }

        /// <summary>Páginas en construcción: contenido de cada una y posición vertical actual.</summary>
        private sealed class Paginas
        {
            /// <summary>
            /// One builder per page, and only the last one is written to. _y is the baseline for
            /// the next text on that page.
            /// </summary>
            private readonly List<StringBuilder> _paginas = new List<StringBuilder>();
            private float _y;

            public Paginas() { Nueva(); }

            private StringBuilder Actual => _paginas[_paginas.Count - 1];

            /// <summary>
            /// A new page starts 12 points below the top margin, at y = 744.
            /// </summary>
            private void Nueva() { _paginas.Add(new StringBuilder()); _y = Alto - Margen - 12; }

            /// <summary>
            /// Only lowers the baseline; page breaks are decided by Espacio.
            /// </summary>
            public void Renglon(float alto) { _y -= alto; }

            /// <summary>Pasa a otra página si no caben alto puntos más (deja sitio al pie).</summary>
            public bool Espacio(float alto)
            {
                // The lower limit is y = 56, 20 points above the margin, which leaves room for the
                // footer drawn at y = 26. Returns true when a new page was started so callers can
                // repeat headers.
                if (_y - alto >= Margen + 20) return false;
                Nueva();
                return true;
            }

            public void Texto(float x, string s, float tam, bool negrita)
            {
                // Lo que no existe en WinAnsi sale como '?' al codificar la página.
                string esc = (s ?? "").Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)").Replace("\r", "").Replace("\n", " ");
                // Backslashes and parentheses are escaped because they delimit PDF literal
                // strings. Line breaks become spaces because one Tj draws a single line. F1 is
                // regular and F2 bold, as registered in every page's resources, and each call is
                // its own BT/ET block at absolute coordinates.
                Actual.AppendFormat(CultureInfo.InvariantCulture, "BT /{0} {1} Tf {2:0.##} {3:0.##} Td ({4}) Tj ET\n", negrita ? "F2" : "F1", tam, x, _y, esc);
            }

            /// <summary>
            /// x is the right edge, so the text starts its measured width to the left of it.
            /// </summary>
            public void Derecha(float x, string s, float tam, bool negrita) => Texto(x - Medir(s, tam, negrita), s, tam, negrita);

            /// <summary>
            /// Horizontal rule from margin to margin, 3 points below the current baseline.
            /// </summary>
            private void Raya(float grosor) =>
                Actual.AppendFormat(CultureInfo.InvariantCulture, "{0} w {1} {2:0.##} m {3} {2:0.##} l S\n", grosor, Margen, _y - 3, Ancho - Margen);

            public void Titulo(string s)
            {
                // Starts a new page if less than 50 points remain, so a title isn't left at the
                // bottom with no rows under it.
                Espacio(50);
                Texto(Margen, s, 12, true);
                Renglon(18);
            }

            /// <summary>Tabla con encabezado (repetido en cada página); las columnas desde derechaDesde van a la derecha.</summary>
            public void Tabla(string[] encabezado, float[] anchos, int derechaDesde, IEnumerable<string[]> filas)
            {
                const float tam = 8, interlinea = 10;
                void Encabezado()
                {
                    float x = Margen;
                    for (int i = 0; i < encabezado.Length; x += anchos[i], i++)
                        if (i >= derechaDesde) Derecha(x + anchos[i] - 2, encabezado[i], tam, true); else Texto(x, encabezado[i], tam, true);
                    Raya(0.8f);
                    Renglon(14);
                }
                Encabezado();
                bool alguna = false;
                foreach (string[] f in filas)
                {
                    alguna = true;
                    // Left-aligned cells are word-wrapped to the column width minus 6 points;
                    // right-aligned cells stay on one line. The tallest cell sets the row height.
                    var celdas = f.Select((c, i) => i >= derechaDesde ? new List<string> { c ?? "" } : Formato.Partir(c, t => Medir(t, tam, false) <= anchos[i] - 6)).ToList();
                    int lineas = celdas.Max(c => c.Count);
                    // A row that doesn't fit moves to a new page, and the header is drawn again
                    // there.
                    if (Espacio(lineas * interlinea + 4)) Encabezado();
                    float x = Margen;
                    for (int i = 0; i < celdas.Count; x += anchos[i], i++)
                        for (int k = 0; k < celdas[i].Count; k++)
                        {
                            // The baseline is lowered for the k-th wrapped line and then restored,
                            // so every column of the row starts at the same y.
                            _y -= k * interlinea;
                            if (i >= derechaDesde) Derecha(x + anchos[i] - 2, celdas[i][k], tam, false); else Texto(x, celdas[i][k], tam, false);
                            _y += k * interlinea;
                        }
                    // Moves down to the row's last line, draws the thin rule under it and leaves
                    // 14 points before the next row.
                    Renglon((lineas - 1) * interlinea);
                    Raya(0.2f);
                    Renglon(interlinea + 4);
                }
                // A table with no rows prints a notice instead.
                if (!alguna) { Texto(Margen, "Sin registros en el periodo.", tam, false); Renglon(interlinea + 4); }
                Renglon(12);
            }

            /// <summary>Escribe el archivo: catálogo, páginas, fuentes, contenidos y tabla xref con sus desplazamientos.</summary>
            public void Escribir(string ruta)
            {
                // Objects are numbered 1 catalog, 2 page tree, 3 regular font, 4 bold font. For
                // page i (from 0), the page object is 5 + 2i and its content is 6 + 2i, so two
                // pages give Kids [5 0 R 7 0 R].
                int n = _paginas.Count;
                var objetos = new List<byte[]>
                {
                    Ansi.GetBytes("<< /Type /Catalog /Pages 2 0 R >>"),
                    Ansi.GetBytes("<< /Type /Pages /Count " + n + " /Kids [" + string.Join(" ", Enumerable.Range(0, n).Select(i => (5 + 2 * i) + " 0 R")) + "] >>"),
                    Ansi.GetBytes("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"),
                    Ansi.GetBytes("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>")
                };
                for (int i = 0; i < n; i++)
                {
                    // The footer is added only now, when the total page count n is known.
                    _paginas[i].AppendFormat(CultureInfo.InvariantCulture, "BT /F1 8 Tf {0} {1} Td (Página {2} de {3}) Tj ET\n", Ancho - Margen - 50, Margen - 10, i + 1, n);
                    // /Length must be the byte count of the encoded content, so the content is
                    // encoded before the stream dictionary is built.
                    byte[] contenido = Ansi.GetBytes(_paginas[i].ToString());
                    objetos.Add(Ansi.GetBytes("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + Ancho + " " + Alto + "] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents " + (6 + 2 * i) + " 0 R >>"));
                    objetos.Add(Ansi.GetBytes("<< /Length " + contenido.Length + " >>\nstream\n").Concat(contenido).Concat(Ansi.GetBytes("\nendstream")).ToArray());
                }
                using (var fs = new FileStream(ruta, FileMode.Create, FileAccess.Write))
                {
                    void Poner(string s) { byte[] b = Ansi.GetBytes(s); fs.Write(b, 0, b.Length); }
                    Poner("%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");
                    var desplazamientos = new List<long>();
                    for (int i = 0; i < objetos.Count; i++)
                    {
                        // Each object's starting byte offset is recorded before its "n 0 obj"
                        // header, since the cross-reference table points there.
                        desplazamientos.Add(fs.Position);
                        Poner((i + 1) + " 0 obj\n");
                        fs.Write(objetos[i], 0, objetos[i].Length);
                        Poner("\nendobj\n");
                    }
                    long xref = fs.Position;
                    // Entry 0 is the free-list head. Every entry is exactly 20 bytes: a ten-digit
                    // offset, a space, a five-digit generation, a space, the type letter, a space
                    // and a newline.
                    Poner("xref\n0 " + (objetos.Count + 1) + "\n0000000000 65535 f \n");
                    foreach (long d in desplazamientos) Poner(d.ToString("D10") + " 00000 n \n");
                    // startxref holds the byte offset where the xref keyword begins, and /Size
                    // counts the objects plus entry 0.
                    Poner("trailer\n<< /Size " + (objetos.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
                }
            }
        }
    }
}
