/*
 * Manages product categories in a one-column grid whose rows mirror _datos one to one, so Sel maps
 * the current row index straight into the list. Nueva, Renombrar and Desactivar each pass their
 * service call to Ejecutar. On success, Ejecutar reloads the list and the grid. On failure, it
 * shows the exception message and leaves the grid as it was. Renombrar checks for duplicate names
 * against the loaded list before calling the service.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using AllaLia.Core.Models;

namespace AllaLia.UI.Forms
{
    /// <summary>Categorías de productos: alta, cambio de nombre y desactivación.</summary>
    public class CategoriasForm : Form
    {
        private readonly AppServices _s;
        private readonly DataGridView _grid;
        /// <summary>
        /// This is the last loaded list, in the same order as the grid rows, and each Cargar
        /// replaces it.
        /// </summary>
        private List<Categoria> _datos = new List<Categoria>();

        public CategoriasForm(AppServices s)
        {
            _s = s; Text = "Categorías"; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(540, 480); BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;
            var header = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Header };
            header.Controls.Add(new Label { Text = "  Categorías", ForeColor = Color.White, Font = UiTheme.FuenteTitulo, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });
            _grid = new DataGridView { Dock = DockStyle.Fill }; UiTheme.EstiloGrid(_grid);
            _grid.Columns.Add("Nombre", "Nombre");
            // Only data rows trigger a rename; the header row has index -1.
            _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Renombrar(); };
            var p = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(8) };
            p.Controls.Add(Boton("Nueva", UiTheme.Primario, Nueva)); p.Controls.Add(Boton("Renombrar", UiTheme.Acento, Renombrar)); p.Controls.Add(Boton("Desactivar", UiTheme.Peligro, Desactivar));
            Controls.Add(_grid); Controls.Add(p); Controls.Add(header); Cargar();
        }

        private void Cargar()
        {
            _datos = _s.Productos.ListarCategorias(true);
            _grid.Rows.Clear();
            foreach (var c in _datos) _grid.Rows.Add(c.Nombre);
        }

        private Categoria Sel()
        {
            // An empty grid gives a null CurrentRow; that case and an index outside the list both
            // return null, which every caller treats as no selection.
            int i = _grid.CurrentRow == null ? -1 : _grid.CurrentRow.Index;
            return (i < 0 || i >= _datos.Count) ? null : _datos[i];
        }

        // Creating a name that was deactivated reactivates it (ProductoService.CrearCategoria).
        private void Nueva()
        {
            // A null or blank answer stops here without calling the service.
            string nombre = PromptForm.Texto(this, "Nueva categoría", "Nombre de la categoría:");
            if (string.IsNullOrWhiteSpace(nombre)) return;
            Ejecutar(() => _s.Productos.CrearCategoria(nombre));
        }

        private void Renombrar()
        {
            var c = Sel(); if (c == null) return;
            string nombre = PromptForm.Texto(this, "Renombrar categoría", "Nuevo nombre:", c.Nombre);
            if (string.IsNullOrWhiteSpace(nombre)) return;
            // Only the rename path trims before saving and before the duplicate check.
            nombre = nombre.Trim();
            // The comparison ignores case and skips the category being renamed, so changing only
            // its letter case, e.g. "bebidas" to "Bebidas", passes.
            if (_datos.Exists(x => x.Id != c.Id && string.Equals(x.Nombre, nombre, StringComparison.OrdinalIgnoreCase))) { MessageBox.Show("Ya existe una categoría con ese nombre.", "AllaLia"); return; }
            // A new Categoria is sent with Activo = true, whatever the loaded category held.
            Ejecutar(() => _s.Productos.ActualizarCategoria(new Categoria { Id = c.Id, Nombre = nombre, Activo = true }));
        }

        private void Desactivar()
        {
            var c = Sel(); if (c == null) return;
            // Any answer other than Yes leaves the category untouched.
            if (MessageBox.Show("¿Desactivar la categoría " + c.Nombre + "?\nLos productos conservan su categoría.", "AllaLia", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            Ejecutar(() => _s.Productos.EliminarCategoria(c.Id));
        }

        private void Ejecutar(Action a)
        {
            // Cargar runs only after the action succeeds; an exception from the action or from the
            // reload is shown as a warning.
            try { a(); Cargar(); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// Height is assigned after EstiloBoton, so this value is the one the button keeps.
        /// </summary>
        private static Button Boton(string t, Color c, Action a) { var b = new Button { Text = t, Width = 160, Margin = new Padding(4) }; UiTheme.EstiloBoton(b, c); b.Height = 42; b.Click += (_, __) => a(); return b; }
    }
}
