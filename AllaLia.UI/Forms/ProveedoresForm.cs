/*
 * Two dialogs for suppliers: a list that loads them into a grid, and an edit dialog that creates
 * or updates one. The list keeps the loaded suppliers in _datos, in grid row order, so a row index
 * maps straight to a supplier. Cargar rebuilds both together after each successful edit or
 * deactivation. Nuevo and Editar open ProveedorEditForm and reload only when it returns OK. The
 * edit dialog builds a new Proveedor from its text boxes and passes it to Crear or Actualizar, and
 * stays open with a warning if that call throws.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using AllaLia.Core.Models;

namespace AllaLia.UI.Forms
{
    /// <summary>Catálogo de proveedores: alta, edición y desactivación.</summary>
    public class ProveedoresForm : Form
    {
        private readonly AppServices _s;
        private readonly DataGridView _grid;
        /// <summary>
        /// Suppliers in the order their rows were added; Sel depends on grid row i showing
        /// _datos[i].
        /// </summary>
        private List<Proveedor> _datos = new List<Proveedor>();

        public ProveedoresForm(AppServices s)
        {
            _s = s; Text = "Proveedores"; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(860, 520); BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;
            var header = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Header };
            header.Controls.Add(new Label { Text = "  Proveedores", ForeColor = Color.White, Font = UiTheme.FuenteTitulo, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });
            _grid = new DataGridView { Dock = DockStyle.Fill }; UiTheme.EstiloGrid(_grid);
            _grid.Columns.Add("Nombre", "Nombre"); _grid.Columns.Add("Contacto", "Contacto"); _grid.Columns.Add("Telefono", "Teléfono"); _grid.Columns.Add("Direccion", "Dirección");
            // RowIndex is -1 for the column header, so double-clicking a header does not open the
            // editor.
            _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Editar(); };
            var p = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(8) };
            p.Controls.Add(Boton("Nuevo proveedor", UiTheme.Primario, Nuevo)); p.Controls.Add(Boton("Editar", UiTheme.Acento, Editar)); p.Controls.Add(Boton("Desactivar", UiTheme.Peligro, Desactivar));
            // Docked controls are laid out in reverse order of adding: the header takes the top
            // first, then the button panel takes the bottom, and the grid, added first, fills the
            // space left between them.
            Controls.Add(_grid); Controls.Add(p); Controls.Add(header); Cargar();
        }

        private void Cargar()
        {
            // The new list replaces _datos entirely, and the rows are cleared and re-added in the
            // same order, so the index pairing holds after every reload.
            _datos = _s.Proveedores.Listar(true);
            _grid.Rows.Clear();
            foreach (var x in _datos) _grid.Rows.Add(x.Nombre, x.Contacto, x.Telefono, x.Direccion);
        }

        private Proveedor Sel()
        {
            // CurrentRow is null when the grid has no rows; the bounds check returns null for any
            // index without a matching supplier.
            int i = _grid.CurrentRow == null ? -1 : _grid.CurrentRow.Index;
            return (i < 0 || i >= _datos.Count) ? null : _datos[i];
        }
        private void Nuevo() { using (var f = new ProveedorEditForm(_s, null)) if (f.ShowDialog(this) == DialogResult.OK) Cargar(); }
        /// <summary>
        /// With no row selected nothing opens; the grid reloads only when the dialog reports a
        /// successful save.
        /// </summary>
        private void Editar() { var x = Sel(); if (x == null) return; using (var f = new ProveedorEditForm(_s, x)) if (f.ShowDialog(this) == DialogResult.OK) Cargar(); }
        private void Desactivar()
        {
            var x = Sel(); if (x == null) return;
            // Only an explicit Yes goes on; closing the box counts as No.
            if (MessageBox.Show("¿Desactivar el proveedor " + x.Nombre + "?", "AllaLia", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // If Eliminar throws, Cargar is skipped, so the grid stays as it was and the message
            // is shown.
            try { _s.Proveedores.Eliminar(x.Id); Cargar(); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
        /// <summary>
        /// The 42-pixel height is set after EstiloBoton so it is the value in effect; each click
        /// runs the given action.
        /// </summary>
        private static Button Boton(string t, Color c, Action a) { var b = new Button { Text = t, Width = 165, Margin = new Padding(4) }; UiTheme.EstiloBoton(b, c); b.Height = 42; b.Click += (_, __) => a(); return b; }
    }

    /// <summary>Alta/edición de un proveedor. OK cuando quedó guardado.</summary>
    public class ProveedorEditForm : Form
    {
        private readonly AppServices _s;
        /// <summary>
        /// The supplier being edited, or null for a new one; it chooses the title, the prefill and
        /// Crear versus Actualizar.
        /// </summary>
        private readonly Proveedor _item;
        private readonly TextBox _nombre, _contacto, _telefono, _direccion, _notas;

        public ProveedorEditForm(AppServices s, Proveedor item)
        {
            _s = s; _item = item; Text = item == null ? "Nuevo proveedor" : "Editar proveedor";
            StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(420, 420); BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;
            int y = 16;
            _nombre = Campo("Nombre *", ref y); _contacto = Campo("Contacto", ref y); _telefono = Campo("Teléfono", ref y);
            _direccion = Campo("Dirección", ref y); _notas = Campo("Notas", ref y);
            // Cancel closes through its DialogResult; Guardar has none and closes the dialog
            // itself only on success.
            var ok = new Button { Text = "Guardar", Left = 24, Top = 356, Width = 180 }; var no = new Button { Text = "Cancelar", Left = 216, Top = 356, Width = 180, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(ok); UiTheme.EstiloBoton(no, UiTheme.TextoSuave); ok.Click += (_, __) => Guardar();
            Controls.Add(ok); Controls.Add(no); AcceptButton = ok; CancelButton = no;
            if (item != null) { _nombre.Text = item.Nombre; _contacto.Text = item.Contacto; _telefono.Text = item.Telefono; _direccion.Text = item.Direccion; _notas.Text = item.Notas; }
        }

        /// <summary>
        /// Same layout as the promotion dialog: 68 pixels per field, so five fields starting at 16
        /// end at 356, where the buttons sit.
        /// </summary>
        private TextBox Campo(string etiqueta, ref int y) { Controls.Add(new Label { Text = etiqueta, Left = 24, Top = y, Width = 372 }); y += 22; var t = new TextBox { Left = 24, Top = y, Width = 372 }; Controls.Add(t); y += 46; return t; }

        private void Guardar()
        {
            // Activo is carried over from the edited supplier, or true for a new one, so saving an
            // edit never changes whether it is active.
            try
            {
                // A copy, so a failed save leaves the caller's row untouched.
                var p = new Proveedor { Id = _item?.Id ?? 0, Activo = _item?.Activo ?? true, Nombre = _nombre.Text, Contacto = _contacto.Text.Trim(),
                    Telefono = _telefono.Text.Trim(), Direccion = _direccion.Text.Trim(), Notas = _notas.Text.Trim() };
                // An exception from either call jumps to the warning, and the dialog stays open
                // with the user's text.
                if (_item == null) _s.Proveedores.Crear(p); else _s.Proveedores.Actualizar(p);
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }
}
