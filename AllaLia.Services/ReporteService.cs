/*
 * Turns calendar dates into whole-day timestamp ranges for the sales repository and passes
 * finished reports to the PDF, CSV or Excel exporters. The business name and currency symbol from
 * configuration are added where an exporter takes them.
 */
using System;
using AllaLia.Core.Dtos;
using AllaLia.Core.Interfaces;
using AllaLia.Reports;

namespace AllaLia.Services
{
    public class ReporteService
    {
        private readonly IVentaRepository     _ventas;
        private readonly ConfiguracionService _config;

        public ReporteService(IVentaRepository ventas, ConfiguracionService config)
        {
            _ventas = ventas;
            _config = config;
        }

        public ReporteVentas VentasDelDia(DateTime dia, int topProductos = 20)
        {
            var desde = dia.Date;
            // The time of day is dropped. A dia at 15:30 becomes 00:00:00 through 23:59:59.9999999
            // of the same date, one tick before the next midnight.
            var hasta = dia.Date.AddDays(1).AddTicks(-1);
            return _ventas.GenerarReporte(desde, hasta, topProductos);
        }

        public ReporteVentas VentasRango(DateTime desde, DateTime hasta, int topProductos = 20)
        {
            // Both ends are widened to whole days, so a desde at 15:30 still starts at midnight
            // and hasta covers its full day.
            return _ventas.GenerarReporte(desde.Date, hasta.Date.AddDays(1).AddTicks(-1), topProductos);
        }

        public ResumenNegocio ResumenNegocio(DateTime desde, DateTime hasta)
        {
            // The third argument is hasta's date alone, passed alongside the widened range.
            return _ventas.GenerarResumenNegocio(desde.Date, hasta.Date.AddDays(1).AddTicks(-1), hasta.Date);
        }

        public void ExportarPdf(ReporteVentas rep, string rutaArchivo)
        {
            PdfReporter.GenerarReporteVentas(rep, _config.NegocioNombre, _config.MonedaSimbolo, rutaArchivo);
        }

        public void ExportarCsv(ReporteVentas rep, string rutaArchivo)
        {
            CsvExporter.ExportarReporteVentas(rep, rutaArchivo);
        }

        public void ExportarExcel(ReporteVentas rep, string rutaArchivo)
        {
            XlsxExporter.ExportarReporteVentas(rep, _config.MonedaSimbolo, rutaArchivo);
        }
    }
}
