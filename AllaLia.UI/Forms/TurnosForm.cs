/*
 * Lists cash-register shifts for a date range. Generar rebuilds the grid each time. It first adds
 * every open session from ListarAbiertas, marked ABIERTO with dashes for the amounts, and then
 * each closed cut that ListarCortes returns for the two pickers' dates. Only the closed cuts are
 * summed into the summary label. The constructor builds the controls before calling Generar, which
 * reads the pickers and the grid.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using AllaLia.Core.Dtos;

namespace AllaLia.UI.Forms
{
    // Cortes de caja por cajero con botón Generar. Un "turno" es el tramo entre
    // la apertura y el cierre de la sesión de caja de cada cajero.

    public class TurnosForm : Form
    {
        private readonly AppServices _s;
        private DateTimePicker _dtDesde, _dtHasta;
        private DataGridView _grid;
        private Label _lblResumen;

        public TurnosForm(AppServices s) { _s = s; ConstruirUi(); Generar(); }

        private void ConstruirUi()
        {
            Text = "Turnos (cortes de caja)"; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(980, 600); BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;
            Icon = UiTheme.AppIcon;

            var header = new Panel { Dock = DockStyle.Top, Height = 56, Padding = new Padding(8) };
            header.Controls.Add(new Label { Text = "Del:", Left = 8, Top = 18, Width = 36 });
            // The form opens on the range from 30 days before today up to today.
            _dtDesde = new DateTimePicker { Left = 48, Top = 14, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddDays(-30) };
            header.Controls.Add(new Label { Text = "Al:", Left = 178, Top = 18, Width = 28 });
            _dtHasta = new DateTimePicker { Left = 210, Top = 14, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            header.Controls.Add(_dtDesde); header.Controls.Add(_dtHasta);
            var bHoy = new Button { Text = "Hoy", Left = 344, Top = 12, Width = 80, Height = 34 };
            UiTheme.EstiloBoton(bHoy, UiTheme.TextoSuave); bHoy.Height = 34;
            // Hoy sets both ends to today and regenerates at once, while changing a picker waits
            // for Generar.
            bHoy.Click += (o, e) => { _dtDesde.Value = DateTime.Today; _dtHasta.Value = DateTime.Today; Generar(); };
            var bGenerar = new Button { Text = "Generar", Left = 432, Top = 12, Width = 100, Height = 34 };
            UiTheme.EstiloBoton(bGenerar, UiTheme.Acento); bGenerar.Height = 34;
            bGenerar.Click += (o, e) => Generar();
            header.Controls.Add(bHoy); header.Controls.Add(bGenerar);

            _lblResumen = new Label { Dock = DockStyle.Top, Height = 30, Padding = new Padding(12, 6, 12, 6), BackColor = UiTheme.Fondo };

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Cajero", "Cajero", 150, true));
            _grid.Columns.Add(Col("Apertura", "Apertura", 130));
            _grid.Columns.Add(Col("Cierre", "Cierre", 130));
            _grid.Columns.Add(Col("Fondo", "Fondo", 70, false, true));
            _grid.Columns.Add(Col("Ventas", "Ventas", 80, false, true));
            _grid.Columns.Add(Col("Efectivo", "Efectivo", 80, false, true));
            _grid.Columns.Add(Col("Esperado", "Esperado", 80, false, true));
            _grid.Columns.Add(Col("Contado", "Contado", 80, false, true));
            _grid.Columns.Add(Col("Diferencia", "Diferencia", 85, false, true));
            _grid.Columns.Add(Col("Estado", "Estado", 75));

            // The Fill grid is added before the summary label and header so both Top strips take
            // their space first; the header, added last, sits above the label.
            Controls.Add(_grid); Controls.Add(_lblResumen); Controls.Add(header);
        }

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
                // Clearing comes first, so an exception from either service call leaves a partly
                // filled grid and an unchanged summary behind the warning.
                _grid.Rows.Clear();
                int cerrados = 0; decimal ventas = 0, diferencia = 0;

                // Turnos abiertos (en curso, sin importe de cierre todavía).
                foreach (var sesion in _s.Caja.ListarAbiertas())
                {
                    // Open sessions are listed regardless of the date range and never count toward
                    // the totals; only the opening amount is shown, the other money columns show a
                    // dash.
                    int r = _grid.Rows.Add(sesion.UsuarioNombre, sesion.FechaApertura.ToString("dd/MM/yyyy HH:mm"), "—",
                        UiTheme.Money(sesion.MontoInicial), "—", "—", "—", "—", "—", "ABIERTO");
                    // Rows.Add returns the new row's index, used here to colour the whole open
                    // row.
                    _grid.Rows[r].DefaultCellStyle.ForeColor = UiTheme.Primario;
                }

                foreach (var corte in _s.Caja.ListarCortes(_dtDesde.Value, _dtHasta.Value))
                {
                    // An opening date equal to DateTime.MinValue is shown as a dash instead of a
                    // date.
                    var r = _grid.Rows.Add(corte.UsuarioNombre,
                        corte.FechaApertura == DateTime.MinValue ? "—" : corte.FechaApertura.ToString("dd/MM/yyyy HH:mm"),
                        corte.Fecha.ToString("dd/MM/yyyy HH:mm"),
                        UiTheme.Money(corte.MontoInicial), UiTheme.Money(corte.TotalVentas),
                        UiTheme.Money(corte.TotalEfectivo), UiTheme.Money(corte.EfectivoEsperado),
                        UiTheme.Money(corte.EfectivoReal), UiTheme.Money(corte.Diferencia), "Cerrado");
                    // Zero differences keep the default colour; negative ones get the danger
                    // colour and positive ones the dark success colour, on the Diferencia cell
                    // only.
                    if (corte.Diferencia != 0)
                        _grid.Rows[r].Cells["Diferencia"].Style.ForeColor = corte.Diferencia < 0 ? UiTheme.Peligro : UiTheme.ExitoOscuro;
                    // Each closed cut adds 1 to cerrados; differences of -50 and +20 give an
                    // accumulated -30.
                    cerrados++; ventas += corte.TotalVentas; diferencia += corte.Diferencia;
                }

                // Open sessions shown above are left out of these figures.
                _lblResumen.Text = "Turnos cerrados: " + cerrados + "    Ventas: " + UiTheme.Money(ventas)
                    + "    Diferencia acumulada: " + UiTheme.Money(diferencia);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }
}
