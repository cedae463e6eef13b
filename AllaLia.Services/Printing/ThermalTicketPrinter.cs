/*
 * Builds sales tickets as text lines sized to 58 or 80 mm paper and turns them into ESC/POS byte
 * streams. Renglones produces the lines for both the text preview and Imprimir. Imprimir wraps
 * those lines with reset, optional raster logo, code page, feed and cut commands. Every byte
 * stream, including the cash drawer pulse, goes through Enviar, which uses the Windows spooler or
 * runs lp through Ejecutar. The platform is checked once in a static field, and ListarImpresoras
 * queries the installed printers and, off Windows, lpstat.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using AllaLia.Core.Dtos;
using AllaLia.Core.Enums;
using AllaLia.Core.Interfaces;
using AllaLia.Core.Models;
using AllaLia.Reports;

namespace AllaLia.Printing
{
    /// <summary>
    /// Tickets ESC/POS para impresoras térmicas de 58 mm (32 columnas, 384 puntos) y 80 mm (48 columnas,
    /// 576 puntos). Los bytes van en crudo: winspool en Windows, CUPS (`lp -o raw`) en Mono/Linux.
    /// </summary>
    public class ThermalTicketPrinter : ITicketPrinter
    {
        /// <summary>
        /// Evaluated once per process; any platform other than Win32NT takes the lp/lpstat route.
        /// </summary>
        private static readonly bool EnWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>
        /// Shares Renglones with printing, so the preview shows the same wrapped and padded lines,
        /// joined with the platform newline instead of '\n'.
        /// </summary>
        public string VistaPreviaTexto(TicketData data) => string.Join(Environment.NewLine, Renglones(data));

        public void Imprimir(TicketData data, string impresora)
        {
            if (data == null) throw new ArgumentNullException("data");
            var ms = new MemoryStream();
            ms.Write(new byte[] { 0x1B, 0x40 }, 0, 2);                        // ESC @: reinicia la impresora
            // A prepared raster in LogoRaster wins. Otherwise the PNG is rasterized at 576 dots
            // for paper 80 mm or wider and 384 for narrower paper. A missing or unreadable logo
            // gives null, and the ticket prints without it.
            byte[] logo = data.LogoRaster ?? RasterizarLogo(data.LogoPng, data.AnchoMm >= 80 ? 576 : 384);
            if (logo != null)
            {
                ms.Write(new byte[] { 0x1B, 0x61, 1 }, 0, 3);                 // ESC a 1: centrado
                ms.Write(logo, 0, logo.Length);
                // Alignment goes back to left so the text lines keep their own padding.
                ms.Write(new byte[] { 0x1B, 0x61, 0 }, 0, 3);
            }
            ms.Write(new byte[] { 0x1B, 0x74, 2 }, 0, 3);                     // ESC t 2: página de códigos 850
            // The text is encoded with code page 850 to match the ESC t command just sent, so
            // accented letters map to the glyphs the printer expects. Lines end with '\n',
            // including the last one, so the final line is printed too.
            byte[] texto = Encoding.GetEncoding(850).GetBytes(string.Join("\n", Renglones(data)) + "\n");
            ms.Write(texto, 0, texto.Length);
            ms.Write(new byte[] { 0x1B, 0x64, 4, 0x1D, 0x56, 1 }, 0, 6);      // ESC d 4 avanza, GS V 1 corta
            // The folio becomes the job name shown in the spooler or lp queue.
            Enviar(impresora, ms.ToArray(), "Ticket " + data.Folio);
        }

        public IList<string> ListarImpresoras()
        {
            var lista = new List<string>();
            // Errors reading the installed printers are swallowed, so the method returns an empty
            // list instead of throwing.
            try { foreach (string p in PrinterSettings.InstalledPrinters) lista.Add(p); }
            catch (Exception) { }
            // Mono no ve las colas de CUPS: se preguntan a lpstat cuando existe.
            if (lista.Count == 0 && !EnWindows)
            {
                try
                {
                    var r = Ejecutar("lpstat", "-e", null);
                    // Output is used only on a zero exit code; each trimmed, nonblank line becomes
                    // one printer name. Failures starting lpstat are swallowed.
                    if (r.Item1 == 0) lista.AddRange(r.Item2.Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0));
                }
                catch (Exception) { }
            }
            return lista;
        }

        public void AbrirCajon(string impresora)
        {
            // Uses the same Enviar path as tickets, so an empty printer name throws here too.
            Enviar(impresora, new byte[] { 0x1B, 0x70, 0, 25, 250 }, "Cajón");  // ESC p 0 25 250: pulso al cajón
        }

        // Texto del ticket, renglón por renglón, al ancho de columnas del papel.
        private static List<string> Renglones(TicketData d)
        {
            // 48 columns for paper of 80 mm or more, 32 otherwise; every helper below wraps,
            // centers or pads to this width.
            int w = d.AnchoMm >= 80 ? 48 : 32;
            var r = new List<string>();
            string sep = new string('-', w);
            string Dinero(decimal v) => Formato.Dinero(v, d.Moneda);
            // Los renglones vacíos no se imprimen.
            IEnumerable<string> Cortar(string s) => Formato.Partir(s, p => p.Length <= w).Where(p => p.Length > 0);
            // Centers with left padding only, rounding down: a 10-character piece at 32 columns
            // gets 11 spaces.
            void Centro(string s) { foreach (string p in Cortar(s)) r.Add(new string(' ', (w - p.Length) / 2) + p); }
            void Par(string izq, string der)
            {
                // The left text is cut so that at least one space remains before the right text.
                // Example at 32 columns with "$1,234.50" (9 characters): the left side is limited
                // to 22 characters and the right side is padded to 10, leaving one space.
                if (izq.Length > w - der.Length - 1) izq = izq.Substring(0, Math.Max(0, w - der.Length - 1));
                r.Add(izq + der.PadLeft(w - izq.Length));
            }

            Centro(d.NegocioNombre);
            Centro(d.Sucursal);
            Centro(d.Direccion);
            if (!string.IsNullOrWhiteSpace(d.Telefono)) Centro("Tel. " + d.Telefono.Trim());
            if (!string.IsNullOrWhiteSpace(d.Rfc)) Centro("RFC: " + d.Rfc.Trim());
            r.Add(sep);
            Centro(d.Folio);
            r.Add("Fecha: " + d.Fecha.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
            if (!string.IsNullOrWhiteSpace(d.Cajero)) r.Add("Cajero: " + d.Cajero.Trim());
            r.Add(sep);
            // For each item: its wrapped description, an indented "quantity x unit price" line
            // with the subtotal at the right, and a negative discount line when it has one.
            foreach (DetalleVenta l in d.Lineas ?? new List<DetalleVenta>())
            {
                foreach (string p in Cortar(l.Descripcion)) r.Add(p);
                Par("  " + Formato.Cantidad(l.Cantidad) + " x " + Dinero(l.PrecioUnitario), Dinero(l.Subtotal));
                if (l.Descuento > 0) Par("  Descuento", Dinero(-l.Descuento));
            }
            r.Add(sep);
            Par("Subtotal", Dinero(d.Subtotal));
            if (d.Descuento > 0) Par("Descuento", Dinero(-d.Descuento));
            if (d.Impuesto > 0) Par("Impuesto", Dinero(d.Impuesto));
            Par("TOTAL", Dinero(d.Total));
            var pagos = d.Pagos ?? new List<PagoInput>();
            // Any method other than cash or card is labeled Transferencia.
            foreach (PagoInput p in pagos) Par(p.Metodo == MetodoPago.Efectivo ? "Efectivo" : p.Metodo == MetodoPago.Tarjeta ? "Tarjeta" : "Transferencia", Dinero(p.Monto));
            // Without a payment list, a positive received-cash amount is shown as the only
            // payment.
            if (pagos.Count == 0 && d.EfectivoRecibido > 0) Par("Efectivo", Dinero(d.EfectivoRecibido));
            if (d.Cambio > 0) Par("Cambio", Dinero(d.Cambio));
            // These blank lines are added directly, because Cortar drops empty pieces.
            if (d.Cancelada) { r.Add(""); Centro("*** CANCELADA ***"); }
            if (!string.IsNullOrWhiteSpace(d.Mensaje)) { r.Add(""); Centro(d.Mensaje); }
            return r;
        }

        // PNG en base64 a GS v 0 de 1 bit: ancho del papel, logo centrado y a lo más medio ancho de alto.
        public static byte[] RasterizarLogo(string png, int puntos)
        {
            // A null or empty string means no logo, not an error.
            if (string.IsNullOrEmpty(png)) return null;
            try
            {
                using (var ms = new MemoryStream(Convert.FromBase64String(png)))
                using (var src = Image.FromStream(ms))
                {
                    // The scale never goes above 1, so small logos are not enlarged. It also fits
                    // the logo to the paper width and to half that width in height. Example: an
                    // 800x400 logo at 384 dots gives min(1, 0.48, 0.48) = 0.48, so it is drawn at
                    // 384x192.
                    double escala = Math.Min(1.0, Math.Min((double)puntos / src.Width, puntos / 2.0 / src.Height));
                    int ancho = Math.Max(1, (int)(src.Width * escala)), alto = Math.Max(1, (int)(src.Height * escala));
                    // The bitmap spans the full paper width so every raster row has the same byte
                    // count. The logo is drawn horizontally centered on white.
                    using (var bmp = new Bitmap(puntos, alto))
                    {
                        using (var g = Graphics.FromImage(bmp))
                        {
                            g.Clear(Color.White);
                            g.DrawImage(src, (puntos - ancho) / 2, 0, ancho, alto);
                        }
                        // Eight dots per byte: 384 dots give 48 bytes per row, 576 give 72.
                        int bytesFila = puntos / 8;
                        var datos = new byte[8 + bytesFila * alto];
                        // Standard GS v 0 header: the command bytes, mode 0, then the width in
                        // bytes and the height in dots, each as low byte then high byte.
                        new byte[] { 0x1D, 0x76, 0x30, 0, (byte)bytesFila, (byte)(bytesFila >> 8), (byte)alto, (byte)(alto >> 8) }.CopyTo(datos, 0);
                        for (int y = 0; y < alto; y++)
                            for (int x = 0; x < puntos; x++)
                            {
                                Color c = bmp.GetPixel(x, y);
                                // The weighted sum is brightness times 1000 using the usual
                                // 299/587/114 luma weights, and anything below 128000 (mid gray)
                                // becomes a black dot. Pure red gives 255×299 = 76245 and prints
                                // black; white never does. The leftmost dot of each byte is its
                                // high bit.
                                if (c.R * 299 + c.G * 587 + c.B * 114 < 128000) datos[8 + y * bytesFila + x / 8] |= (byte)(0x80 >> (x % 8));
                            }
                        return datos;
                    }
                }
            }
            catch (Exception) { return null; }   // un logo ilegible no impide imprimir el ticket
        }

        private static void Enviar(string impresora, byte[] bytes, string documento)
        {
            // A blank printer name stops before anything is sent.
            if (string.IsNullOrWhiteSpace(impresora)) throw new InvalidOperationException("No hay impresora de tickets configurada.");
            if (EnWindows) { EnviarWinspool(impresora, bytes, documento); return; }
            Tuple<int, string, string> r;
            // The raw bytes go to lp's standard input, with the printer and job names in double
            // quotes. A Win32Exception from starting the process means lp could not be run, and it
            // is rethrown as a message about CUPS.
            try { r = Ejecutar("lp", "-d \"" + impresora + "\" -o raw -t \"" + documento + "\"", bytes); }
            catch (Win32Exception) { throw new InvalidOperationException("No se encontró el sistema de impresión (CUPS, comando lp) para enviar a la impresora '" + impresora + "'."); }
            // A nonzero exit code is reported with lp's error text, trimmed and without a trailing
            // period. If that text is empty, the exit code itself is reported.
            if (r.Item1 != 0)
                throw new InvalidOperationException("La impresora '" + impresora + "' no existe o no aceptó el trabajo: " + (r.Item3.Trim().TrimEnd('.').Length > 0 ? r.Item3.Trim().TrimEnd('.') : "código " + r.Item1) + ".");
        }

        // Ejecuta un programa y devuelve código de salida, salida estándar y errores.
        private static Tuple<int, string, string> Ejecutar(string programa, string argumentos, byte[] entrada)
        {
            // Standard input is redirected only when there are bytes to send; output and error are
            // always captured.
            var psi = new ProcessStartInfo(programa, argumentos)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = entrada != null,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (var p = Process.Start(psi))
            {
                // Both output streams start draining before input is written and before waiting.
                // This way a child that fills a pipe cannot stall while this side waits for it to
                // exit.
                var err = p.StandardError.ReadToEndAsync();
                var salida = p.StandardOutput.ReadToEndAsync();
                // Closing input marks the end of the data for the child process.
                if (entrada != null) { p.StandardInput.BaseStream.Write(entrada, 0, entrada.Length); p.StandardInput.Close(); }
                // The wait is capped at 20 seconds. On timeout the process is killed, ignoring any
                // failure, and an exception is thrown; results are read only after a normal exit.
                if (!p.WaitForExit(20000)) { try { p.Kill(); } catch (Exception) { } throw new InvalidOperationException("El sistema de impresión no respondió."); }
                return Tuple.Create(p.ExitCode, salida.Result, err.Result);
            }
        }

        private static void EnviarWinspool(string impresora, byte[] bytes, string documento)
        {
            // Every spooler step that fails throws. The nested finally blocks end the document and
            // close the handle even when the write fails.
            if (!OpenPrinter(impresora, out IntPtr h, IntPtr.Zero))
                throw new InvalidOperationException("La impresora '" + impresora + "' no existe o no está disponible.");
            try
            {
                // Level 1 document info with data type RAW sends the ESC/POS bytes to the printer
                // as they are, without rendering.
                if (!StartDocPrinter(h, 1, new DocInfo { Nombre = documento, TipoDatos = "RAW" }))
                    throw new InvalidOperationException("La impresora '" + impresora + "' no aceptó el trabajo (error " + Marshal.GetLastWin32Error() + ").");
                try
                {
                    StartPagePrinter(h);
                    // A short write is treated as a failure, the same as a false return.
                    if (!WritePrinter(h, bytes, bytes.Length, out int escritos) || escritos != bytes.Length)
                        throw new InvalidOperationException("No se pudo enviar el ticket a la impresora '" + impresora + "' (error " + Marshal.GetLastWin32Error() + ").");
                    EndPagePrinter(h);
                }
                finally { EndDocPrinter(h); }
            }
            finally { ClosePrinter(h); }
        }

        /// <summary>
        /// Field order follows the winspool level 1 document info: document name, output file, data
        /// type. Archivo stays null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class DocInfo
        {
            public string Nombre;
            public string Archivo;
            public string TipoDatos;
        }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string nombre, out IntPtr h, IntPtr predeterminado);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr h);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool StartDocPrinter(IntPtr h, int nivel, [In] DocInfo doc);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr h);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr h);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr h);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr h, byte[] datos, int cantidad, out int escritos);
    }
}
