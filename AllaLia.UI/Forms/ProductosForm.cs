/*
 * Two WinForms screens over the product catalog and price promotions. ProductosForm is built in
 * one of two fixed modes, sellable products or internal supplies, and the mode changes the title,
 * column headers, whether price or cost is shown, and which buttons appear. Each change to the
 * search box or the low-stock checkbox calls Cargar, which replaces _datos and rebuilds the grid
 * rows in the same order, so row i always shows _datos[i]; selection and row highlighting depend
 * on that. Actions first check a permission through PermisoHelper, then call services on
 * AppServices and reload; deletion, stock adjustment, consumption and import also write an audit
 * entry. PromocionesForm, opened from the sellable view, follows the same list, select and reload
 * pattern for promotions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using AllaLia.Core.Models;
using AllaLia.Services;

namespace AllaLia.UI.Forms
{
    /// <summary>Catálogo de productos vendibles o insumos internos, según el contexto de la vista.</summary>
    public class ProductosForm : Form
    {
        /// <summary>
        /// Shared service container; this form uses its Session, Productos, Auditoria and
        /// Promociones members.
        /// </summary>
        private readonly AppServices _s;
        /// <summary>
        /// True for the supplies view, false for sellable products; set once in the constructor and
        /// read throughout the UI and loading code.
        /// </summary>
        private readonly bool _soloInsumos;
        private TextBox _txtBuscar;
        private DataGridView _grid;
        /// <summary>
        /// Rows backing the grid, in display order; replaced wholesale on every Cargar, so
        /// references taken from it go stale after a reload.
        /// </summary>
        private List<Producto> _datos = new List<Producto>();
        private CheckBox _chkBajoStock;

        /// <summary>
        /// Parameterless mode opens the sellable-products view.
        /// </summary>
        public ProductosForm(AppServices s) : this(s, false) { }

        public ProductosForm(AppServices s, bool soloInsumos)
        {
            _s = s;
            _soloInsumos = soloInsumos;
            // ConstruirUi must run first because Cargar reads _txtBuscar and _chkBajoStock and
            // fills _grid.
            ConstruirUi();
            Cargar();
        }

        private void ConstruirUi()
        {
            Text = _soloInsumos ? "Insumos internos del lavado" : "Productos de venta";
            StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(1010, 600);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            var top = new Panel { Dock = DockStyle.Top, Height = 50, Padding = new Padding(8) };
            _txtBuscar = new TextBox { Dock = DockStyle.Left, Width = 320, Font = new Font("Segoe UI", 12f) };
            // Every keystroke reloads, so each typed character triggers a new service query.
            _txtBuscar.TextChanged += delegate { Cargar(); };
            var lbl = new Label { Text = "  Buscar: ", Dock = DockStyle.Left, Width = 70, TextAlign = ContentAlignment.MiddleLeft };
            _chkBajoStock = new CheckBox { Text = "Solo bajo stock", Dock = DockStyle.Right, Width = 150, TextAlign = ContentAlignment.MiddleLeft };
            _chkBajoStock.CheckedChanged += delegate { Cargar(); };
            // Docked controls are laid out from the last added to the first, so the checkbox takes
            // the right edge, then the label takes the left edge and the text box sits just right
            // of the label.
            top.Controls.Add(_txtBuscar); top.Controls.Add(lbl); top.Controls.Add(_chkBajoStock);

            var inventarioNube = new LinkLabel
            {
                Name = "InventarioInformesNube",
                Dock = DockStyle.Bottom,
                Height = 38,
                Padding = new Padding(12, 7, 12, 5),
                BackColor = Color.FromArgb(239, 245, 253),
                Text = "Inventario de esta sucursal · Respaldos, informes y conexiones en Cuenta y nube",
                AccessibleName = "Consultar nube, informes y sucursales"
            };
            inventarioNube.LinkClicked += delegate
            {
                // Users without configuracion.editar get a pointer to the settings screen instead
                // of the dialog.
                if (!_s.Session.TienePermiso("configuracion.editar"))
                { MessageBox.Show(this, "El dueño puede consultar el estado desde Configuración → Cuenta y nube.", "Cuenta y nube"); return; }
                // Dialog is modal and disposed as soon as it closes.
                using (var f = new AccountCloudForm(_s, null, "informes")) { f.ShowDialog(this); }
            };

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            // Columns keep their fixed widths; only the name column, created with fill set,
            // stretches to the remaining space.
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Codigo", "Código", 130, false));
            _grid.Columns.Add(Col("Nombre", _soloInsumos ? "Insumo interno" : "Producto de venta", 280, true));
            _grid.Columns.Add(Col("Categoria", "Categoría", 140, false));
            _grid.Columns.Add(Col("Precio", _soloInsumos ? "Costo" : "Precio", 100, false));
            _grid.Columns.Add(Col("Exist", "Exist.", 80, false));
            _grid.Columns.Add(Col("Min", "Mín.", 70, false));
            // RowIndex is -1 for the header row, so double-clicking a header does not open the
            // editor.
            _grid.CellDoubleClick += delegate(object a, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0) Editar(); };
            _grid.CellFormatting += ResaltarBajoStock;

            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(8), FlowDirection = FlowDirection.LeftToRight };
            bottom.Controls.Add(Boton(_soloInsumos ? "Nuevo insumo" : "Nuevo", UiTheme.Primario, delegate { Nuevo(); }));
            bottom.Controls.Add(Boton("Editar", UiTheme.Acento, delegate { Editar(); }));
            bottom.Controls.Add(Boton("Eliminar", UiTheme.Peligro, delegate { Eliminar(); }));
            // Consumption only makes sense for supplies, so the button exists only in that mode,
            // and it is wider than the default 132 to fit its text.
            if (_soloInsumos) bottom.Controls.Add(Boton("Registrar consumo", UiTheme.Advertencia, delegate { Consumir(); }, 155));
            bottom.Controls.Add(Boton("Ajustar stock", UiTheme.Acento, delegate { Ajustar(); }));
            bottom.Controls.Add(Boton("Categorías", UiTheme.TextoSuave, delegate { AbrirCategorias(); }));
            // Promotions apply to sellable products, so this button is hidden in the supplies
            // view.
            if (!_soloInsumos) bottom.Controls.Add(Boton("Promociones", UiTheme.Primario, delegate { AbrirPromociones(); }));
            bottom.Controls.Add(Boton("Importar CSV", UiTheme.TextoSuave, delegate { Importar(); }));
            // Grid is added first so it docks last and Fill takes whatever space the top panel,
            // button bar and link leave.
            Controls.Add(_grid);
            Controls.Add(inventarioNube);
            Controls.Add(bottom);
            Controls.Add(top);

            KeyPreview = true;
            // KeyPreview lets the form see Insert even while the grid or search box has focus.
            KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Insert) Nuevo(); };
        }

        private Button Boton(string texto, Color color, EventHandler h, int ancho = 132)
        {
            var b = new Button { Text = texto, Width = ancho, Height = 42, Margin = new Padding(3) };
            UiTheme.EstiloBoton(b, color);
            b.Click += h;
            return b;
        }

        /// <summary>
        /// Fill columns ignore the given width for sizing and share leftover space instead.
        /// </summary>
        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            return c;
        }

        // -------- CARGA --------
        private void Cargar()
        {
            string filtro = _txtBuscar.Text.Trim();
            // The low-stock checkbox wins over the search text: while it is checked, the typed
            // filter is ignored. The 500 passed to the search calls is a result limit forwarded to
            // the service.
            if (_chkBajoStock.Checked) _datos = _s.Productos.ListarBajoStock();
            else if (filtro.Length > 0) _datos = _soloInsumos ? _s.Productos.BuscarInsumos(filtro, 500) : _s.Productos.BuscarVendibles(filtro, 500);
            else _datos = _soloInsumos ? _s.Productos.ListarInsumos(true) : _s.Productos.ListarVendibles(true);
            // ListarBajoStock is not split by mode, so this keeps only supplies or only sellable
            // items, matching the view.
            if (_chkBajoStock.Checked) _datos = _datos.FindAll(p => _soloInsumos ? p.EsInsumo : p.EsVendible);
            _grid.Rows.Clear();
            // Quantities use "0.###": 2.5 shows as "2.5", 3 as "3", and more than three decimals
            // are rounded.
            foreach (Producto p in _datos)
                _grid.Rows.Add(p.CodigoBarras, p.Nombre, p.CategoriaNombre, UiTheme.Money(_soloInsumos ? p.Costo : p.PrecioVenta), p.Existencia.ToString("0.###"), p.StockMinimo.ToString("0.###"));
        }

        private void ResaltarBajoStock(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Keeps the lookup inside _datos for any row the grid formats that has no matching
            // item.
            if (e.RowIndex < 0 || e.RowIndex >= _datos.Count) return;
            // Colors the whole row; rows are recreated on each Cargar, so a new load starts with
            // default colors.
            if (_datos[e.RowIndex].BajoStock) _grid.Rows[e.RowIndex].DefaultCellStyle.ForeColor = UiTheme.Peligro;
        }

        private Producto Seleccionado()
        {
            // Returns null when nothing is selected or the row has no backing item; every caller
            // then returns without doing anything.
            if (_grid.CurrentRow == null) return null;
            int i = _grid.CurrentRow.Index;
            if (i < 0 || i >= _datos.Count) return null;
            return _datos[i];
        }

        private void Nuevo()
        {
            // Passing null asks the editor for a new item, and the current mode decides whether it
            // is created as a supply. The grid reloads only when the dialog returns OK.
            if (!PermisoHelper.Asegurar(_s, this, "productos.administrar", "Crear producto")) return;
            using (var f = new ProductoEditForm(_s, null, _soloInsumos))
                if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }

        private void Editar()
        {
            // Selection is checked before permission so no permission prompt appears when nothing
            // is selected.
            Producto p = Seleccionado();
            if (p == null) return;
            if (!PermisoHelper.Asegurar(_s, this, "productos.administrar", "Editar producto")) return;
            // Reloads even on cancel: a failed save has already written the typed values into p.
            using (var f = new ProductoEditForm(_s, p))
                f.ShowDialog(this);
            Cargar();
        }

        private void Eliminar()
        {
            Producto p = Seleccionado();
            if (p == null) return;
            // Deletion is guarded by its own permission key rather than productos.administrar.
            if (!PermisoHelper.Asegurar(_s, this, "producto.eliminar", "Eliminar producto")) return;
            if (MessageBox.Show("¿Eliminar (dar de baja) el producto '" + p.Nombre + "'?", "AllaLia", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // The audit entry is written only after the service call returns.
            _s.Productos.Eliminar(p.Id);
            _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "producto.eliminar", "productos", p.Id.ToString(), p.Nombre);
            Cargar();
        }

        private void Ajustar()
        {
            Producto p = Seleccionado();
            if (p == null) return;
            if (!PermisoHelper.Asegurar(_s, this, "inventario.ajustar", "Ajustar inventario")) return;
            // Prompt starts at the current stock; null means the user cancelled.
            decimal? nuevo = PromptForm.Numero(this, "Ajustar inventario",
                "Existencia actual: " + p.Existencia.ToString("0.###") + "\nNueva existencia para " + p.Nombre + ":", p.Existencia);
            if (nuevo == null) return;
            string motivo = PromptForm.Texto(this, "Motivo", "Motivo del ajuste (obligatorio):");
            // An empty or whitespace-only reason aborts before any stock change.
            if (string.IsNullOrWhiteSpace(motivo)) { MessageBox.Show("El motivo es obligatorio.", "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            try
            {
                // The service receives a change, not a total: stock 10 and a new value of 7 gives
                // -3. The base is the stock from the last load, not a fresh read.
                decimal diferencia = nuevo.Value - p.Existencia;
                _s.Productos.AjustarInventario(p.Id, diferencia, "ajuste", motivo, _s.Session.UsuarioActual.Id);
                _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "inventario.ajustar", "productos", p.Id.ToString(), "Ajuste a " + nuevo.Value.ToString("0.###") + " - " + motivo);
                Cargar();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void Consumir()
        {
            Producto insumo = Seleccionado();
            if (insumo == null) return;
            if (!PermisoHelper.Asegurar(_s, this, "inventario.ajustar", "Registrar consumo de insumo")) return;
            // Quantity prompt defaults to 1.
            decimal? cantidad = PromptForm.Numero(this, "Consumo de insumo",
                "Insumo: " + insumo.Nombre + "\nDisponible: " + insumo.Existencia.ToString("0.###") + " " + insumo.Unidad + "\nCantidad consumida:", 1m);
            if (cantidad == null) return;
            // Reference is optional; when blank, the audit text gets no " - reference" suffix.
            string referencia = PromptForm.Texto(this, "Orden o referencia", "Folio de orden o referencia (opcional, por ejemplo LAV-000123):");
            try
            {
                // The service returns the stock left after consumption, and the message below
                // shows it. Any exception it throws is shown as a warning, and nothing is audited
                // or reloaded.
                decimal restante = _s.Productos.RegistrarConsumoInsumo(insumo.Id, cantidad.Value, referencia,
                    "Consumo operativo del lavado", _s.Session.UsuarioActual.Id);
                _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "insumo.consumir", "productos", insumo.Id.ToString(),
                    "Consumo " + cantidad.Value.ToString("0.###") + " " + insumo.Unidad + (string.IsNullOrWhiteSpace(referencia) ? "" : " - " + referencia));
                MessageBox.Show("Consumo registrado. Existencia actual: " + restante.ToString("0.###") + " " + insumo.Unidad + ".",
                    "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Cargar();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void AbrirCategorias()
        {
            if (!PermisoHelper.Asegurar(_s, this, "productos.administrar", "Administrar categorías")) return;
            using (var f = new CategoriasForm(_s)) f.ShowDialog(this);
            // Reload after the dialog because category names appear in the grid, even if the
            // dialog was just closed.
            Cargar();
        }

        private void Importar()
        {
            if (!PermisoHelper.Asegurar(_s, this, "productos.administrar", "Importar productos")) return;
            // Explains the expected column order before the file picker opens.
            MessageBox.Show("Selecciona un archivo CSV con estas columnas (en este orden):\n\n"
                + "codigo, nombre, precio, costo, existencia, categoria, clave, mayoreo, minimo\n\n"
                + "• Solo 'nombre' y 'precio' son obligatorios.\n"
                + "• Si el 'codigo' ya existe, el producto se actualiza.\n"
                + "• Puedes exportar tu lista desde Excel como CSV.", "Importar productos",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            using (var dlg = new OpenFileDialog { Filter = "Archivos CSV (*.csv)|*.csv|Texto (*.txt)|*.txt|Todos|*.*" })
            {
                // Cancelling the file picker ends the import with no changes.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    var resultado = _s.Productos.ImportarProductos(dlg.FileName, _s.Session.UsuarioActual.Id);
                    // The import touches many products, so the audit entry carries no entity or
                    // id, only the totals.
                    _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "producto.importar", null, null,
                        "Creados " + resultado.Creados + ", actualizados " + resultado.Actualizados + ", errores " + resultado.Errores);
                    Cargar();
                    string msj = "Importación terminada:\n\n• Creados: " + resultado.Creados + "\n• Actualizados: " + resultado.Actualizados + "\n• Con error: " + resultado.Errores;
                    // Per-line messages from the service are appended after the totals.
                    if (resultado.Mensajes.Count > 0) msj += "\n\nDetalles:\n" + string.Join("\n", resultado.Mensajes.ToArray());
                    // A warning icon appears whenever at least one line failed; otherwise it is
                    // informational.
                    MessageBox.Show(msj, "Importar productos", MessageBoxButtons.OK, resultado.Errores > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                }
                catch (Exception ex) { MessageBox.Show("No se pudo importar:\n" + ex.Message, "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }
        }

        private void AbrirPromociones()
        {
            if (!PermisoHelper.Asegurar(_s, this, "productos.administrar", "Administrar promociones")) return;
            // No reload here because the product grid shows no promotion data.
            using (var f = new PromocionesForm(_s)) f.ShowDialog(this);
        }
    }

    /// <summary>Administración de promociones de precio.</summary>
    public class PromocionesForm : Form
    {
        private readonly AppServices _s;
        private DataGridView _grid;
        /// <summary>
        /// Same index contract as in ProductosForm: grid row i is _datos[i], rebuilt on each
        /// Cargar.
        /// </summary>
        private List<Promocion> _datos = new List<Promocion>();

        public PromocionesForm(AppServices s)
        {
            _s = s;
            Text = "Promociones"; StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(740, 500);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;
            var header = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Header };
            header.Controls.Add(new Label { Text = "  Promociones", ForeColor = Color.White, Font = UiTheme.FuenteTitulo, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });
            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Nombre", "Promoción", 200, true, false));
            _grid.Columns.Add(Col("Producto", "Producto", 200, false, false));
            _grid.Columns.Add(Col("Precio", "Precio promo", 120, false, true));
            _grid.Columns.Add(Col("Activa", "Activa", 80, false, false));
            _grid.Columns.Add(Col("Vigencia", "Vigencia", 130, false, false));
            _grid.CellDoubleClick += delegate(object a, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0) Editar(); };
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(8) };
            bottom.Controls.Add(Boton("Nueva", UiTheme.Primario, delegate { Nuevo(); }));
            bottom.Controls.Add(Boton("Editar", UiTheme.Acento, delegate { Editar(); }));
            bottom.Controls.Add(Boton("Eliminar", UiTheme.Peligro, delegate { Eliminar(); }));
            // Adding the grid first makes it dock last, so it fills the space between header and
            // button bar.
            Controls.Add(_grid); Controls.Add(bottom); Controls.Add(header);
            Cargar();
        }

        /// <summary>
        /// Takes an Action and wraps it, so callers pass parameterless lambdas; all buttons are 150
        /// wide.
        /// </summary>
        private Button Boton(string t, Color c, Action a)
        {
            var b = new Button { Text = t, Width = 150, Height = 42, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, c); b.Click += delegate { a(); }; return b;
        }

        /// <summary>
        /// The right flag aligns numbers such as the promo price to the right edge of the cell.
        /// </summary>
        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false, bool right = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return c;
        }

        private void Cargar()
        {
            _datos = _s.Promociones.Listar(false);
            _grid.Rows.Clear();
            foreach (Promocion p in _datos)
            {
                // Missing dates show a dash and the year is omitted: Desde on 5 March with no
                // Hasta gives "05/03 a —".
                string vig = (p.Desde.HasValue ? p.Desde.Value.ToString("dd/MM") : "—") + " a " + (p.Hasta.HasValue ? p.Hasta.Value.ToString("dd/MM") : "—");
                _grid.Rows.Add(p.Nombre, p.ProductoNombre, UiTheme.Money(p.PrecioPromo), p.Activa ? "Sí" : "No", vig);
            }
        }

        /// <summary>
        /// Returns null when there is no current row or it lies outside _datos.
        /// </summary>
        private Promocion Sel()
        {
            if (_grid.CurrentRow == null) return null;
            int i = _grid.CurrentRow.Index;
            if (i < 0 || i >= _datos.Count) return null;
            return _datos[i];
        }

        private void Nuevo()
        {
            if (!PermisoHelper.Asegurar(_s, this, "productos.administrar", "Crear promoción")) return;
            // Null asks the editor for a new promotion; the list reloads only on OK.
            using (var f = new PromocionEditForm(_s, null))
                if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }

        private void Editar()
        {
            Promocion p = Sel(); if (p == null) return;
            if (!PermisoHelper.Asegurar(_s, this, "productos.administrar", "Editar promoción")) return;
            // Editing passes the selected item, and a cancelled dialog leaves the list as loaded.
            using (var f = new PromocionEditForm(_s, p))
                if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }

        private void Eliminar()
        {
            Promocion p = Sel(); if (p == null) return;
            if (!PermisoHelper.Asegurar(_s, this, "productos.administrar", "Eliminar promoción")) return;
            if (MessageBox.Show("¿Eliminar la promoción '" + p.Nombre + "'?", "AllaLia", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // Removes the promotion by id, then the list is reloaded so the deleted row
            // disappears.
            _s.Promociones.Eliminar(p.Id);
            Cargar();
        }
    }
}
