/*
 * Edits an existing product or creates a new one, using the same object for both. The constructor
 * builds every control and then calls Cargar, which copies the product's values into them. Guardar
 * parses all numeric fields before it changes the product, so a bad value changes nothing and
 * leaves the form open. It then creates or updates the product through the services and writes an
 * audit record. The usage type chosen in the combo enables or disables the sale-price fields, and
 * Enter typed into the barcode or SKU box never triggers saving.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using AllaLia.Core.Models;
using AllaLia.Data;

namespace AllaLia.UI.Forms
{
    public class ProductoEditForm : Form
    {
        /// <summary>
        /// Services used to list and create categories, save the product, write audit records and
        /// read the current user's Id.
        /// </summary>
        private readonly AppServices _s;
        private readonly Producto _producto;
        /// <summary>
        /// True when no product was passed in; it decides the title, whether stock can be typed,
        /// and whether Guardar creates or updates.
        /// </summary>
        private readonly bool _esNuevo;

        private TextBox _txtCodigo, _txtClave, _txtNombre, _txtCosto, _txtPrecio, _txtMayoreo, _txtExistencia, _txtMinimo;
        private ComboBox _cboCategoria, _cboUnidad, _cboTipo;
        private PictureBox _foto;

        /// <summary>Crea el formulario; si <paramref name="producto"/> es nulo, se crea un artículo de venta nuevo.</summary>
        public ProductoEditForm(AppServices s, Producto producto) : this(s, producto, false) { }

        /// <summary>
        /// Crea el formulario. Si <paramref name="crearComoInsumo"/> es true y
        /// <paramref name="producto"/> es nulo, el artículo nuevo se crea marcado solo como
        /// insumo interno (no aparece en el catálogo de venta).
        /// </summary>
        public ProductoEditForm(AppServices s, Producto producto, bool crearComoInsumo)
        {
            _s = s;
            _esNuevo = producto == null;
            // A new product starts active with unit "pieza", and its sale and supply flags come
            // from crearComoInsumo.
            _producto = producto ?? new Producto { Activo = true, Unidad = "pieza", EsVendible = !crearComoInsumo, EsInsumo = crearComoInsumo };
            // ConstruirUi must run before Cargar, because Cargar writes into the controls that
            // ConstruirUi creates.
            ConstruirUi();
            Cargar();
        }

        private void ConstruirUi()
        {
            Text = _esNuevo ? "Nuevo artículo" : "Editar artículo";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(680, 630);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            int y = 16;

            // Fields are stacked by advancing y: Nombre ends at 74, the type combo at 132, barcode
            // and SKU at 248, category at 306 and unit at 368, where the two-column rows begin.
            _txtNombre = Campo("Nombre *", ref y);

            Controls.Add(new Label { Text = "Uso del artículo", Left = 24, Top = y, Width = 412 }); y += 22;
            _cboTipo = new ComboBox { Left = 24, Top = y, Width = 412, Height = 28, DropDownStyle = ComboBoxStyle.DropDownList };
            _cboTipo.Items.Add(new ItemTipo("Producto de venta", true, false));
            _cboTipo.Items.Add(new ItemTipo("Insumo interno (no aparece en ventas)", false, true));
            _cboTipo.Items.Add(new ItemTipo("Producto de venta e insumo interno", true, true));
            _cboTipo.SelectedIndexChanged += (s, e) => ActualizarTipo();
            Controls.Add(_cboTipo); y += 36;

            _txtCodigo = Campo("Código de barras", ref y);
            _txtClave = Campo("Clave / SKU", ref y);
            _txtCodigo.KeyPress += IgnorarTerminadorEscaner;
            _txtClave.KeyPress += IgnorarTerminadorEscaner;

            Controls.Add(new Label { Text = "Categoría", Left = 24, Top = y, Width = 412 }); y += 22;
            _cboCategoria = new ComboBox { Left = 24, Top = y, Width = 320, Height = 28, DropDownStyle = ComboBoxStyle.DropDownList };
            Button bCat = new Button { Text = "+", Left = 352, Top = y, Width = 84, Height = 28 };
            UiTheme.EstiloBoton(bCat, UiTheme.Acento); bCat.Height = 28;
            bCat.Click += (s, e) => NuevaCategoria();
            Controls.Add(_cboCategoria); Controls.Add(bCat); y += 36;

            Controls.Add(new Label { Text = "Unidad", Left = 24, Top = y, Width = 412 }); y += 22;
            _cboUnidad = new ComboBox { Left = 24, Top = y, Width = 412, Height = 28, DropDownStyle = ComboBoxStyle.DropDownList };
            _cboUnidad.Items.AddRange(new object[] { "pieza", "litro", "mililitro", "kilogramo", "granel" });
            Controls.Add(_cboUnidad); y += 40;

            _txtCosto = Campo("Costo", ref y, medio: true, columnaX: 0);
            _txtPrecio = Campo("Precio de venta *", ref y, medio: true, columnaX: 210);
            _txtMayoreo = Campo("Precio mayoreo", ref y, medio: true, columnaX: 0);
            _txtExistencia = Campo("Existencia", ref y, medio: true, columnaX: 210);
            _txtMinimo = Campo("Stock mínimo", ref y, medio: true, columnaX: 0);

            // When editing, stock is shown but cannot be changed here; Guardar keeps the stored
            // Existencia value for existing products.
            if (!_esNuevo)
            { _txtExistencia.Enabled = false; _txtExistencia.BackColor = UiTheme.Fondo; }

            //  Imagen a la derecha 
            Label lblFoto = new Label { Text = "Imagen del producto", Left = 470, Top = 16, Width = 190 };
            _foto = new PictureBox
            {
                Left = 470,
                Top = 40,
                Width = 190,
                Height = 190,
                BorderStyle = BorderStyle.FixedSingle,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = UiTheme.Fondo
            };
            Button bFoto = new Button { Left = 470, Top = 238, Width = 190, Height = 36, Text = "Elegir imagen..." };
            UiTheme.EstiloBoton(bFoto, UiTheme.Acento); bFoto.Height = 36;
            bFoto.Click += (s, e) => ElegirImagen();
            Button bQuitarFoto = new Button { Left = 470, Top = 280, Width = 190, Height = 32, Text = "Quitar imagen" };
            UiTheme.EstiloBoton(bQuitarFoto, UiTheme.TextoSuave); bQuitarFoto.Height = 32;
            // Clearing only sets ImagenPath to null on the product and empties the picture box; no
            // file is deleted.
            bQuitarFoto.Click += (s, e) => { _producto.ImagenPath = null; MostrarFoto(null); };
            Controls.Add(lblFoto); Controls.Add(_foto); Controls.Add(bFoto); Controls.Add(bQuitarFoto);

            Button bGuardar = new Button { Text = "Guardar", Left = 24, Top = 570, Width = 200, Height = 44 };
            Button bCancelar = new Button { Text = "Cancelar", Left = 236, Top = 570, Width = 200, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(bGuardar); UiTheme.EstiloBoton(bCancelar, UiTheme.TextoSuave);
            bGuardar.Click += (s, e) => Guardar();
            Controls.Add(bGuardar); Controls.Add(bCancelar);
            AcceptButton = bGuardar; CancelButton = bCancelar;
        }

        protected override bool ProcessDialogKey(Keys keyData)
        {
            // Masking with Keys.KeyCode removes modifier bits, so Shift+Enter or Ctrl+Enter are
            // caught the same way as a plain Enter.
            if ((keyData & Keys.KeyCode) == Keys.Return)
            {
                if ((_txtCodigo?.ContainsFocus ?? false) || (_txtClave?.ContainsFocus ?? false))
                {
                    // Enter del escáner de código de barras: queda contenido en
                    // el TextBox sin ejecutar Guardar(), ni activar un botón.
                    return true;
                }
            }
            return base.ProcessDialogKey(keyData);
        }

        private static void IgnorarTerminadorEscaner(object sender, KeyPressEventArgs e)
        {
            // This drops the carriage return or line feed character that a scanner sends after the
            // code, so it never reaches the text box.
            if (e.KeyChar == '\r' || e.KeyChar == '\n') e.Handled = true;
        }

        /// <summary>Crea un campo de texto; en medio-ancho dispone dos columnas.</summary>
        private TextBox Campo(string etiqueta, ref int y, bool medio = false, int columnaX = 0)
        {
            if (!medio)
            {
                Label l = new Label { Text = etiqueta, Left = 24, Top = y, Width = 412 };
                y += 22;
                TextBox t = new TextBox { Left = 24, Top = y, Width = 412, Height = 28 };
                y += 36;
                Controls.Add(l); Controls.Add(t);
                return t;
            }
            // Any non-zero columnaX places the field in the right column at x 236. Only
            // right-column fields advance y, by 58, so a left field and the next right field share
            // a row: Costo and Precio at 368, Mayoreo and Existencia at 426, and Mínimo alone at
            // 484.
            int x = columnaX == 0 ? 24 : 236;
            Label lblMedio = new Label { Text = etiqueta, Left = x, Top = y, Width = 200 };
            TextBox txtMedio = new TextBox { Left = x, Top = y + 22, Width = 190, Height = 28 };
            Controls.Add(lblMedio); Controls.Add(txtMedio);
            if (columnaX != 0) y += 58;   // bloque de dos columnas, siguiente fila
            return txtMedio;
        }

        private void Cargar()
        {
            CargarCategorias();
            // If the stored unit is not one of the five items, for example "caja", the assignment
            // leaves SelectedIndex at -1 and the next line falls back to "pieza".
            _cboUnidad.SelectedItem = string.IsNullOrEmpty(_producto.Unidad) ? "pieza" : _producto.Unidad;
            if (_cboUnidad.SelectedIndex < 0) _cboUnidad.SelectedItem = "pieza";
            // The type is chosen by matching both flags. A product with neither flag set matches
            // no item and falls back to index 0, which is sale product.
            for (int i = 0; i < _cboTipo.Items.Count; i++)
            {
                ItemTipo it = (ItemTipo)_cboTipo.Items[i];
                if (it.EsVendible == _producto.EsVendible && it.EsInsumo == _producto.EsInsumo)
                { _cboTipo.SelectedIndex = i; break; }
            }
            if (_cboTipo.SelectedIndex < 0) _cboTipo.SelectedIndex = 0;

            _txtNombre.Text = _producto.Nombre;
            _txtCodigo.Text = _producto.CodigoBarras;
            _txtClave.Text = _producto.Clave;
            // Money uses "0.00" and quantities use "0.###", so stock 3 shows as "3" and 2.5 shows
            // as "2.5", with the current culture's decimal separator.
            _txtCosto.Text = _producto.Costo.ToString("0.00", CultureInfo.CurrentCulture);
            _txtPrecio.Text = _producto.PrecioVenta.ToString("0.00", CultureInfo.CurrentCulture);
            _txtMayoreo.Text = _producto.PrecioMayoreo.HasValue ? _producto.PrecioMayoreo.Value.ToString("0.00", CultureInfo.CurrentCulture) : "";
            _txtExistencia.Text = _producto.Existencia.ToString("0.###", CultureInfo.CurrentCulture);
            _txtMinimo.Text = _producto.StockMinimo.ToString("0.###", CultureInfo.CurrentCulture);
            MostrarFoto(_producto.ImagenPath);
            // This is called explicitly at the end so the price fields match the selected type
            // once every field has been filled.
            ActualizarTipo();
        }

        private void ActualizarTipo()
        {
            // Un insumo interno no tiene precio de venta: se desactiva la captura.
            ItemTipo tipo = _cboTipo == null ? null : _cboTipo.SelectedItem as ItemTipo;
            // With no selection the price fields stay enabled, so they are only disabled when the
            // chosen type is supply-only.
            bool esVendible = tipo == null || tipo.EsVendible;
            if (_txtPrecio != null)
            {
                _txtPrecio.Enabled = esVendible;
                _txtPrecio.BackColor = esVendible ? System.Drawing.Color.White : UiTheme.Fondo;
            }
            if (_txtMayoreo != null)
            {
                _txtMayoreo.Enabled = esVendible;
                _txtMayoreo.BackColor = esVendible ? System.Drawing.Color.White : UiTheme.Fondo;
            }
        }

        private void ElegirImagen()
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Filter = "Imágenes|*.png;*.jpg;*.jpeg;*.bmp;*.gif";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // The file is copied into the images folder as "prod_" plus the first 10 hex
                    // characters of a new GUID plus the original extension, and an existing file
                    // with that name is overwritten.
                    string ext = System.IO.Path.GetExtension(dlg.FileName);
                    string destino = System.IO.Path.Combine(AppPaths.ImagenesDirectory,
                        "prod_" + Guid.NewGuid().ToString("N").Substring(0, 10) + ext);
                    System.IO.File.Copy(dlg.FileName, destino, true);
                    // The new path is kept on the product object; it is stored only when Guardar
                    // passes that object to Crear or Actualizar.
                    _producto.ImagenPath = destino;
                    MostrarFoto(destino);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("No se pudo cargar la imagen:\n" + ex.Message, "AllaLia");
                }
            }
        }

        /// <summary>
        /// Muestra la imagen sin dejar un archivo bloqueado: GDI+ mantiene el
        /// archivo abierto mientras el Image esté vivo, así que al cambiar o
        /// quitar la imagen hay que liberarla (Dispose) antes de cargar otra.
        /// </summary>
        private void MostrarFoto(string path)
        {
            Image anterior = _foto.Image;
            // The new image is assigned before the old one is disposed, so the picture box never
            // holds a disposed image.
            _foto.Image = CargarImagenSegura(path);
            if (anterior != null) anterior.Dispose();
        }

        /// <summary>
        /// Carga una imagen leyendo todos los bytes a memoria y cerrando el
        /// archivo, para no dejarlo bloqueado (p. ej. para borrarlo luego).
        /// </summary>
        private static Image CargarImagenSegura(string path)
        {
            // A missing path, a missing file or unreadable image data all give null, which leaves
            // the picture box empty.
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return null;
            try
            {
                byte[] bytes = System.IO.File.ReadAllBytes(path);
                // The memory stream stays open: the image reads from it for as long as it lives.
                return Image.FromStream(new System.IO.MemoryStream(bytes));
            }
            catch { return null; }
        }

        private void CargarCategorias()
        {
            _cboCategoria.Items.Clear();
            // The first item has a null Id, so a product without a category matches it, because
            // two null int? values compare equal.
            _cboCategoria.Items.Add(new ItemCombo(null, "(Sin categoría)"));
            foreach (Categoria c in _s.Productos.ListarCategorias(true))
                _cboCategoria.Items.Add(new ItemCombo(c.Id, c.Nombre));
            _cboCategoria.DisplayMember = "Texto";
            // If the product's CategoriaId is not in the list, the selection stays at 0, which is
            // "(Sin categoría)".
            int seleccion = 0;
            for (int i = 0; i < _cboCategoria.Items.Count; i++)
            {
                if (((ItemCombo)_cboCategoria.Items[i]).Id == _producto.CategoriaId) { seleccion = i; break; }
            }
            _cboCategoria.SelectedIndex = seleccion;
        }

        private void NuevaCategoria()
        {
            string nombre = PromptForm.Texto(this, "Nueva categoría", "Nombre de la categoría:", "", false);
            if (string.IsNullOrWhiteSpace(nombre)) return;
            try
            {
                int id = _s.Productos.CrearCategoria(nombre);
                // Reloading resets the selection to the product's current category, so the loop
                // below then moves it to the newly created Id.
                CargarCategorias();
                for (int i = 0; i < _cboCategoria.Items.Count; i++)
                {
                    if (((ItemCombo)_cboCategoria.Items[i]).Id == id) { _cboCategoria.SelectedIndex = i; break; }
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void Guardar()
        {
            try
            {
                ItemTipo tipo = _cboTipo.SelectedItem as ItemTipo;
                if (tipo == null) throw new ArgumentException("Selecciona el uso del artículo.");

                // All values are parsed before any property is assigned, so an exception here
                // leaves the product unchanged.
                decimal costo = ParseDec(_txtCosto.Text, "costo");
                // For a supply-only type the price is optional, and an empty box gives 0.
                decimal precio = tipo.EsVendible ? ParseDec(_txtPrecio.Text, "precio de venta", obligatorio: true)
                                                 : ParseDec(_txtPrecio.Text, "precio de venta");
                // Wholesale price is null when the type is not for sale or the box is blank;
                // otherwise it must parse.
                decimal? mayoreo = (tipo.EsVendible && !string.IsNullOrWhiteSpace(_txtMayoreo.Text)) ? (decimal?)ParseDec(_txtMayoreo.Text, "precio de mayoreo") : null;
                decimal minimo = ParseDec(_txtMinimo.Text, "stock mínimo");
                decimal existencia = _esNuevo ? ParseDec(_txtExistencia.Text, "existencia") : _producto.Existencia;

                _producto.Nombre = _txtNombre.Text;
                _producto.CodigoBarras = _txtCodigo.Text;
                _producto.Clave = _txtClave.Text;
                // Both combos always have a selection at this point, because Cargar and
                // CargarCategorias set one.
                _producto.CategoriaId = ((ItemCombo)_cboCategoria.SelectedItem).Id;
                _producto.Unidad = (string)_cboUnidad.SelectedItem;
                _producto.Costo = costo;
                _producto.PrecioVenta = precio;
                _producto.PrecioMayoreo = mayoreo;
                _producto.StockMinimo = minimo;
                _producto.EsVendible = tipo.EsVendible;
                _producto.EsInsumo = tipo.EsInsumo;

                if (_esNuevo)
                {
                    _producto.Existencia = existencia;
                    // Stock typed in the form is applied only to new products; Crear returns the
                    // new Id, which is written to the audit record.
                    int id = _s.Productos.Crear(_producto, _s.Session.UsuarioActual.Id);
                    _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "producto.crear", "productos", id.ToString(), _producto.Nombre);
                }
                else
                {
                    _s.Productos.Actualizar(_producto);
                    _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "producto.editar", "productos", _producto.Id.ToString(), _producto.Nombre);
                }

                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // Validation and save errors are shown as warnings, and the form stays open with
                // its current values.
                MessageBox.Show(ex.Message, "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private static decimal ParseDec(string s, string campo, bool obligatorio = false)
        {
            // Null or blank input gives 0 unless the field is required. NumberStyles.Number
            // accepts a leading sign and thousands separators, so "-5" gives -5 and, in a culture
            // that uses a comma decimal, "1.234,50" gives 1234.50.
            s = (s ?? "").Trim();
            if (s.Length == 0)
            {
                if (obligatorio) throw new ArgumentException("El " + campo + " es obligatorio.");
                return 0m;
            }
            decimal v;
            if (!decimal.TryParse(s, NumberStyles.Number, CultureInfo.CurrentCulture, out v))
                throw new ArgumentException("El " + campo + " no es un número válido.");
            return v;
        }

        /// <summary>
        /// Pairs a category Id (null for none) with its display text; ToString returns the text so
        /// the combo shows it.
        /// </summary>
        private class ItemCombo
        {
            public int? Id { get; private set; }
            public string Texto { get; private set; }
            public ItemCombo(int? id, string texto) { Id = id; Texto = texto; }
            public override string ToString() { return Texto; }
        }

        /// <summary>
        /// Each combo entry maps a label to the EsVendible and EsInsumo pair that Cargar matches
        /// and Guardar copies onto the product.
        /// </summary>
        private class ItemTipo
        {
            public string Texto { get; private set; }
            public bool EsVendible { get; private set; }
            public bool EsInsumo { get; private set; }
            public ItemTipo(string texto, bool esVendible, bool esInsumo)
            { Texto = texto; EsVendible = esVendible; EsInsumo = esInsumo; }
            public override string ToString() { return Texto; }
        }
    }
}
