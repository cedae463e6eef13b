/*
 * Shows a sales report for a date range: a toolbar, a two-line totals label and tabs with business
 * cards and grids. The constructor builds every control first and then calls Generar, which reads
 * the pickers and writes to those controls. Generar asks the report service for the range, refills
 * the sales, products and cashier grids and the totals label, then calls GenerarResumenNegocio.
 * That method makes a second query that fills the cards and the weekday grid. _reporte keeps the
 * last loaded report, and the PDF, Excel and CSV buttons export that report.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using AllaLia.Core.Dtos;

namespace AllaLia.UI.Forms;

public class ReporteVentasForm : Form
{
    private readonly AppServices _s;
    private DateTimePicker _dtDesde, _dtHasta;
    private DataGridView _gVentas, _gMas, _gUsuarios, _gDias;
    private Label _lblResumen;
    // Resumen del negocio (tarjetas).
    private Label _vEstrella, _vMejorDia, _vTicket, _vMargen, _vComparativa, _vVentasNum, _vUtilidad;
    /// <summary>
    /// Stays null until a VentasRango call succeeds. If that call throws, the previous report is
    /// kept, so an export can still write the older range.
    /// </summary>
    private ReporteVentas _reporte;

    /// <summary>
    /// Both pickers start at DateTime.Today, so the first report covers only today.
    /// </summary>
    public ReporteVentasForm(AppServices s)
    {
        _s = s;
        ConstruirUi();
        Generar();
    }

    private void ConstruirUi()
    {
        Text = "Reportes de AllaLia";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(880, 620);
        BackColor = UiTheme.Panel;
        Font = UiTheme.FuenteBase;

        var barra = new Panel { Dock = DockStyle.Top, Height = 56, Padding = new Padding(8) };
        barra.Controls.Add(new Label { Text = "Del:", Left = 8, Top = 18, Width = 36 });
        _dtDesde = new DateTimePicker { Left = 48, Top = 14, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
        barra.Controls.Add(new Label { Text = "Al:", Left = 178, Top = 18, Width = 28 });
        _dtHasta = new DateTimePicker { Left = 210, Top = 14, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
        barra.Controls.Add(_dtDesde); barra.Controls.Add(_dtHasta);
        // "Hoy" resets both pickers and regenerates at once. "Generar" uses whatever dates are
        // picked.
        barra.Controls.Add(Boton("Hoy", 344, 84, (a, e) => { _dtDesde.Value = DateTime.Today; _dtHasta.Value = DateTime.Today; Generar(); }));
        barra.Controls.Add(Boton("Generar", 434, 90, (a, e) => Generar()));
        // The format string is also the file extension and picks the export method in Exportar.
        barra.Controls.Add(Boton("PDF", 532, 80, (a, e) => Exportar("pdf")));
        barra.Controls.Add(Boton("Excel", 620, 90, (a, e) => Exportar("xlsx")));
        barra.Controls.Add(Boton("CSV", 718, 80, (a, e) => Exportar("csv")));

        _lblResumen = new Label
        {
            Dock = DockStyle.Top, Height = 70, Padding = new Padding(12, 6, 12, 6),
            BackColor = UiTheme.Fondo,
        };

        var tabs = new TabControl { Dock = DockStyle.Fill };

        // El resumen del negocio va primero y se abre por defecto.
        _gVentas = NuevaGrid();
        _gMas = NuevaGrid();
        _gUsuarios = NuevaGrid();
        tabs.TabPages.Add(ConstruirResumenNegocio());
        tabs.TabPages.Add(Pestana("Cobros", _gVentas));
        tabs.TabPages.Add(Pestana("Servicios y productos", _gMas));
        tabs.TabPages.Add(Pestana("Por usuario", _gUsuarios));

        // Generar adds rows by position, so the column order must match the argument order there:
        // folio, date, cashier, concepts, discount, total.
        _gVentas.Columns.Add(Col("Folio", "Folio", 120, right: false, fill: false));
        _gVentas.Columns.Add(Col("Fecha", "Fecha", 160, right: false, fill: false));
        _gVentas.Columns.Add(Col("Cajero", "Cajero", 130, right: false, fill: false));
        _gVentas.Columns.Add(Col("Conceptos", "Qué se vendió", 330, right: false, fill: true));
        // Conceptos takes the leftover width but never less than 260 px. Wrapping plus
        // DisplayedCells row sizing lets a long list of concepts make its row taller.
        _gVentas.Columns["Conceptos"].MinimumWidth = 260;
        _gVentas.Columns["Conceptos"].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        _gVentas.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.DisplayedCells;
        _gVentas.ShowCellToolTips = true;
        _gVentas.Columns.Add(Col("Desc", "Descuento", 120, right: true, fill: false));
        _gVentas.Columns.Add(Col("Total", "Total", 130, right: true, fill: false));

        _gMas.Columns.Add(Col("Producto", "Servicio o producto", 320, right: false, fill: true));
        _gMas.Columns.Add(Col("Cantidad", "Cantidad", 120, right: true, fill: false));
        _gMas.Columns.Add(Col("Importe", "Importe", 140, right: true, fill: false));
        _gMas.Columns.Add(Col("Utilidad", "Utilidad estimada", 160, right: true, fill: false));

        _gUsuarios.Columns.Add(Col("Cajero", "Cajero", 320, right: false, fill: true));
        _gUsuarios.Columns.Add(Col("Num", "N° ventas", 140, right: true, fill: false));
        _gUsuarios.Columns.Add(Col("Total", "Total", 160, right: true, fill: false));

        // WinForms docks the last-added control first, so barra sits at the very top, _lblResumen
        // goes under it, and the tabs fill the rest.
        Controls.Add(tabs);
        Controls.Add(_lblResumen);
        Controls.Add(barra);
    }

    private TabPage ConstruirResumenNegocio()
    {
        var pagina = new TabPage("Salud del negocio") { BackColor = UiTheme.Fondo, Padding = new Padding(14) };

        // The cards flow left to right and wrap to new lines. The panel is 270 px high with no
        // scrolling, so any card that flows past that height is cut off.
        var cuadricula = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, Height = 270, AutoScroll = false, Padding = new Padding(4),
        };
        _vVentasNum = Tarjeta(cuadricula, "Ventas en el periodo", UiTheme.Primario, 190, 96);
        _vUtilidad = Tarjeta(cuadricula, "Utilidad estimada", UiTheme.Exito, 190, 96);
        _vTicket = Tarjeta(cuadricula, "Ticket promedio", UiTheme.Acento, 190, 96);
        _vMargen = Tarjeta(cuadricula, "Margen de ganancia", UiTheme.Acento, 190, 96);
        _vEstrella = Tarjeta(cuadricula, "⭐ Servicio o producto destacado", UiTheme.Primario, 280, 96);
        _vMejorDia = Tarjeta(cuadricula, "📅 Mejor día de la semana", UiTheme.Primario, 220, 96);
        _vComparativa = Tarjeta(cuadricula, "📈 Este mes vs. mes anterior", UiTheme.Exito, 280, 132);

        var tituloDias = new Label
        {
            Text = "Ventas por día de la semana", Dock = DockStyle.Top, Height = 30,
            Padding = new Padding(6, 6, 0, 0), Font = UiTheme.FuenteGrande, ForeColor = UiTheme.Primario,
        };
        _gDias = NuevaGrid();
        _gDias.Dock = DockStyle.Fill;
        _gDias.Columns.Add(Col("Dia", "Día", 200, right: false, fill: true));
        _gDias.Columns.Add(Col("Num", "N° ventas", 130, right: true, fill: false));
        _gDias.Columns.Add(Col("Total", "Total vendido", 180, right: true, fill: false));

        // Same reverse docking as the form: the cards on top, then the title, then the grid
        // filling the remaining space.
        pagina.Controls.Add(_gDias);
        pagina.Controls.Add(tituloDias);
        pagina.Controls.Add(cuadricula);
        return pagina;
    }

    // Tarjeta con acento de color a la izquierda; devuelve la Label donde va el valor.
    private Label Tarjeta(FlowLayoutPanel parent, string titulo, Color color, int ancho = 190, int alto = 96)
    {
        Panel card = new()
        {
            Width = ancho,
            Height = alto,
            Margin = new Padding(6),
            BackColor = UiTheme.Panel,
        };
        // The border and the 5 px color strip are drawn again on every repaint. Width - 1 and
        // Height - 1 keep the right and bottom edges inside the panel.
        card.Paint += (s, e) =>
        {
            using Pen borde = new(Color.FromArgb(225, 225, 225));
            e.Graphics.DrawRectangle(borde, 0, 0, card.Width - 1, card.Height - 1);
            using SolidBrush franja = new(color);
            e.Graphics.FillRectangle(franja, 0, 0, 5, card.Height);
        };
        Label lblTitulo = new()
        {
            Text = titulo, Left = 14, Top = 12, Width = ancho - 24, Height = 22,
            ForeColor = UiTheme.TextoSuave,
        };
        // The value label uses the card height minus 44, so the 132 px comparison card gets 88 px
        // for its three lines. "—" shows until the first generation.
        Label lblValor = new()
        {
            Left = 12, Top = 36, Width = ancho - 22, Height = alto - 44,
            Font = new Font("Segoe UI", 15F, FontStyle.Bold),
            ForeColor = color, Text = "—",
        };
        card.Controls.Add(lblTitulo);
        card.Controls.Add(lblValor);
        parent.Controls.Add(card);
        return lblValor;
    }

    private TabPage Pestana(string titulo, DataGridView grid)
    {
        TabPage t = new TabPage(titulo) { BackColor = UiTheme.Panel };
        grid.Dock = DockStyle.Fill;
        t.Controls.Add(grid);
        return t;
    }

    private DataGridView NuevaGrid()
    {
        DataGridView g = new DataGridView();
        UiTheme.EstiloGrid(g);
        // This is set after EstiloGrid so that each column keeps the Width given in Col, and only
        // Fill columns stretch.
        g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        return g;
    }

    private Button Boton(string t, int left, int width, EventHandler h)
    {
        Button b = new Button { Text = t, Left = left, Top = 12, Width = width, Height = 34 };
        UiTheme.EstiloBoton(b, UiTheme.Acento);
        // The height is set again after EstiloBoton so every toolbar button ends up 34 px high.
        b.Height = 34;
        b.Click += h;
        return b;
    }

    /// <summary>
    /// fill makes the column take leftover width. right aligns the text right, which is used for
    /// counts and amounts.
    /// </summary>
    private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false, bool right = false)
    {
        var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
        if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        return c;
    }

    private void Generar()
    {
        try
        {
            // The picker values are passed as they are. If this call throws, no grid is touched
            // and the catch shows the message.
            _reporte = _s.Reportes.VentasRango(_dtDesde.Value, _dtHasta.Value, 20);

            // Each grid is cleared before it is refilled, so generating again does not append
            // duplicate rows.
            _gVentas.Rows.Clear();
            foreach (VentaResumen v in _reporte.Ventas)
            {
                _gVentas.Rows.Add(
                    v.Folio,
                    v.Fecha.ToString("dd/MM/yyyy HH:mm"),
                    v.UsuarioNombre,
                    v.Conceptos,
                    UiTheme.Money(v.Descuento),
                    UiTheme.Money(v.Total));
            }
            _gMas.Rows.Clear();
            foreach (ProductoVendido p in _reporte.MasVendidos)
                _gMas.Rows.Add(p.Nombre, p.CantidadVendida.ToString("0.###"), UiTheme.Money(p.ImporteTotal), UiTheme.Money(p.UtilidadEstimada));
            _gUsuarios.Rows.Clear();
            foreach (VentaPorUsuario u in _reporte.PorUsuario)
                _gUsuarios.Rows.Add(u.UsuarioNombre, u.NumeroVentas.ToString(), UiTheme.Money(u.Total));

            // Line one holds the overall totals. Line two splits them by payment method.
            _lblResumen.Text =
                "Ventas: " + _reporte.NumeroVentas +
                "    Total: " + UiTheme.Money(_reporte.TotalVendido) +
                "    Descuentos: " + UiTheme.Money(_reporte.TotalDescuentos) +
                "    Utilidad estimada: " + UiTheme.Money(_reporte.UtilidadEstimada) +
                "\n" +
                "Efectivo: " + UiTheme.Money(_reporte.TotalEfectivo) +
                "    Tarjeta: " + UiTheme.Money(_reporte.TotalTarjeta) +
                "    Transferencia: " + UiTheme.Money(_reporte.TotalTransferencia);

            // A second query. If it fails, the same catch reports it, but the grids and label
            // above already show the new range.
            GenerarResumenNegocio();
        }
        catch (Exception ex)
        {
            // Any failure while loading or filling is shown as a warning, and the form stays open.
            MessageBox.Show(ex.Message, "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void GenerarResumenNegocio()
    {
        ResumenNegocio r = _s.Reportes.ResumenNegocio(_dtDesde.Value, _dtHasta.Value);

        _vVentasNum.Text = r.NumeroVentas.ToString();
        _vUtilidad.Text = UiTheme.Money(r.UtilidadEstimada);
        _vTicket.Text = UiTheme.Money(r.TicketPromedio);
        // One decimal at most: 23.46 shows as "23.5 %".
        _vMargen.Text = r.MargenPorcentaje.ToString("0.#") + " %";

        // A null or empty best-seller name shows "Sin ventas" instead of a name, quantity and
        // amount.
        _vEstrella.Text = string.IsNullOrEmpty(r.ProductoEstrella)
            ? "Sin ventas" : r.ProductoEstrella + "\n" + r.ProductoEstrellaCantidad.ToString("0.###") + " uds · " + UiTheme.Money(r.ProductoEstrellaImporte);
        _vMejorDia.Text = string.IsNullOrEmpty(r.MejorDiaNombre)
            ? "Sin datos" : r.MejorDiaNombre + "\n" + UiTheme.Money(r.MejorDiaTotal);

        // The arrow follows the sign, and the number keeps its own sign: -12.34 gives "▼ -12.3 %"
        // in the danger color. A variation of exactly zero shows "=" in the success color, because
        // the color test uses >= 0.
        string flecha = r.VariacionPorcentaje > 0 ? "▲ " : (r.VariacionPorcentaje < 0 ? "▼ " : "= ");
        _vComparativa.ForeColor = r.VariacionPorcentaje >= 0 ? UiTheme.Exito : UiTheme.Peligro;
        _vComparativa.Text = flecha + r.VariacionPorcentaje.ToString("0.#") + " %\n" +
                             r.MesActualNombre + ": " + UiTheme.Money(r.MesActualTotal) + "\n" +
                             r.MesAnteriorNombre + ": " + UiTheme.Money(r.MesAnteriorTotal);

        _gDias.Rows.Clear();
        foreach (VentaPorDiaSemana d in r.PorDiaSemana)
        {
            int idx = _gDias.Rows.Add(d.Nombre, d.NumeroVentas.ToString(), UiTheme.Money(d.Total));
            // Only the row whose name matches the best day and that has sales is highlighted, so
            // an all-zero week has no highlighted row.
            if (!string.IsNullOrEmpty(r.MejorDiaNombre) && d.Nombre == r.MejorDiaNombre && d.Total > 0)
            {
                _gDias.Rows[idx].DefaultCellStyle.BackColor = Color.FromArgb(232, 245, 233);
                // The header's bold font is reused, so no font is made at each generation.
                _gDias.Rows[idx].DefaultCellStyle.Font = _gDias.ColumnHeadersDefaultCellStyle.Font;
            }
        }
    }

    private void Exportar(string formato)
    {
        // With no report yet, one generation is tried. If it still fails, Generar has already
        // shown the error and nothing is exported.
        if (_reporte == null)
        {
            Generar();
            if (_reporte == null) return;
        }
        using (SaveFileDialog dlg = new SaveFileDialog())
        {
            // Any format other than "pdf" or "xlsx" is treated as CSV.
            dlg.Filter = formato == "pdf" ? "PDF|*.pdf" : (formato == "xlsx" ? "Excel|*.xlsx" : "CSV|*.csv");
            // The suggested name is stamped with the current time to the minute, so later exports
            // do not reuse the same default name.
            dlg.FileName = "reporte_ventas_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + "." + formato;
            // Cancelling the dialog ends the export without any message.
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                if (formato == "pdf") _s.Reportes.ExportarPdf(_reporte, dlg.FileName);
                else if (formato == "xlsx") _s.Reportes.ExportarExcel(_reporte, dlg.FileName);
                else _s.Reportes.ExportarCsv(_reporte, dlg.FileName);
                MessageBox.Show("Reporte exportado:\n" + dlg.FileName, "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Export errors are reported here, and _reporte stays loaded so the export can be
                // tried again.
                MessageBox.Show("No se pudo exportar:\n" + ex.Message, "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
