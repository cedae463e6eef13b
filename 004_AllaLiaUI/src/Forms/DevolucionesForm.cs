using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using AllaLia.Core.Dtos;
using AllaLia.Core.Models;

namespace AllaLia.UI.Forms
{
    /// <summary>Devoluciones: se busca el ticket por folio y se devuelve completo (la venta queda cancelada).</summary>
    public class DevolucionesForm : Form
    {
        private readonly AppServices _s;
        private readonly DateTimePicker _desde, _hasta;
        private readonly TextBox _folio;
        private readonly DataGridView _tickets, _detalle;
        private readonly CheckBox _reintegrar;
        private readonly Label _total;
        private List<VentaResumen> _datos = new List<VentaResumen>(), _vista = new List<VentaResumen>();
        private Venta _venta;

        public DevolucionesForm(AppServices s)
        {
            _s = s; Text = "Devoluciones"; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(900, 620); BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;
            var top = new Panel { Dock = DockStyle.Top, Height = 96, BackColor = UiTheme.Header };
            top.Controls.Add(new Label { Text = "  Devoluciones", Left = 0, Top = 0, Width = 900, Height = 46, ForeColor = Color.White, Font = UiTheme.FuenteTitulo, TextAlign = ContentAlignment.MiddleLeft });
            top.Controls.Add(new Label { Text = "Folio:", Left = 20, Top = 60, Width = 50, ForeColor = Color.White });
            _folio = new TextBox { Left = 72, Top = 56, Width = 160 }; _folio.TextChanged += (_, __) => Filtrar();
            top.Controls.Add(new Label { Text = "Del:", Left = 250, Top = 60, Width = 36, ForeColor = Color.White });
            _desde = new DateTimePicker { Left = 288, Top = 56, Width = 130, Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddDays(-30) };
            top.Controls.Add(new Label { Text = "Al:", Left = 428, Top = 60, Width = 30, ForeColor = Color.White });
            _hasta = new DateTimePicker { Left = 460, Top = 56, Width = 130, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            var buscar = new Button { Text = "Buscar", Left = 604, Top = 52, Width = 110 }; UiTheme.EstiloBoton(buscar, UiTheme.Acento); buscar.Height = 34; buscar.Click += (_, __) => Cargar();
            top.Controls.AddRange(new Control[] { _folio, _desde, _hasta, buscar });

            _tickets = new DataGridView { Dock = DockStyle.Top, Height = 200 }; UiTheme.EstiloGrid(_tickets);
            _tickets.Columns.Add("Folio", "Ticket"); _tickets.Columns.Add("Fecha", "Fecha"); _tickets.Columns.Add("Atendio", "Atendió");
            _tickets.Columns.Add("Total", "Total"); _tickets.Columns.Add("Estado", "Estado");
            _tickets.SelectionChanged += (_, __) => CargarDetalle();
            _detalle = new DataGridView { Dock = DockStyle.Fill }; UiTheme.EstiloGrid(_detalle);
            _detalle.Columns.Add("Cant", "Cantidad"); _detalle.Columns.Add("Desc", "Descripción"); _detalle.Columns.Add("Precio", "Precio"); _detalle.Columns.Add("Imp", "Importe");
            _detalle.Columns[1].FillWeight = 300;

            var pie = new Panel { Dock = DockStyle.Bottom, Height = 60 };
            _total = new Label { Left = 16, Top = 16, Width = 300, Font = new Font(UiTheme.FuenteBase, FontStyle.Bold) };
            _reintegrar = new CheckBox { Text = "Reintegrar existencias", Left = 330, Top = 16, Width = 220, Checked = true };
            var devolver = new Button { Text = "↩ Devolver ticket", Left = 560, Top = 10, Width = 170 }; UiTheme.EstiloBoton(devolver, UiTheme.Peligro); devolver.Click += (_, __) => Devolver();
            var cerrar = new Button { Text = "Cerrar", Left = 740, Top = 10, Width = 140 }; UiTheme.EstiloBoton(cerrar, UiTheme.TextoSuave); cerrar.Click += (_, __) => Close();
            pie.Controls.AddRange(new Control[] { _total, _reintegrar, devolver, cerrar });
            Controls.Add(_detalle); Controls.Add(_tickets); Controls.Add(pie); Controls.Add(top);
            Cargar();
        }

        private void Cargar() { _datos = _s.Ventas.ListarTickets(_desde.Value, _hasta.Value); Filtrar(); }

        private void Filtrar()
        {
            // A folio may be typed whole ("Folio 000000012") or in part ("12").
            string f = _folio.Text.Trim();
            _vista = _datos.FindAll(t => f.Length == 0 || (t.Folio ?? "").IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0);
            _tickets.Rows.Clear();
            foreach (var t in _vista) _tickets.Rows.Add(t.Folio, t.Fecha.ToString("dd/MM/yyyy HH:mm"), t.UsuarioNombre, UiTheme.Money(t.Total), t.Estado == "cancelada" ? "Cancelada" : "Finalizada");
            CargarDetalle();
        }

        private void CargarDetalle()
        {
            // Mono raises SelectionChanged while disposing the grids; nothing to show then.
            if (Disposing || IsDisposed) return;
            _detalle.Rows.Clear(); _total.Text = ""; _venta = null;
            int i = _tickets.CurrentRow == null ? -1 : _tickets.CurrentRow.Index;
            if (i < 0 || i >= _vista.Count) return;
            _venta = _s.Ventas.ObtenerPorId(_vista[i].Id);
            if (_venta == null) return;
            foreach (var d in _venta.Detalles) _detalle.Rows.Add(d.Cantidad.ToString("0.###"), d.Descripcion, UiTheme.Money(d.PrecioUnitario), UiTheme.Money(d.Subtotal));
            _total.Text = "Total: " + UiTheme.Money(_venta.Total) + (_venta.Estado == "cancelada" ? " (cancelado)" : "");
        }

        private void Devolver()
        {
            if (_venta == null) { MessageBox.Show("Seleccione un ticket.", "AllaLia"); return; }
            if (_venta.Estado == "cancelada") { MessageBox.Show("El ticket ya está cancelado.", "AllaLia"); return; }
            if (!PermisoHelper.Asegurar(_s, this, "venta.cancelar", "Devolución")) return;
            string motivo = PromptForm.Texto(this, "Devolución", "Motivo de la devolución del " + _venta.Folio + ":", "", false);
            if (string.IsNullOrWhiteSpace(motivo)) return;
            try
            {
                // The cash refund is recorded as an outflow of the drawer open now; with none open it is not recorded.
                int? cajaId = _s.Session.CajaActual == null ? null : (int?)_s.Session.CajaActual.Id;
                bool reintegrar = _reintegrar.Checked;
                DevolucionResultado r = _s.Ventas.Cancelar(_venta.Id, _s.Session.UsuarioActual.Id, motivo, reintegrar, cajaId);
                string aviso = "";
                try { _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "venta.cancelar", "ventas", _venta.Id.ToString(), "Devolución: " + motivo + (reintegrar ? "" : " (sin reintegrar existencias)")); }
                catch (Exception ex) { aviso = "\nAviso: no se pudo registrar la auditoría: " + ex.Message; }
                string msg = "Devolución registrada; el ticket quedó cancelado" + (reintegrar ? " y las existencias reintegradas." : ".");
                if (r.Efectivo > 0) msg += "\nEntregue en efectivo: " + UiTheme.Money(r.Efectivo) + (cajaId == null ? " (no hay caja abierta: no se registró la salida)." : ".");
                if (r.Tarjeta > 0) msg += "\nReembolse en la terminal: " + UiTheme.Money(r.Tarjeta) + ".";
                if (r.Transferencia > 0) msg += "\nReembolse por transferencia: " + UiTheme.Money(r.Transferencia) + ".";
                MessageBox.Show(msg + aviso, "AllaLia");
                Cargar();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }
}
