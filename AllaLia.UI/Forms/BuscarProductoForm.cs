/*
 * Shows a modal product picker that reruns the product search on every change to the text box and
 * rebuilds the grid from the result. Choosing a row with the button, a double-click or Enter
 * stores the matching product in Seleccionado and closes with OK. Grid rows and _datos are kept in
 * the same order, so a row index is used directly as a list index. Arrow down moves from the box
 * to the grid, and Escape triggers Cancelar, which leaves no selection.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using AllaLia.Core.Models;

namespace AllaLia.UI.Forms
{
    /// <summary>
    /// Búsqueda de productos de venta por nombre, código o clave. OK deja el elegido en
    /// Seleccionado.
    /// </summary>
    public class BuscarProductoForm : Form
    {
        private readonly AppServices _s;
        private TextBox _buscar;
        private DataGridView _grid;
        /// <summary>
        /// Starts empty, so Elegir finds nothing before the first search; each Cargar replaces it
        /// completely.
        /// </summary>
        private List<Producto> _datos = new List<Producto>();

        /// <summary>
        /// Only Elegir sets this, so it stays null when the dialog is cancelled.
        /// </summary>
        public Producto Seleccionado { get; private set; }

        public BuscarProductoForm(AppServices s, string textoInicial)
        {
            _s = s; Text = "Buscar producto"; Icon = UiTheme.AppIcon; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(760, 480); BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;
            var top = new Panel { Dock = DockStyle.Top, Height = 62, BackColor = UiTheme.Header };
            // A null textoInicial is treated as empty; this text drives the first search at the
            // end of the constructor.
            _buscar = new TextBox { Left = 16, Top = 16, Width = 440, Font = UiTheme.FuenteGrande, Text = textoInicial ?? "" };
            _buscar.TextChanged += (a, b) => Cargar();
            top.Controls.Add(_buscar);
            top.Controls.Add(new Label { Text = "Nombre, código de barras o clave", Left = 470, Top = 22, Width = 280, ForeColor = Color.White });

            _grid = new DataGridView { Dock = DockStyle.Fill }; UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Codigo", "Código", 140)); _grid.Columns.Add(Col("Nombre", "Producto", 330, true));
            _grid.Columns.Add(Col("Precio", "Precio", 110)); _grid.Columns.Add(Col("Existencia", "Existencia", 100));
            // RowIndex is -1 for the header row, so double-clicking a header does not choose
            // anything.
            _grid.CellDoubleClick += (a, e) => { if (e.RowIndex >= 0) Elegir(); };

            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(8) };
            var ok = new Button { Text = "Elegir (Enter)", Width = 160, Height = 42 }; UiTheme.EstiloBoton(ok); ok.Click += (a, b) => Elegir();
            var cancel = new Button { Text = "Cancelar", Width = 130, Height = 42, DialogResult = DialogResult.Cancel }; UiTheme.EstiloBoton(cancel, UiTheme.TextoSuave);
            bar.Controls.Add(ok); bar.Controls.Add(cancel);
            // Docking lays out the last-added control first, so top and bar claim their edges
            // before the Fill grid takes the remaining space.
            Controls.Add(_grid); Controls.Add(bar); Controls.Add(top);
            CancelButton = cancel;
            // The caret goes after any initial text, so typing appends to it instead of replacing
            // it.
            Shown += (a, b) => { _buscar.Focus(); _buscar.SelectionStart = _buscar.Text.Length; };
            Cargar();
        }

        private void Cargar()
        {
            // Filas en el orden de _datos (columnas sin orden), así el índice de fila es el de la lista.
            _datos = _s.Productos.BuscarVendibles(_buscar.Text.Trim(), 50);
            _grid.Rows.Clear();
            // The Código column shows the barcode, or Clave when the barcode is null; stock uses
            // up to three decimals, e.g. 3 shows as "3" and 2.5 as "2.5".
            foreach (var p in _datos)
                _grid.Rows.Add(p.CodigoBarras ?? p.Clave, p.Nombre, UiTheme.Money(p.PrecioVenta), p.Existencia.ToString("0.###"));
        }

        private void Elegir()
        {
            // CurrentRow is null on an empty grid; in that case, or when the index falls outside
            // _datos, nothing is chosen and the form stays open.
            int i = _grid.CurrentRow == null ? -1 : _grid.CurrentRow.Index;
            if (i < 0 || i >= _datos.Count) return;
            Seleccionado = _datos[i];
            DialogResult = DialogResult.OK; Close();
        }

        /// <summary>
        /// Enter elige la fila marcada desde la caja o desde la lista (la lista movería la fila);
        /// flecha abajo en la caja pasa a la lista.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Return && (_buscar.Focused || _grid.ContainsFocus)) { Elegir(); return true; }
            // On an empty result the key falls through to the base handling, and focus stays in
            // the box.
            if (keyData == Keys.Down && _buscar.Focused && _grid.Rows.Count > 0) { _grid.Focus(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Builds a text column with a fixed width w; when fill is true, the column absorbs the
        /// width left over instead.
        /// </summary>
        private static DataGridViewTextBoxColumn Col(string n, string h, int w, bool fill = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = n, HeaderText = h, Width = w };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            return c;
        }
    }
}
