using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using AllaLia.Core.Dtos;
using AllaLia.Core.Enums;
using AllaLia.Data;
using AllaLia.Data.Repositories;
using AllaLia.Services;
using Xunit;

namespace AllaLia.Tests
{
    public class ExportacionesTests
    {
        [Fact]
        public void ImportacionCsv_CreaLaFilaBuenaVendible_YReportaLaMala()
        {
            using (var t = new Tienda())
            {
                string ruta = Path.Combine(t.Db.Carpeta, "productos.csv");
                File.WriteAllLines(ruta, new[] { "codigo_barras;nombre;precio_venta;costo;existencia;categoria;clave",
                    "750111;Shampoo;$45,50;20;12;Químicos;SHA", "750222;Cera;caro;10;1;;" });

                var r = t.Productos.ImportarProductos(ruta, 1);
                Assert.Equal(new[] { 1, 0, 1 }, new[] { r.Creados, r.Actualizados, r.Errores });
                Assert.StartsWith("Fila 3:", Assert.Single(r.Mensajes));
                var p = t.Productos.BuscarParaVenta("SHA");
                Assert.True(p.EsVendible);
                Assert.Equal(new[] { 45.5m, 12m }, new[] { p.PrecioVenta, p.Existencia });
                Assert.Null(t.Productos.BuscarParaVenta("750222"));
            }
        }

        [Fact]
        public void ReporteDelDia_SeExportaAPdfCsvYExcel_YCadaArchivoLlevaElFolio()
        {
            using (var t = new Tienda())
            {
                var venta = t.Vender(t.Linea("Cera", 100m, 1m), new PagoInput(MetodoPago.Efectivo, 100m));
                var reportes = new ReporteService(new VentaRepository(t.Db.Factory), t.Config);
                var rep = reportes.VentasDelDia(DateTime.Now);
                string Ruta(string ext) => Path.Combine(t.Db.Carpeta, "reporte." + ext);
                reportes.ExportarPdf(rep, Ruta("pdf"));
                reportes.ExportarCsv(rep, Ruta("csv"));
                reportes.ExportarExcel(rep, Ruta("xlsx"));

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
            using (var t = new Tienda())
            {
                string carpeta = Path.Combine(t.Db.Carpeta, "respaldos");
                Directory.CreateDirectory(carpeta);
                foreach (var nombre in new[] { "allalia_20200101_000000_000.db", "allalia_20200102_000000_000.db", "notas.db" })
                    File.WriteAllText(Path.Combine(carpeta, nombre), "viejo");
                var backup = new BackupService(AppPaths.DatabasePath);

                backup.CrearRespaldoYPodar(carpeta, 2);
                var quedan = backup.Listar(carpeta);
                Assert.Equal(2, quedan.Count);
                Assert.Equal("allalia_20200102_000000_000.db", quedan[1].Name);
                Assert.True(File.Exists(Path.Combine(carpeta, "notas.db")));

                t.Config.Guardar("negocio.nombre", "Cambiado");
                Assert.Throws<InvalidOperationException>(() => backup.Restaurar(Path.Combine(carpeta, "notas.db")));
                backup.Restaurar(quedan[0].FullName);
                Assert.Equal("Lavado Sol", t.Config.NegocioNombre);
            }
        }
    }
}
