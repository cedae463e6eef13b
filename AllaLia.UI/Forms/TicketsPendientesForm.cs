/*
 * Dialog for suspending and resuming sale tickets. It lists pending tickets, with _datos in grid
 * row order, and closes with OK in one of two ways: the suspend button sets SuspenderSolicitado,
 * or recovering a row sets PendienteSeleccionado from a lookup by Id. The caller reads these
 * properties after ShowDialog. Deleting keeps the dialog open and reloads the list.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using AllaLia.Core.Models;

namespace AllaLia.UI.Forms
{
    public class TicketsPendientesForm : Form
    {
        private readonly AppServices _s;
        private DataGridView _grid;
        /// <summary>
        /// Set only by the suspend button; stays false when a pending ticket is recovered.
        /// </summary>
        public bool SuspenderSolicitado { get; private set; }
        /// <summary>
        /// Stays null unless Recuperar ran, so the caller can tell a recovery from a suspend
        /// request.
        /// </summary>
        public Pendiente PendienteSeleccionado { get; private set; }
        private List<Pendiente> _datos = new List<Pendiente>();

        public TicketsPendientesForm(AppServices s, int partidasActuales)
        {
            _s = s;
            Text = "Tickets pendientes"; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(700, 460); BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            var header = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Header };
            header.Controls.Add(new Label { Text = "  Tickets pendientes", ForeColor = Color.White, Font = UiTheme.FuenteTitulo, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Num", "Ticket", 90));
            _grid.Columns.Add(Col("Part", "Partidas", 100, false, true));
            _grid.Columns.Add(Col("Total", "Total", 130, false, true));
            _grid.Columns.Add(Col("Atendio", "Atendió", 170, true));
            _grid.Columns.Add(Col("Fecha", "Fecha", 150));
            // RowIndex is -1 on the header, so only data rows trigger recovery.
            _grid.CellDoubleClick += (o, e) => { if (e.RowIndex >= 0) Recuperar(); };

            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(8), FlowDirection = FlowDirection.LeftToRight };
            var btnSus = Boton("⏸ Suspender ticket actual", UiTheme.Advertencia, () => { SuspenderSolicitado = true; DialogResult = DialogResult.OK; Close(); });
            // Any value of partidasActuales above zero enables the suspend button; 0 or less
            // leaves it disabled.
            btnSus.Enabled = partidasActuales > 0; btnSus.Width = 220;
            bar.Controls.Add(btnSus);
            bar.Controls.Add(Boton("↥ Recuperar", UiTheme.Exito, Recuperar));
            bar.Controls.Add(Boton("🗑 Eliminar", UiTheme.Peligro, Eliminar));
            // Closes with Cancel and leaves both public properties at their defaults.
            bar.Controls.Add(Boton("Cerrar", UiTheme.TextoSuave, () => { DialogResult = DialogResult.Cancel; Close(); }));

            Controls.Add(_grid); Controls.Add(bar); Controls.Add(header);
            Cargar();
        }

        private Button Boton(string t, Color c, Action a)
        {
            var b = new Button { Text = t, Width = 130, Height = 44, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, c); b.Click += (s, e) => a(); return b;
        }
        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false, bool right = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return c;
        }

        private void Cargar()
        {
            // Rebuilds every row from the new list so row i always shows _datos[i], which Sel
            // depends on.
            _datos = _s.Pendientes.Listar();
            _grid.Rows.Clear();
            // Dates show day, month and time only, without the year.
            foreach (var p in _datos)
                _grid.Rows.Add("#" + p.Numero, p.Partidas.ToString(), UiTheme.Money(p.Total), p.UsuarioNombre, p.Fecha.ToString("dd/MM HH:mm"));
        }
        private Pendiente Sel()
        { if (_grid.CurrentRow == null) return null; int i = _grid.CurrentRow.Index; return i < 0 || i >= _datos.Count ? null : _datos[i]; }
        private void Recuperar()
        { var p = Sel(); if (p == null) return; PendienteSeleccionado = _s.Pendientes.ObtenerPorId(p.Id); DialogResult = DialogResult.OK; Close(); }
        private void Eliminar()
        {
            var p = Sel(); if (p == null) return;
            // Any answer but Yes cancels; after deletion the list reloads.
            if (MessageBox.Show("¿Eliminar el ticket pendiente #" + p.Numero + "?", "AllaLia", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            _s.Pendientes.Eliminar(p.Id); Cargar();
        }
    }
}
