/*
 * Manages the wash-service catalogue and previews sale tickets. ServiciosLavadoForm lists services
 * with a price for each vehicle type, keeping _datos in grid row order so the current row index
 * picks the matching object. Its buttons either open ServicioLavadoEditForm or ask for
 * confirmation, and then reload from AppServices. The edit dialog parses the fields into the given
 * item or a new one and passes it to Crear or Actualizar. TicketPreviewForm shows a text preview
 * of a ticket, with an optional logo, and can print it.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using AllaLia.Core.Models;

namespace AllaLia.UI.Forms
{
    public class ServiciosLavadoForm : Form
    {
        private readonly AppServices _s;
        private readonly DataGridView _grid;
        /// <summary>
        /// Holds the services in grid row order; Sel indexes straight into this list, so it must be
        /// replaced together with the rows, as Cargar does.
        /// </summary>
        private List<ServicioLavado> _datos = new List<ServicioLavado>();

        public ServiciosLavadoForm(AppServices s)
        {
            _s = s;
            Text = "Servicios y precios";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(900, 560);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;
            var header = new Panel{ Dock = DockStyle.Top, Height = 58, BackColor = UiTheme.Header };
            header.Controls.Add(new Label{ Text="  Servicios y precios por tipo de vehículo", Dock=DockStyle.Fill, ForeColor=Color.White, Font=UiTheme.FuenteTitulo, TextAlign=ContentAlignment.MiddleLeft });

            _grid = new DataGridView{ Dock=DockStyle.Fill }; UiTheme.EstiloGrid(_grid);
            // None keeps the widths passed to Col, while the Nombre column, created with fill set,
            // stretches over the leftover width.
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Nombre","Servicio",260,true));
            _grid.Columns.Add(Col("Auto","Automóvil",120));
            _grid.Columns.Add(Col("Suv","SUV / Pickup",130));
            _grid.Columns.Add(Col("Moto","Motocicleta",120));
            _grid.Columns.Add(Col("Duracion","Minutos",90));
            // RowIndex is -1 when the header is double-clicked, so only data rows open the editor.
            _grid.CellDoubleClick += (o,e)=> { if (e.RowIndex>=0) Editar(); };

            var bar = new FlowLayoutPanel{ Dock=DockStyle.Bottom, Height=62, Padding=new Padding(8) };
            bar.Controls.Add(Boton("Nuevo servicio", UiTheme.Primario, Nuevo));
            bar.Controls.Add(Boton("Editar", UiTheme.Acento, Editar));
            bar.Controls.Add(Boton("Desactivar", UiTheme.Peligro, Eliminar));

            // The Fill grid is added first and the docked bars after, so the header and button bar
            // take their edges and the grid fills what remains.
            Controls.Add(_grid); Controls.Add(bar); Controls.Add(header);
            Cargar();
        }

        private void Cargar()
        {
            _datos = _s.ServiciosLavado.Listar(true);
            _grid.Rows.Clear();
            foreach (var item in _datos)
                _grid.Rows.Add(item.Nombre, UiTheme.Money(item.PrecioAuto), UiTheme.Money(item.PrecioSuvPickup), UiTheme.Money(item.PrecioMoto), item.DuracionMinutos);
        }

        private ServicioLavado Sel()
        {
            // With an empty grid CurrentRow is null and i becomes -1; the bounds check also
            // returns null if the rows and _datos differ in length.
            int i = _grid.CurrentRow == null ? -1 : _grid.CurrentRow.Index;
            return i < 0 || i >= _datos.Count ? null : _datos[i];
        }

        private void Nuevo()
        {
            // A new service reloads the list only when the dialog returns OK.
            using (var f = new ServicioLavadoEditForm(_s, null)) if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }

        private void Editar()
        {
            var item = Sel(); if (item == null) return;
            // Reloads even on cancel: a failed save has already written the typed values into item.
            using (var f = new ServicioLavadoEditForm(_s, item)) f.ShowDialog(this);
            Cargar();
        }

        private void Eliminar()
        {
            var item = Sel(); if (item == null) return;
            // The service call and the reload run only after the user answers Yes.
            if (MessageBox.Show($"¿Desactivar el servicio '{item.Nombre}'?", "AllaLia", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            { _s.ServiciosLavado.Eliminar(item.Id); Cargar(); }
        }

        // ---------- helpers de UI ----------
        private static DataGridViewTextBoxColumn Col(string n, string h, int w, bool fill = false)
        { var c = new DataGridViewTextBoxColumn { Name = n, HeaderText = h, Width = w }; if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill; return c; }
        /// <summary>
        /// Wraps the action in a Click handler so Nuevo, Editar and Eliminar can be passed as
        /// method groups; the colour goes to UiTheme.EstiloBoton.
        /// </summary>
        private static Button Boton(string t, Color c, System.Action a)
        { var b = new Button{ Text = t, Width = 165, Height = 42, Margin = new Padding(4) }; UiTheme.EstiloBoton(b, c); b.Click += (s, e) => a(); return b; }
    }

    /// <summary>
    /// A null item means creating a new service; otherwise the passed object itself is overwritten
    /// on save, so the caller's instance changes before the list reloads.
    /// </summary>
    public class ServicioLavadoEditForm : Form
    {
        private readonly AppServices _s;
        private readonly ServicioLavado _item;
        private TextBox _nombre, _descripcion, _auto, _suv, _moto, _duracion;
        public ServicioLavadoEditForm(AppServices s, ServicioLavado item)
        {
            _s = s; _item = item;
            Text = item == null ? "Nuevo servicio" : "Editar servicio"; StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(520, 450); BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;
            // Running top coordinate, which Campo advances by 76 per field. Traced: Nombre label
            // 18, box 42; Descripción 94/118; price labels 170, boxes 194; duration 242/266,
            // ending at 318, above the buttons fixed at 382.
            int y = 18;
            _nombre = Campo("Nombre del servicio", ref y);
            _descripcion = Campo("Descripción", ref y);
            // Etiquetas y cajas de precio (3 columnas)
            var lAuto = new Label { Text = "Precio automóvil", Left = 20, Top = y, Width = 145 };
            var lSuv = new Label { Text = "Precio SUV / Pickup", Left = 185, Top = y, Width = 145 };
            var lMoto = new Label { Text = "Precio motocicleta", Left = 350, Top = y, Width = 145 };
            y += 24;
            // The boxes share the label lefts 20, 185 and 350 at width 145, leaving 20-pixel gaps;
            // y moved down 24 so they sit under their labels.
            _auto = new TextBox { Left = 20, Top = y, Width = 145 };
            _suv = new TextBox { Left = 185, Top = y, Width = 145 };
            _moto = new TextBox { Left = 350, Top = y, Width = 145 };
            y += 48;
            Controls.AddRange(new Control[] { lAuto, lSuv, lMoto, _auto, _suv, _moto });
            _duracion = Campo("Duración estimada (minutos)", ref y);

            var guardar = new Button { Text = "Guardar", Left = 220, Top = 382, Width = 135, Height = 44 };
            // Its DialogResult closes the dialog with Cancel without running Guardar.
            var cancelar = new Button { Text = "Cancelar", Left = 365, Top = 382, Width = 130, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(guardar); UiTheme.EstiloBoton(cancelar, UiTheme.TextoSuave);
            guardar.Click += (o, e) => Guardar();
            Controls.Add(guardar); Controls.Add(cancelar); AcceptButton = guardar; CancelButton = cancelar;
            // "0.##" writes at most two decimals and drops trailing zeros, so 150.50 becomes
            // "150.5" and 200 becomes "200", in the current culture that Guardar parses back.
            if (item != null) { _nombre.Text = item.Nombre; _descripcion.Text = item.Descripcion; _auto.Text = item.PrecioAuto.ToString("0.##"); _suv.Text = item.PrecioSuvPickup.ToString("0.##"); _moto.Text = item.PrecioMoto.ToString("0.##"); _duracion.Text = item.DuracionMinutos.ToString(); }
            else _duracion.Text = "30";
        }

        /// <summary>
        /// Adds a full-width label and text box at y and advances y by 76 (24 down to the box, 52
        /// after it), handing the new value back through ref.
        /// </summary>
        private TextBox Campo(string etiqueta, ref int y)
        { Controls.Add(new Label { Text = etiqueta, Left = 20, Top = y, Width = 475 }); y += 24; var tb = new TextBox { Left = 20, Top = y, Width = 475 }; Controls.Add(tb); y += 52; return tb; }

        private void Guardar()
        {
            try
            {
                decimal a, su, m; int d;
                // All four fields must parse or nothing is written; NumberStyles.Number accepts a
                // leading sign and thousands separators, and the ArgumentException lands in the
                // catch below.
                if (!decimal.TryParse(_auto.Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out a)
                    || !decimal.TryParse(_suv.Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out su)
                    || !decimal.TryParse(_moto.Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out m)
                    || !int.TryParse(_duracion.Text, out d))
                    throw new System.ArgumentException("Revise precios y duración.");
                var item = _item ?? new ServicioLavado();
                item.Nombre = _nombre.Text; item.Descripcion = _descripcion.Text;
                item.PrecioAuto = a; item.PrecioSuvPickup = su; item.PrecioMoto = m;
                // Activo is set to true on every save, for new and edited services alike.
                item.DuracionMinutos = d; item.Activo = true;
                if (_item == null) _s.ServiciosLavado.Crear(item); else _s.ServiciosLavado.Actualizar(item);
                // OK is set only after Crear or Actualizar returns without throwing, so a new
                // service reloads the list only on a successful save.
                DialogResult = DialogResult.OK; Close();
            }
            catch (System.Exception ex) { MessageBox.Show(ex.Message, "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }

    // Previsualización e impresión del ticket.

    public class TicketPreviewForm : Form
    {
        private readonly AppServices _s;
        private readonly AllaLia.Core.Dtos.TicketData _ticket;
        public TicketPreviewForm(AppServices s, AllaLia.Core.Dtos.TicketData ticket, string mensaje)
        {
            _s = s; _ticket = ticket;
            Text = "Ticket"; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(380, 560); BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            var lbl = new Label { Text = mensaje, Dock = DockStyle.Top, Height = 50, ForeColor = UiTheme.Primario, Font = UiTheme.FuenteGrande, Padding = new Padding(8) };
            var tb = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Font = new System.Drawing.Font("Consolas", 9.5f), Text = s.Ventas.VistaPreviaTicket(ticket),
                BackColor = System.Drawing.Color.White
            };
            var panelBtn = new Panel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(8) };
            var bImprimir = new Button { Text = "Imprimir", Dock = DockStyle.Left, Width = 160 };
            UiTheme.EstiloBoton(bImprimir); bImprimir.Click += (o, e) => Imprimir();
            var bCerrar = new Button { Text = "Cerrar", Dock = DockStyle.Right, Width = 120, DialogResult = DialogResult.OK };
            UiTheme.EstiloBoton(bCerrar, UiTheme.TextoSuave);
            panelBtn.Controls.Add(bImprimir); panelBtn.Controls.Add(bCerrar);

            // Added in this order (tb, then the optional logo, the button panel and lbl), lbl
            // takes the top strip, the logo sits under it and the text fills the rest.
            Controls.Add(tb);
            if (!string.IsNullOrEmpty(ticket.LogoPng))
            {
                try
                {
                    // Invalid base64 or image data throws and is swallowed by the empty catch, so
                    // the preview opens without a logo.
                    var bytes = System.Convert.FromBase64String(ticket.LogoPng);
                    using (var ms = new System.IO.MemoryStream(bytes))
                    using (var src = System.Drawing.Image.FromStream(ms))
                    {
                        // The Bitmap copy no longer needs the stream, which GDI+ requires for the
                        // lifetime of an image loaded from it, so ms and src can be disposed when
                        // the using blocks end.
                        var logo = new PictureBox
                        {
                            Image = new System.Drawing.Bitmap(src), Dock = DockStyle.Top, Height = 105,
                            SizeMode = PictureBoxSizeMode.Zoom, BackColor = System.Drawing.Color.White
                        };
                        // PictureBox does not dispose its Image, so the copied bitmap is released
                        // when the control is disposed.
                        logo.Disposed += (sender, args) => logo.Image?.Dispose();
                        Controls.Add(logo);
                    }
                }
                catch (System.Exception) { }
            }
            Controls.Add(panelBtn); Controls.Add(lbl);
        }

        private void Imprimir()
        {
            // A failure shows the exception message and points the user to the printer settings;
            // the form stays open either way.
            try { _s.Ventas.ImprimirTicket(_ticket); MessageBox.Show("Ticket enviado a la impresora.", "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            catch (System.Exception ex) { MessageBox.Show("No se pudo imprimir:\n" + ex.Message + "\n\nConfigure la impresora en Configuración.", "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }
}
