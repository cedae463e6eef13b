/*
 * Lists customers and filters them in memory as the user types; ClienteEditForm is used to add or
 * edit a customer. Cargar fetches the list into _todos, and Filtrar derives _datos and the grid
 * rows from it in the same order, so Sel maps the row index directly into _datos. A new customer
 * causes a reload only when its dialog returns OK. Editing always reloads, whatever the result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using AllaLia.Core.Models;

namespace AllaLia.UI.Forms
{
    /// <summary>Catálogo de clientes: búsqueda, alta y edición (ClienteEditForm).</summary>
    public class ClientesForm : Form
    {
        private readonly AppServices _s;
        private readonly DataGridView _grid;
        private readonly TextBox _buscar;
        /// <summary>
        /// _todos holds the full fetched list; _datos holds the filtered subset currently shown in
        /// the grid.
        /// </summary>
        private List<Cliente> _todos = new List<Cliente>(), _datos = new List<Cliente>();

        public ClientesForm(AppServices s)
        {
            _s = s; Text = "Clientes"; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(820, 520); BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;
            var top = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = UiTheme.Header };
            top.Controls.Add(new Label { Text = "  Clientes", Left = 0, Top = 0, Width = 820, Height = 50, ForeColor = Color.White, Font = UiTheme.FuenteTitulo, TextAlign = ContentAlignment.MiddleLeft });
            // The search filters the loaded list; it does not query again.
            _buscar = new TextBox { Left = 20, Top = 54, Width = 420 }; _buscar.TextChanged += (_, __) => Filtrar();
            top.Controls.Add(_buscar); top.Controls.Add(new Label { Text = "Buscar por nombre, teléfono o correo", Left = 450, Top = 58, Width = 350, ForeColor = Color.White });
            _grid = new DataGridView { Dock = DockStyle.Fill }; UiTheme.EstiloGrid(_grid);
            _grid.Columns.Add("Nombre", "Nombre"); _grid.Columns.Add("Telefono", "Teléfono"); _grid.Columns.Add("Correo", "Correo");
            // Double-clicking a data row opens the editor; the header row, at index -1, is
            // ignored.
            _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Editar(); };
            var p = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(8) };
            p.Controls.Add(Boton("Nuevo cliente", UiTheme.Primario, Nuevo)); p.Controls.Add(Boton("Editar", UiTheme.Acento, Editar));
            // This first load happens with an empty search box, so the grid starts unfiltered.
            Controls.Add(_grid); Controls.Add(p); Controls.Add(top); Cargar();
        }

        private void Cargar() { _todos = _s.Clientes.Listar(true); Filtrar(); }

        private void Filtrar()
        {
            string f = _buscar.Text.Trim();
            // An empty filter keeps every customer. Otherwise the filter looks for a
            // case-insensitive substring in name, phone and email joined by spaces, so a match can
            // span fields: "ana 55" matches Nombre "Ana" with Telefono "5512". Null fields join as
            // empty text.
            _datos = _todos.FindAll(c => f.Length == 0 || (c.Nombre + " " + c.Telefono + " " + c.Correo).IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0);
            _grid.Rows.Clear();
            foreach (var c in _datos) _grid.Rows.Add(c.Nombre, c.Telefono, c.Correo);
        }

        private Cliente Sel()
        {
            // An empty grid or an index outside _datos returns null, and Editar then does nothing.
            int i = _grid.CurrentRow == null ? -1 : _grid.CurrentRow.Index;
            return (i < 0 || i >= _datos.Count) ? null : _datos[i];
        }
        /// <summary>
        /// The list is reloaded only when the new-customer dialog returns OK.
        /// </summary>
        private void Nuevo() { using (var f = new ClienteEditForm(_s, null)) if (f.ShowDialog(this) == DialogResult.OK) Cargar(); }
        // ClienteEditForm writes into the object it gets, so reloading also undoes a failed edit.
        private void Editar() { var c = Sel(); if (c == null) return; using (var f = new ClienteEditForm(_s, c)) f.ShowDialog(this); Cargar(); }
        /// <summary>
        /// Height is set after the theme styling, so 42 is the height that remains.
        /// </summary>
        private static Button Boton(string t, Color c, Action a) { var b = new Button { Text = t, Width = 165, Margin = new Padding(4) }; UiTheme.EstiloBoton(b, c); b.Height = 42; b.Click += (_, __) => a(); return b; }
    }
}
