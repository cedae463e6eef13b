/*
 * Dialog that creates or edits one promotion and returns OK only after the promotions service
 * accepts it. The constructor lays out labeled controls from top to bottom through Agregar and
 * fills the product list. When editing, it also copies the existing promotion into the controls.
 * Guardar reads the controls back into a new Promocion, keeping the edited item's Id or 0 for a
 * new one, and turns each unchecked date picker into null. Any exception from the service is shown
 * as a warning and the dialog stays open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AllaLia.Core.Models;

namespace AllaLia.UI.Forms
{
    /// <summary>Alta/edición de una promoción (precio promo de un producto). OK cuando quedó guardada.</summary>
    public class PromocionEditForm : Form
    {
        private readonly AppServices _s;
        /// <summary>
        /// The promotion being edited, or null for a new one; it sets the title, whether the
        /// controls are prefilled, and whether Guardar calls Crear or Actualizar.
        /// </summary>
        private readonly Promocion _item;
        private readonly TextBox _nombre;
        private readonly ComboBox _producto;
        private readonly NumericUpDown _precio;
        private readonly CheckBox _activa;
        private readonly DateTimePicker _desde, _hasta;

        public PromocionEditForm(AppServices s, Promocion p)
        {
            _s = s; _item = p; Text = p == null ? "Nueva promoción" : "Editar promoción";
            StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(440, 470); BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;
            // Running top edge: each Agregar call places a label at y and its control 22 pixels
            // lower, then moves y on by 68, so starting at 16 the second label lands at 84; the
            // call order is the on-screen order.
            int y = 16;
            _nombre = Agregar("Nombre de la promoción *", new TextBox(), ref y);
            _producto = Agregar("Producto *", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Nombre" }, ref y);
            // The items are the Producto objects themselves; DisplayMember shows their Nombre, and
            // the selection code later casts them back to Producto.
            foreach (var x in _s.Productos.ListarVendibles(true)) _producto.Items.Add(x);
            // The promotion's product may be inactive now; it stays selectable so the edit keeps it.
            if (p != null && !ContieneProducto(p.ProductoId)) _producto.Items.Add(new Producto { Id = p.ProductoId, Nombre = p.ProductoNombre });
            _precio = Agregar("Precio de promoción *", new NumericUpDown { DecimalPlaces = 2, Maximum = 10000000, ThousandsSeparator = true }, ref y);
            _activa = new CheckBox { Text = "Activa", Left = 24, Top = y, Width = 200, Checked = true }; Controls.Add(_activa); y += 40;
            // An unchecked date leaves that side of the window open.
            _desde = Agregar("Desde (opcional)", new DateTimePicker { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false }, ref y);
            _hasta = Agregar("Hasta (opcional, incluye todo el día)", new DateTimePicker { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false }, ref y);
            // The OK button has no DialogResult of its own, so a click closes the dialog only when
            // Guardar sets one after a successful save.
            var ok = new Button { Text = "Guardar", Left = 24, Top = 406, Width = 190 }; var no = new Button { Text = "Cancelar", Left = 226, Top = 406, Width = 190, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(ok); UiTheme.EstiloBoton(no, UiTheme.TextoSuave); ok.Click += (_, __) => Guardar();
            Controls.Add(ok); Controls.Add(no); AcceptButton = ok; CancelButton = no;
            // A new promotion keeps the defaults: active, no dates, price 0 and no product
            // selected.
            if (p == null) return;
            // The stored price is clamped to the control's 0..10,000,000 range, because assigning
            // an out-of-range Value to a NumericUpDown throws.
            _nombre.Text = p.Nombre; _precio.Value = Math.Min(_precio.Maximum, Math.Max(0, p.PrecioPromo)); _activa.Checked = p.Activa;
            // The match is by Id, not by reference; when editing, the item added earlier for an
            // inactive product guarantees a match.
            for (int i = 0; i < _producto.Items.Count; i++) if (((Producto)_producto.Items[i]).Id == p.ProductoId) { _producto.SelectedIndex = i; break; }
            if (p.Desde.HasValue) { _desde.Value = p.Desde.Value; _desde.Checked = true; }
            if (p.Hasta.HasValue) { _hasta.Value = p.Hasta.Value; _hasta.Checked = true; }
        }

        private bool ContieneProducto(int id) { foreach (Producto x in _producto.Items) if (x.Id == id) return true; return false; }

        /// <summary>
        /// Adds a label and the control under it at the shared left edge and width, and advances y;
        /// the generic return keeps the caller's concrete control type.
        /// </summary>
        private T Agregar<T>(string etiqueta, T c, ref int y) where T : Control
        {
            Controls.Add(new Label { Text = etiqueta, Left = 24, Top = y, Width = 392 }); y += 22;
            c.Left = 24; c.Top = y; c.Width = 392; Controls.Add(c); y += 46; return c;
        }

        private void Guardar()
        {
            try
            {
                // The required-field marks are not checked here, so with no product chosen
                // ProductoId goes out as 0; .Date drops the picker's time, so a Desde shown at
                // 14:30 is stored at 00:00.
                var x = new Promocion
                {
                    Id = _item?.Id ?? 0, Nombre = _nombre.Text.Trim(), PrecioPromo = _precio.Value, Activa = _activa.Checked,
                    ProductoId = (_producto.SelectedItem as Producto)?.Id ?? 0,
                    Desde = _desde.Checked ? _desde.Value.Date : (DateTime?)null,
                    // The end date counts whole: the promotion applies until 23:59:59 of that day.
                    Hasta = _hasta.Checked ? _hasta.Value.Date.AddDays(1).AddTicks(-1) : (DateTime?)null
                };
                if (_item == null) _s.Promociones.Crear(x); else _s.Promociones.Actualizar(x);
                // Reached only if Crear or Actualizar did not throw; DialogResult is set before
                // Close so the caller's ShowDialog returns OK.
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }
}
