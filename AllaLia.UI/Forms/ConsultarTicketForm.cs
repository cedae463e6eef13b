/*
 * Lists the tickets in a date range, narrows them in memory by folio text, shows the lines of the
 * selected ticket and offers print, cash drawer and cancel actions. Cargar asks the sales service
 * for the range and caches the result in _tickets. FiltrarLista rebuilds the list grid from that
 * cache without a new query, then refreshes the detail. CargarDetalle fetches the full sale for
 * the selected row into _ventaActual, and printing and cancelling act on that sale. After a
 * cancellation Cargar runs again so the state column shows the change.
 */
using AllaLia.Core.Models;
using AllaLia.Printing;
using AllaLia.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace AllaLia.UI.Forms
{
    /// <summary>Consulta de tickets: listado por fecha, búsqueda por folio y detalle de un ticket.</summary>
    public class ConsultarTicketForm : Form
    {
        private readonly AppServices _s;
        private DateTimePicker _dtDesde, _dtHasta;
        private TextBox _txtFolio;
        private DataGridView _gridLista, _gridDetalle;
        private Label _lblImporte;
        /// <summary>
        /// Holds the tickets from the last query; the folio filter only narrows this list, so new
        /// dates take effect only through Buscar.
        /// </summary>
        private System.Collections.Generic.List<AllaLia.Core.Dtos.VentaResumen> _tickets = new System.Collections.Generic.List<AllaLia.Core.Dtos.VentaResumen>();
        /// <summary>
        /// Full sale for the selected row, or null when no row is selected or the sale is not
        /// found; it is reset on every detail refresh.
        /// </summary>
        private Venta _ventaActual;

        public ConsultarTicketForm(AppServices s)
        {
            _s = s;
            ConstruirUi();
            Cargar();
        }

        private void ConstruirUi()
        {
            Text = "Consultar Ticket";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1000, 660);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            // ======== Encabezado ========
            Panel header = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Header };
            header.Controls.Add(new Label { Text = "  Consultar Ticket", ForeColor = Color.White, Font = UiTheme.FuenteTitulo, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });

            // ======== Filtros ========
            Panel filtros = new Panel { Dock = DockStyle.Top, Height = 50, Padding = new Padding(10, 8, 10, 8) };
            filtros.Controls.Add(new Label { Text = "Del:", Left = 6, Top = 16, Width = 32 });
            _dtDesde = new DateTimePicker { Left = 40, Top = 12, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            filtros.Controls.Add(new Label { Text = "Al:", Left = 170, Top = 16, Width = 26 });
            _dtHasta = new DateTimePicker { Left = 198, Top = 12, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            filtros.Controls.Add(_dtDesde);
            filtros.Controls.Add(_dtHasta);
            filtros.Controls.Add(new Label { Text = "# Ticket:", Left = 332, Top = 16, Width = 60 });
            _txtFolio = new TextBox { Left = 396, Top = 12, Width = 140 };
            // The list is filtered on every keystroke against the cached tickets, with no query to
            // the sales service.
            _txtFolio.TextChanged += (a, b) => FiltrarLista();
            filtros.Controls.Add(_txtFolio);
            Button buscar = new Button { Text = "Buscar", Left = 548, Top = 10, Width = 100, Height = 30 };
            UiTheme.EstiloBoton(buscar, UiTheme.Acento);
            // The height is set again after styling so the final value is 30 pixels whatever
            // EstiloBoton applies.
            buscar.Height = 30;
            buscar.Click += (a, b) => Cargar();
            filtros.Controls.Add(buscar);

            // ======== Tabla de tickets ========
            _gridLista = new DataGridView { Dock = DockStyle.Top, Height = 220 };
            UiTheme.EstiloGrid(_gridLista);
            _gridLista.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _gridLista.Columns.Add(Col("Folio", "Ticket", 140));
            _gridLista.Columns.Add(Col("Importe", "Importe", 130, false, true));
            _gridLista.Columns.Add(Col("Atendio", "Atendió", 220, true));
            _gridLista.Columns.Add(Col("Fecha", "Fecha", 200));
            _gridLista.Columns.Add(Col("Estado", "Estado", 130));
            // Mono raises SelectionChanged while the form is disposed; the detail grid is gone by then.
            _gridLista.SelectionChanged += (a, b) => { if (!Disposing && !IsDisposed) CargarDetalle(); };

            // ======== Detalle del ticket ========
            Label lblDet = new Label { Dock = DockStyle.Top, Height = 26, Text = "  Detalle del Ticket", Font = new Font("Segoe UI", 11f, FontStyle.Bold), ForeColor = UiTheme.Primario };
            _gridDetalle = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_gridDetalle);
            _gridDetalle.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _gridDetalle.Columns.Add(Col("Cant", "Cantidad", 90, false, true));
            _gridDetalle.Columns.Add(Col("Prod", "Producto", 320, true));
            _gridDetalle.Columns.Add(Col("Precio", "Precio", 110, false, true));
            _gridDetalle.Columns.Add(Col("Promo", "Promoción", 110));
            _gridDetalle.Columns.Add(Col("Desc", "Descuento", 110, false, true));
            _gridDetalle.Columns.Add(Col("Imp", "Importe", 120, false, true));

            // ======== Pie: importe + acciones ========
            Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = 58, Padding = new Padding(10, 8, 10, 8) };
            _lblImporte = new Label { Dock = DockStyle.Left, Width = 300, Font = new Font("Segoe UI", 14f, FontStyle.Bold), ForeColor = UiTheme.Peligro, TextAlign = ContentAlignment.MiddleLeft };
            Button cajon = Boton("🗄 Abrir cajón", UiTheme.TextoSuave, () => AbrirCajon());
            Button imp = Boton("🖨 Imprimir", UiTheme.Acento, () => Imprimir());
            Button can = Boton("✖ Cancelar ticket", UiTheme.Peligro, () => CancelarTicket());
            Button cerrar = Boton("Cerrar", UiTheme.Primario, () => Close());
            // With right-to-left flow, the first button added sits furthest right, so from left to
            // right the order reads: drawer, print, cancel, close.
            FlowLayoutPanel acciones = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 660, FlowDirection = FlowDirection.RightToLeft };
            acciones.Controls.Add(cerrar);
            acciones.Controls.Add(can);
            acciones.Controls.Add(imp);
            acciones.Controls.Add(cajon);
            bottom.Controls.Add(acciones);
            bottom.Controls.Add(_lblImporte);

            // WinForms lays out docked controls starting from the last one added. The header and
            // filters therefore take the top first, then the list and its label, the bottom panel
            // takes the foot, and the Fill detail grid gets whatever space remains.
            Controls.Add(_gridDetalle);
            Controls.Add(lblDet);
            Controls.Add(_gridLista);
            Controls.Add(bottom);
            Controls.Add(filtros);
            Controls.Add(header);
        }

        /// <summary>
        /// Wraps the action in a click handler and gives every footer button the same size and
        /// margin.
        /// </summary>
        private Button Boton(string t, Color c, Action a)
        {
            Button b = new Button { Text = t, Width = 150, Height = 40, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, c);
            b.Click += (s, e) => a();
            return b;
        }
        /// <summary>
        /// A fill column absorbs the spare grid width, and right alignment is used for the numeric
        /// columns.
        /// </summary>
        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false, bool right = false)
        {
            DataGridViewTextBoxColumn c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return c;
        }

        private void Cargar()
        {
            // Both pickers start at today, so the first load asks for today's tickets.
            _tickets = _s.Ventas.ListarTickets(_dtDesde.Value, _dtHasta.Value);
            FiltrarLista();
        }

        private void FiltrarLista()
        {
            // The match is a case-insensitive substring: "012" keeps folio "A-0123". A null folio
            // counts as empty and is dropped whenever the filter has text.
            string filtro = _txtFolio.Text.Trim().ToLowerInvariant();
            _gridLista.Rows.Clear();
            foreach (AllaLia.Core.Dtos.VentaResumen t in _tickets)
            {
                if (filtro.Length > 0 && (t.Folio ?? "").ToLowerInvariant().IndexOf(filtro) < 0) continue;
                // The state "cancelada" is shown as Cancelada; every other state value is shown as
                // Finalizada.
                _gridLista.Rows.Add(t.Folio, UiTheme.Money(t.Total), t.UsuarioNombre, t.Fecha.ToString("dd/MM/yyyy HH:mm"), t.Estado == "cancelada" ? "Cancelada" : "Finalizada");
            }
            // The detail is refreshed after the rebuild because the selected row may have changed
            // or vanished, which clears it.
            CargarDetalle();
        }

        private AllaLia.Core.Dtos.VentaResumen TicketSeleccionado()
        {
            if (_gridLista.CurrentRow == null) return null;
            // The row is matched back to the cache by folio text; Find returns the first match, or
            // null when none matches.
            string folio = _gridLista.CurrentRow.Cells["Folio"].Value as string;
            return _tickets.Find(t => t.Folio == folio);
        }

        private void CargarDetalle()
        {
            _gridDetalle.Rows.Clear();
            _lblImporte.Text = "";
            _ventaActual = null;
            AllaLia.Core.Dtos.VentaResumen sel = TicketSeleccionado();
            if (sel == null) return;
            // The sale is fetched again by id so the detail shows the stored lines and state
            // rather than the summary row.
            _ventaActual = _s.Ventas.ObtenerPorId(sel.Id);
            if (_ventaActual == null) return;
            foreach (DetalleVenta d in _ventaActual.Detalles)
            {
                _gridDetalle.Rows.Add(
                    d.Cantidad.ToString("0.###"), d.Descripcion, UiTheme.Money(d.PrecioUnitario),
                    "-", d.Descuento > 0 ? UiTheme.Money(d.Descuento) : "-", UiTheme.Money(d.Subtotal));
            }
            _lblImporte.Text = "Importe Pagado:  " + UiTheme.Money(_ventaActual.Total);
        }

        private void Imprimir()
        {
            // Printing needs a loaded sale; a failure while building or printing the ticket is
            // shown without closing the form.
            if (_ventaActual == null) { MessageBox.Show("Seleccione un ticket.", "AllaLia"); return; }
            try
            {
                var ticket = _s.Ventas.ConstruirTicket(_ventaActual, _ventaActual.UsuarioNombre, _ventaActual.Total, 0);
                _s.Ventas.ImprimirTicket(ticket);
                MessageBox.Show("Ticket enviado a la impresora.", "AllaLia");
            }
            catch (Exception ex) { MessageBox.Show("No se pudo imprimir:\n" + ex.Message, "AllaLia"); }
        }

        private void AbrirCajon()
        {
            // The drawer opens through the printer named in the settings, not through the ticket
            // that is selected.
            try { _s.Printer.AbrirCajon(_s.Config.TicketImpresora); }
            catch (Exception ex) { MessageBox.Show("No se pudo abrir el cajón:\n" + ex.Message, "AllaLia"); }
        }

        private void CancelarTicket()
        {
            if (_ventaActual == null) { MessageBox.Show("Seleccione un ticket.", "AllaLia"); return; }
            // Checks run in order: a selection, not already cancelled, the permission, then a
            // reason. A dismissed prompt or an empty reason stops here with nothing changed.
            if (_ventaActual.Estado == "cancelada") { MessageBox.Show("El ticket ya está cancelado.", "AllaLia"); return; }
            if (!PermisoHelper.Asegurar(_s, this, "venta.cancelar", "Cancelar ticket")) return;
            string motivo = PromptForm.Texto(this, "Cancelar ticket", "Motivo de la cancelación:", "", false);
            if (string.IsNullOrWhiteSpace(motivo)) return;
            try
            {
                // With no open cash box the cancellation is sent with a null box id.
                int? cajaId = _s.Session.CajaActual == null ? null : (int?)_s.Session.CajaActual.Id;
                AllaLia.Core.Dtos.DevolucionResultado r = _s.Ventas.Cancelar(_ventaActual.Id, _s.Session.UsuarioActual.Id, motivo, true, cajaId);
                string aviso = "";
                // The audit call sits in its own try so that, once the cancellation has succeeded,
                // an audit failure only adds a notice and is not reported as a failed cancel.
                try { _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "venta.cancelar", "ventas", _ventaActual.Id.ToString(), motivo); }
                catch (Exception auditEx) { aviso = "\nAviso: no se pudo agregar la auditoría secundaria: " + auditEx.Message; }
                string msg = "Ticket cancelado y existencias reintegradas.";
                // Only the payment methods with a refund above zero are listed in the message.
                if (r.Efectivo > 0) msg += "\nSalida de efectivo: " + UiTheme.Money(r.Efectivo) + ".";
                if (r.Tarjeta > 0) msg += "\nReembolsa en la terminal: " + UiTheme.Money(r.Tarjeta) + ".";
                if (r.Transferencia > 0) msg += "\nReembolsa por transferencia: " + UiTheme.Money(r.Transferencia) + ".";
                MessageBox.Show(msg + aviso, "AllaLia");
                // Reloading the list also refreshes the detail, so the cancelled state appears
                // right away.
                Cargar();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "AllaLia"); }
        }
    }
}
