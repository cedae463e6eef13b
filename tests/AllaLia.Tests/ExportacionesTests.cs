/*
 * Runs import and export paths end to end on a temporary database where BaseTemporal.Entrar has
 * signed in "ana" and named the business "Lavado Sol". The tests cover a CSV product import with
 * one good and one bad row, the day's sales report written to PDF, CSV and XLSX, and a backup that
 * prunes old copies and is then restored. The first test also lays out ProductosForm to compare
 * the grid with the cloud link bar.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using AllaLia.Core.Dtos;
using AllaLia.Core.Enums;
using AllaLia.UI.Forms;
using Xunit;

namespace AllaLia.Tests
{
    public class ExportacionesTests
    {
        [Fact]
        public void ImportacionCsv_CreaLaFilaBuenaVendible_YReportaLaMala()
        {
            using (var db = new BaseTemporal().Entrar())
            {
                var s = db.S;
                string ruta = Path.Combine(db.Carpeta, "productos.csv");
                // The good row's price "$45,50" must come out as 45.5, so the import accepts a
                // currency sign and a decimal comma; the second row's price "caro" is not a
                // number.
                File.WriteAllLines(ruta, new[] { "codigo_barras;nombre;precio_venta;costo;existencia;categoria;clave",
                    "750111;Shampoo;$45,50;20;12;Químicos;SHA", "750222;Cera;caro;10;1;;" });

                var r = s.Productos.ImportarProductos(ruta, 1);
                Assert.Equal(new[] { 1, 0, 1 }, new[] { r.Creados, r.Actualizados, r.Errores });
                // "Fila 3" counts the header as row 1, so the bad data line is reported as row 3.
                Assert.StartsWith("Fila 3:", Assert.Single(r.Mensajes));
                var p = s.Productos.BuscarParaVenta("SHA");
                Assert.True(p.EsVendible);
                Assert.Equal(new[] { 45.5m, 12m }, new[] { p.PrecioVenta, p.Existencia });
                // Searching by the bad row's barcode finds nothing, so a failed row creates no
                // product at all.
                Assert.Null(s.Productos.BuscarParaVenta("750222"));

                // En la lista, la barra del enlace a la nube queda debajo de la cuadrícula, no encima de sus últimas filas.
                using (var f = new ProductosForm(s))
                {
                    // The form is never shown, so PerformLayout forces docking and anchoring to
                    // run before the bounds are compared.
                    f.PerformLayout();
                    Assert.True(f.Controls.OfType<DataGridView>().Single().Bottom <= f.Controls["InventarioInformesNube"].Top);
                }
            }
        }

        [Fact]
        public void ReporteDelDia_SeExportaAPdfCsvYExcel_YCadaArchivoLlevaElFolio()
        {
            using (var db = new BaseTemporal().Entrar().ConCaja())
            {
                var venta = db.Vender(db.Linea("Cera", 100m, 1m), new PagoInput(MetodoPago.Efectivo, 100m));
                var reportes = db.S.Reportes;
                var rep = reportes.VentasDelDia(DateTime.Now);
                string Ruta(string ext) => Path.Combine(db.Carpeta, "reporte." + ext);
                reportes.ExportarPdf(rep, Ruta("pdf"));
                reportes.ExportarCsv(rep, Ruta("csv"));
                reportes.ExportarExcel(rep, Ruta("xlsx"));

                // Code page 1252 maps each byte to exactly one character, so the PDF bytes can be
                // searched for the folio as plain text.
                string pdf = Encoding.GetEncoding(1252).GetString(File.ReadAllBytes(Ruta("pdf")));
                Assert.StartsWith("%PDF", pdf);
                Assert.Contains(venta.Folio, pdf);
                Assert.Contains(venta.Folio, File.ReadAllText(Ruta("csv")));
                // Sin referencia a System.IO.Compression aquí: el libro se extrae con ZipFile y se leen sus hojas.
                ZipFile.ExtractToDirectory(Ruta("xlsx"), Ruta("x"));
                Assert.Contains(Directory.GetFiles(Path.Combine(Ruta("x"), "xl", "worksheets")), h => File.ReadAllText(h).Contains(venta.Folio));
            }
        }

        [Fact]
        public void Respaldo_PodaLosViejos_YRestaurarloDevuelveLosDatos()
        {
            using (var db = new BaseTemporal().Entrar())
            {
                string carpeta = Path.Combine(db.Carpeta, "respaldos");
                Directory.CreateDirectory(carpeta);
                foreach (var nombre in new[] { "allalia_20200101_000000_000.db", "allalia_20200102_000000_000.db", "notas.db" })
                    File.WriteAllText(Path.Combine(carpeta, nombre), "viejo");
                var backup = db.S.Backup;

                // With a limit of 2, the fresh backup and the 2020-01-02 copy stay and the
                // 2020-01-01 copy goes; notas.db, which isn't named like a backup, is left alone.
                // Because quedan[1] is the older copy, quedan[0] is the fresh one.
                backup.CrearRespaldoYPodar(carpeta, 2);
                var quedan = backup.Listar(carpeta);
                Assert.Equal(2, quedan.Count);
                Assert.Equal("allalia_20200102_000000_000.db", quedan[1].Name);
                Assert.True(File.Exists(Path.Combine(carpeta, "notas.db")));

                db.S.Config.Guardar("negocio.nombre", "Cambiado");
                Assert.Throws<InvalidOperationException>(() => backup.Restaurar(Path.Combine(carpeta, "notas.db")));
                // quedan[0] was taken before the business name was changed, so restoring it brings
                // back "Lavado Sol".
                backup.Restaurar(quedan[0].FullName);
                Assert.Equal("Lavado Sol", db.S.Config.NegocioNombre);
            }
        }
    }
}
