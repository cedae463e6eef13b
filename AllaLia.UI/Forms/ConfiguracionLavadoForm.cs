/*
 * Builds a scrolling settings dialog, fills it from the configuration store, and writes it back as
 * one dictionary of string keys. Small helper methods stack the controls from top to bottom and
 * share a running vertical offset. The constructor creates every control, calls Cargar to load the
 * current values, then attaches the online settings sections. Guardar checks the business name and
 * the tax rate, turns checkboxes into "1"/"0" and lets the logo editor add its own keys. It then
 * saves everything in one call and records an audit entry. A failed check or save shows a warning
 * and leaves the dialog open.
 */
using AllaLia.Data;
using AllaLia.Printing;
using AllaLia.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace AllaLia.UI.Forms
{
    /// <summary>Configuración general de AllaLia (datos del negocio, ticket, impuestos, respaldos).</summary>
    public class ConfiguracionLavadoForm : Form
    {
        private readonly AppServices _s;
        private BusinessLogoEditor _logo;
        private TextBox _nombre, _sucursal, _direccion, _telefono, _rfc, _mensaje, _moneda, _tasa, _carpeta;
        private ComboBox _tema, _ancho, _impresora;
        private CheckBox _cajon, _impuesto, _incluido, _respaldo;

        public ConfiguracionLavadoForm(AppServices s)
        {
            _s = s;
            Text = "Configuración de AllaLia";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(600, 680);
            MinimumSize = new Size(560, 600);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            Panel content = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(20) };
            // Running vertical offset: each helper places its controls at y and advances it
            // through the ref parameter, so the order of the calls below is the order on screen.
            int y = 8;

            // Shortcut to manage account & online services
            Button cuentaBtn = new Button
            {
                Name = "ConfigurarCuentaServicios",
                Text = "Cuenta y servicios en línea",
                Left = 16, Top = y, Width = 360, Height = 44,
            };
            UiTheme.EstiloBoton(cuentaBtn);
            cuentaBtn.Click += (a, b) => {
                // The account dialog opens only if the user holds the "configuracion.editar"
                // permission; otherwise the click does nothing further.
                if (!PermisoHelper.Asegurar(_s, this, "configuracion.editar", "Configurar servicios")) return;
                using (AccountCloudForm form = new AccountCloudForm(_s, null, null))
                {
                    form.ShowDialog(this);
                }
            };
            content.Controls.Add(cuentaBtn);
            y += 58;

            Seccion(content, "Apariencia", ref y);
            _tema = Combo(content, "Tema de color", ref y);
            foreach (var t in UiTheme.Temas) _tema.Items.Add(t.Item2);

            Seccion(content, "Datos del lavado", ref y);
            _nombre = Campo(content, "Nombre del negocio", ref y);
            _sucursal = Campo(content, "Sucursal (opcional)", ref y);
            _direccion = Campo(content, "Dirección", ref y);
            _telefono = Campo(content, "Teléfono", ref y);
            _rfc = Campo(content, "RFC", ref y);
            // The logo editor reads its stored values through a lookup over the configuration with
            // "" as the default, and it takes a fixed 225 pixels of height.
            _logo = new BusinessLogoEditor(key => _s.Config.Get(key, "")) { Left = 16, Top = y };
            content.Controls.Add(_logo);
            y += 225;
            // This callback reads _ancho when a preview is requested, not when it is created,
            // which matters because _ancho is only assigned further down. Index 0 selects 58 mm
            // with raster58; any other index selects 80 mm with raster80.
            _logo.PreviewRequested = (png, raster58, raster80) =>
            {
                AllaLia.Core.Dtos.TicketData sample = new AllaLia.Core.Dtos.TicketData
                {
                    NegocioNombre = _nombre.Text,
                    AnchoMm = _ancho.SelectedIndex == 0 ? 58 : 80,
                    LogoPng = png,
                    LogoRaster = _ancho.SelectedIndex == 0 ? raster58 : raster80,
                    Folio = "VISTA PREVIA",
                    Fecha = DateTime.Now,
                    Mensaje = "Prueba del logo. No registra una venta."
                };
                // The sample ticket is only displayed, and the preview dialog is disposed when it
                // closes.
                using (TicketPreviewForm form = new TicketPreviewForm(_s, sample, "Vista previa: no registra una venta"))
                    form.ShowDialog(this);
            };

            Seccion(content, "Ticket e impresora", ref y);
            _mensaje = Campo(content, "Mensaje al final del ticket", ref y);
            _ancho = Combo(content, "Tamaño del ticket", ref y);
            _ancho.Items.AddRange(new object[] { "58 mm", "80 mm" });
            _impresora = Combo(content, "Impresora de tickets", ref y);
            // Index 0 is the "no printer" placeholder; Cargar falls back to it and Guardar saves
            // an empty name for it.
            _impresora.Items.Add("(ninguna)");
            foreach (string p in _s.Printer.ListarImpresoras()) _impresora.Items.Add(p);
            _cajon = Check(content, "Abrir cajón al cobrar en efectivo", ref y);

            Seccion(content, "Impuestos y moneda", ref y);
            _moneda = Campo(content, "Símbolo de moneda", ref y);
            _impuesto = Check(content, "Cobrar impuesto (IVA)", ref y);
            _tasa = Campo(content, "Tasa de impuesto (%)", ref y);
            _incluido = Check(content, "Los precios ya incluyen el impuesto", ref y);

            Seccion(content, "Respaldos", ref y);
            _carpeta = Campo(content, "Carpeta de respaldos", ref y);
            _respaldo = Check(content, "Crear respaldo automático diario", ref y);

            // Sizing the scroll area to the final offset plus a margin lets the scrollbar reach
            // the last checkbox.
            content.AutoScrollMinSize = new Size(0, y + 30);

            Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(10), BackColor = Color.White };
            Button guardar = new Button { Text = "Guardar configuración", Dock = DockStyle.Right, Width = 210 };
            UiTheme.EstiloBoton(guardar);
            guardar.Click += (a, b) => Guardar();
            bottom.Controls.Add(guardar);

            Controls.Add(content);
            Controls.Add(bottom);
            // Cargar can only run here, once every field and combo exists and the combos have
            // their items.
            Cargar();
            OnlineSettingsSections.Attach(this, _s);
        }

        private void Cargar()
        {
            var c = _s.Config;
            // The first theme is the fallback: if the stored key, such as one no longer in
            // UiTheme.Temas, matches nothing, index 0 stays selected.
            string tema = c.Get("ui.tema", "azul");
            _tema.SelectedIndex = 0;
            for (int i = 0; i < UiTheme.Temas.Length; i++) if (UiTheme.Temas[i].Item1 == tema) _tema.SelectedIndex = i;
            _nombre.Text = c.Get("negocio.nombre", "ALLALIA");
            _sucursal.Text = c.Get("negocio.sucursal", "");
            _direccion.Text = c.Get("negocio.direccion", "");
            _telefono.Text = c.Get("negocio.telefono", "");
            _rfc.Text = c.Get("negocio.rfc", "");
            _mensaje.Text = c.Get("ticket.mensaje", "");
            // Any stored width other than 58 is shown as 80 mm.
            _ancho.SelectedIndex = c.TicketAncho == 58 ? 0 : 1;
            // A stored printer that is not installed gives IndexOf -1, and the next line turns
            // that into "(ninguna)".
            int indice = string.IsNullOrWhiteSpace(c.TicketImpresora) ? 0 : _impresora.Items.IndexOf(c.TicketImpresora);
            _impresora.SelectedIndex = indice < 0 ? 0 : indice;
            _cajon.Checked = c.AbrirCajon;
            _moneda.Text = c.MonedaSimbolo;
            _impuesto.Checked = c.ImpuestoActivo;
            // The rate is stored as a fraction and shown as a percentage in the current culture:
            // 0.16 appears as "16" and 0.085 as "8.5" (or "8,5" with a comma culture).
            _tasa.Text = (c.ImpuestoTasa * 100).ToString("0.##", CultureInfo.CurrentCulture);
            _incluido.Checked = c.ImpuestoIncluido;
            // An empty stored folder shows the default backups directory, so saving without edits
            // stores that path.
            _carpeta.Text = string.IsNullOrWhiteSpace(c.RespaldoCarpeta) ? AppPaths.DefaultBackupsDirectory : c.RespaldoCarpeta;
            // Automatic backups count as on when the key has never been saved.
            _respaldo.Checked = c.GetBool("respaldo.automatico", true);
        }

        private void Guardar()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_nombre.Text)) throw new ArgumentException("El nombre del negocio es obligatorio.");
                decimal tasa;
                // The rate is parsed with the same culture Cargar used to format it. Values 0
                // through 100 inclusive pass, while "abc" or "150" throw and end up in the warning
                // box.
                if (!decimal.TryParse(_tasa.Text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out tasa) || tasa < 0 || tasa > 100)
                    throw new ArgumentException("La tasa de impuesto debe estar entre 0 y 100.");
                // A combo with no selection falls back to the first theme instead of indexing at
                // -1.
                string tema = UiTheme.Temas[_tema.SelectedIndex < 0 ? 0 : _tema.SelectedIndex].Item1;
                var d = new Dictionary<string, string>
                {
                    { "ui.tema", tema },
                    { "negocio.nombre", _nombre.Text.Trim() },
                    { "negocio.sucursal", _sucursal.Text.Trim() },
                    { "negocio.direccion", _direccion.Text.Trim() },
                    { "negocio.telefono", _telefono.Text.Trim() },
                    { "negocio.rfc", _rfc.Text.Trim() },
                    { "ticket.mensaje", _mensaje.Text.Trim() },
                    { "ticket.ancho", _ancho.SelectedIndex == 0 ? "58" : "80" },
                    { "ticket.impresora", _impresora.SelectedIndex <= 0 ? "" : Convert.ToString(_impresora.SelectedItem) },
                    { "ticket.abrir_cajon", _cajon.Checked ? "1" : "0" },
                    { "moneda.simbolo", string.IsNullOrWhiteSpace(_moneda.Text) ? "$" : _moneda.Text.Trim() },
                    { "impuesto.activo", _impuesto.Checked ? "1" : "0" },
                    { "impuesto.tasa", (tasa / 100m).ToString(CultureInfo.InvariantCulture) },
                    { "impuesto.incluido", _incluido.Checked ? "1" : "0" },
                    { "respaldo.carpeta", _carpeta.Text.Trim() },
                    { "respaldo.automatico", _respaldo.Checked ? "1" : "0" },
                };
                // The logo editor adds its keys to the same dictionary, so the logo and the form
                // fields are saved together in one call.
                _logo.Apply(d);
                _s.Config.GuardarVarios(d);
                // The audit entry records only the current user and the action, with no details of
                // what changed.
                _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "configuracion.editar", null, null, null);
                // The dialog closes only after a successful save; any exception above skips this
                // line and keeps the edits on screen.
                MessageBox.Show("Configuración guardada. El tema se aplicará al reiniciar.", "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// A section title adds 6 pixels of space above it and advances y by 40 in total.
        /// </summary>
        private static void Seccion(Panel p, string titulo, ref int y)
        {
            y += 6;
            p.Controls.Add(new Label { Text = titulo, Left = 20, Top = y, Width = 520, Font = UiTheme.FuenteGrande, ForeColor = UiTheme.Primario });
            y += 34;
        }
        /// <summary>
        /// A label followed by a text box advances y by 73 pixels.
        /// </summary>
        private static TextBox Campo(Panel p, string etiqueta, ref int y)
        {
            p.Controls.Add(new Label { Text = etiqueta, Left = 20, Top = y, Width = 520 });
            y += 23;
            TextBox txt = new TextBox { Left = 20, Top = y, Width = 520 };
            p.Controls.Add(txt);
            y += 50;
            return txt;
        }
        /// <summary>
        /// DropDownList style restricts the user to the listed items; the block advances y by 73
        /// pixels, the same as Campo.
        /// </summary>
        private static ComboBox Combo(Panel p, string etiqueta, ref int y)
        {
            p.Controls.Add(new Label { Text = etiqueta, Left = 20, Top = y, Width = 520 });
            y += 23;
            ComboBox cb = new ComboBox { Left = 20, Top = y, Width = 520, DropDownStyle = ComboBoxStyle.DropDownList };
            p.Controls.Add(cb);
            y += 50;
            return cb;
        }
        /// <summary>
        /// A checkbox carries its own text, so it needs no label and advances y by only 36 pixels.
        /// </summary>
        private static CheckBox Check(Panel p, string etiqueta, ref int y)
        {
            CheckBox cb = new CheckBox { Text = etiqueta, Left = 20, Top = y, Width = 520, Height = 28 };
            p.Controls.Add(cb);
            y += 36;
            return cb;
        }
    }
}
