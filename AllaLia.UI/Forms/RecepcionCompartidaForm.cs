/*
 * Window for receiving goods against a supplier invoice, where every read and write goes to the
 * service as a Request through the _enviar delegate. The user picks a supplier and folio, or a
 * pending reception, to open. Lines are added by scanning, searching or creating a product; the
 * selected line's quantity and cost can then be edited, and the reception is finally confirmed as
 * a purchase. Each write goes through Escribir, which re-reads the reception so the grid shows the
 * service's current revision. Ejecutar wraps every user action, turning exceptions into messages
 * and refreshing the buttons afterward.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AllaLia.Core.Models;
using AllaLia.UI.RecepcionRed;

namespace AllaLia.UI.Forms
{
    /// <summary>
    /// Recepción de mercancía por factura (proveedor + folio) que varias cajas capturan a la vez y
    /// una confirma como compra. Local: enviar es Recepciones.EjecutarLocal y no hay terminal.
    /// Vinculada: enviar es Client.Send y cada escritura pasa por la terminal, que la guarda en disco
    /// hasta que la principal responde (Recuperar la reenvía con el mismo identificador).
    /// </summary>
    internal sealed class RecepcionCompartidaForm : Form
    {
        /// <summary>
        /// The single path to the service: Leer and the write branch without a terminal both call
        /// it.
        /// </summary>
        private readonly Func<Request, Response> _enviar;
        /// <summary>
        /// May be null; then writes go straight through _enviar with a fresh operation id, and
        /// Recuperar stays hidden.
        /// </summary>
        private readonly RecepcionTerminal _terminal;
        private readonly ComboBox _cboProveedor = Combo(220), _cboPendientes = Combo(260), _cboProductos = Combo(300);
        private readonly TextBox _txtFolio = new TextBox { Width = 140, MaxLength = 100 }, _txtCodigo = new TextBox { Width = 200, MaxLength = 100 };
        /// <summary>
        /// Quantity allows three decimals and cost four; both keep the NumericUpDown default
        /// minimum of 0.
        /// </summary>
        private readonly NumericUpDown _numCantidad = new NumericUpDown { Width = 110, DecimalPlaces = 3, Maximum = 999999999, ThousandsSeparator = true },
            _numCosto = new NumericUpDown { Width = 130, DecimalPlaces = 4, Maximum = 999999999, ThousandsSeparator = true };
        private readonly CheckBox _chkCosto = new CheckBox { Text = "Actualizar costo del catálogo", AutoSize = true, Checked = true, Margin = new Padding(8, 10, 8, 0) };
        private readonly Label _lblTotal = Etiqueta(""), _lblEstado = new Label { Dock = DockStyle.Right, Width = 470, ForeColor = Color.White, TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(0, 0, 12, 0) };
        private readonly DataGridView _grid = new DataGridView { Dock = DockStyle.Fill };
        /// <summary>
        /// Every button that changes the reception; ActualizarBotones enables them only while a
        /// reception is open and not yet confirmed.
        /// </summary>
        private readonly List<Button> _edicion = new List<Button>();
        private readonly Button _btnNuevo, _btnRecuperar;
        /// <summary>
        /// Read once from the service's capabilities at construction; it gates the new-product
        /// button.
        /// </summary>
        private readonly bool _puedeDarAlta;
        /// <summary>
        /// _proveedores, _pendientes and _productos each back one combo, item for item, so a
        /// combo's SelectedIndex indexes its list directly.
        /// </summary>
        private List<Proveedor> _proveedores = new List<Proveedor>();
        private List<RecepcionCompartida> _pendientes = new List<RecepcionCompartida>();
        private List<Producto> _productos = new List<Producto>();
        /// <summary>
        /// The reception last read from the service, or null when none is open; its Revision goes
        /// with line edits, removals and confirmation, and its Lineas pair index for index with the
        /// grid rows.
        /// </summary>
        private RecepcionCompartida _actual;

        /// <summary>True si en esta ventana se registró (o se recuperó) la compra de una factura.</summary>
        public bool CompraConfirmada { get; private set; }

        internal RecepcionCompartidaForm(Func<Request, Response> enviar, RecepcionTerminal terminal, string sucursal)
        {
            _enviar = enviar; _terminal = terminal;
            Text = "Recepción compartida"; Icon = UiTheme.AppIcon; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1040, 620); BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            var header = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Header };
            header.Controls.Add(new Label { Text = "  Recepción de mercancía" + (sucursal == null ? "" : " · Sucursal " + sucursal), ForeColor = Color.White, Font = UiTheme.FuenteTitulo, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });
            header.Controls.Add(_lblEstado);

            var factura = Fila(DockStyle.Top);
            factura.Controls.AddRange(new Control[] { Etiqueta("Proveedor"), _cboProveedor, Etiqueta("Folio"), _txtFolio, Boton("Abrir factura", UiTheme.Primario, Abrir, 130), Etiqueta("Pendientes"), _cboPendientes });
            // SelectionChangeCommitted fires only on a user's choice, not when Llenar refills the
            // combo, so reloading the pending list never reopens a reception by itself.
            _cboPendientes.SelectionChangeCommitted += (o, e) => Ejecutar(() => { if (_cboPendientes.SelectedIndex >= 0) Mostrar(Obtener(_pendientes[_cboPendientes.SelectedIndex].Id)); });

            var captura = Fila(DockStyle.Top);
            _btnNuevo = Boton("Nuevo producto", UiTheme.Acento, NuevoProducto, 140);
            captura.Controls.AddRange(new Control[] { Etiqueta("Código"), _txtCodigo, Boton("Escanear", UiTheme.Primario, Escanear, 100), Boton("Buscar", UiTheme.Acento, Buscar, 90), _cboProductos, _btnNuevo });
            // Only the capture row's buttons join _edicion; the code box and the product combo
            // stay enabled.
            _edicion.AddRange(captura.Controls.OfType<Button>());
            // Enter en el código equivale a escanear (lectores que terminan con Enter).
            _txtCodigo.KeyDown += (o, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Ejecutar(Escanear); } };
            // Choosing a product from the search results adds it to the reception at once.
            _cboProductos.SelectionChangeCommitted += (o, e) => Ejecutar(Agregar);

            UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Producto", 400, true)); _grid.Columns.Add(Col("Unidad", 90));
            _grid.Columns.Add(Col("Cantidad", 110, false, true)); _grid.Columns.Add(Col("Costo", 130, false, true)); _grid.Columns.Add(Col("Subtotal", 140, false, true));
            // Selecting a grid row loads that line's quantity and cost into the editors, so a line
            // save starts from the current values.
            _grid.SelectionChanged += (o, e) => { var l = Linea(); if (l != null) { _numCantidad.Value = l.Cantidad; _numCosto.Value = l.CostoUnitario; } };

            var partida = Fila(DockStyle.Bottom);
            partida.Controls.AddRange(new Control[] { Etiqueta("Cantidad"), _numCantidad, Etiqueta("Costo unitario"), _numCosto,
                Boton("Guardar partida", UiTheme.Primario, GuardarPartida, 140), Boton("Quitar partida", UiTheme.Peligro, QuitarPartida, 130) });
            _edicion.AddRange(partida.Controls.OfType<Button>());

            var cierre = Fila(DockStyle.Bottom);
            _btnRecuperar = Boton("Recuperar pendiente", UiTheme.Advertencia, Recuperar, 170);
            var confirmar = Boton("Confirmar compra", UiTheme.Exito, Confirmar, 160);
            // Not built through Boton, so closing does not run through Ejecutar; its DialogResult
            // closes the window.
            var cerrar = new Button { Text = "Cerrar", Width = 100, DialogResult = DialogResult.Cancel, Margin = new Padding(4) };
            UiTheme.EstiloBoton(cerrar, UiTheme.TextoSuave); cerrar.Height = 34;
            // Confirm is disabled along with the other edits; the recover button stays out of
            // _edicion because its visibility follows the pending change instead.
            _edicion.Add(confirmar);
            cierre.Controls.AddRange(new Control[] { _lblTotal, _chkCosto, confirmar, _btnRecuperar, cerrar });
            CancelButton = cerrar;

            // Docked controls are laid out in reverse order of adding: the header, factura and
            // captura stack from the top, cierre and then partida from the bottom, and the grid,
            // added first, fills the rest.
            Controls.Add(_grid); Controls.Add(partida); Controls.Add(cierre); Controls.Add(captura); Controls.Add(factura); Controls.Add(header);

            // Las lecturas iniciales pueden lanzar (sin permiso, sin red): quien abre la ventana muestra el mensaje.
            _puedeDarAlta = Leer("reception-capabilities").ReceptionProductAllowed;
            // A null supplier list from the service becomes empty, so the combo and the index
            // lookups still work.
            _proveedores = Leer("reception-suppliers").ReceptionSuppliers ?? new List<Proveedor>();
            Llenar(_cboProveedor, _proveedores, p => p.Nombre);
            CargarPendientes();
            // With no reception, Mostrar shows the opening prompt; ActualizarBotones then disables
            // every edit button until one is opened.
            Mostrar(null);
            ActualizarBotones();
        }

        private static ComboBox Combo(int ancho) => new ComboBox { Width = ancho, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(4, 8, 4, 4) };
        private static Label Etiqueta(string texto) => new Label { Text = texto, AutoSize = true, Margin = new Padding(8, 12, 2, 0) };
        private static FlowLayoutPanel Fila(DockStyle dock) => new FlowLayoutPanel { Dock = dock, Height = 48, Padding = new Padding(6, 2, 6, 2), WrapContents = false };
        private Button Boton(string texto, Color color, Action accion, int ancho)
        {
            var b = new Button { Text = texto, Width = ancho, Margin = new Padding(4) };
            // Every button built here runs its action through Ejecutar, so errors become messages
            // and the button states are refreshed after each click.
            UiTheme.EstiloBoton(b, color); b.Height = 34; b.Click += (o, e) => Ejecutar(accion); return b;
        }
        private static DataGridViewTextBoxColumn Col(string titulo, int ancho, bool llenar = false, bool derecha = false)
        {
            var c = new DataGridViewTextBoxColumn { HeaderText = titulo, Width = ancho };
            if (llenar) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (derecha) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return c;
        }
        /// <summary>Los elementos del combo siguen el orden de la lista: el índice elegido es el de la lista.</summary>
        private static void Llenar<T>(ComboBox combo, List<T> datos, Func<T, string> texto)
        {
            // The combo holds display strings only; the objects stay in the list, which is why the
            // indexes must stay paired.
            combo.Items.Clear();
            foreach (var d in datos) combo.Items.Add(texto(d));
        }

        /// <summary>
        /// Corre una acción del usuario. Un rechazo (reglas, permiso o una revisión vieja porque otra
        /// caja cambió la factura) muestra el motivo y recarga la recepción; un fallo de red deja el
        /// cambio pendiente en la terminal para Recuperar.
        /// </summary>
        private void Ejecutar(Action accion)
        {
            try { UseWaitCursor = true; accion(); }
            catch (Exception x) when (x is InvalidOperationException || x is ArgumentException)
            {
                Aviso(x.Message);
                // The reload is best-effort; a failure there is swallowed so the user sees only
                // the first message.
                try { if (_actual != null) Mostrar(Obtener(_actual.Id)); CargarPendientes(); } catch (Exception) { }
            }
            catch (Exception x)
            {
                // Any other exception is treated as a save or communication failure; with a
                // terminal, the message points to Recuperar only if the terminal now holds a
                // pending change.
                Aviso(_terminal == null ? "No se pudo guardar la recepción: " + x.Message
                    : "No se pudo comunicar con la caja principal. Revisa la red" +
                      (_terminal.Pendiente != null ? "; el último cambio quedó pendiente: usa Recuperar pendiente." : "."));
            }
            finally { UseWaitCursor = false; ActualizarBotones(); }
        }
        private void Aviso(string mensaje) => MessageBox.Show(this, mensaje, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);

        /// <summary>
        /// Reads carry no operation id, unlike the writes in Escribir.
        /// </summary>
        private Response Leer(string accion, RecepcionSolicitud datos = null) => _enviar(new Request { Action = accion, Recepcion = datos });
        private RecepcionCompartida Obtener(int id) => Leer("reception-get", new RecepcionSolicitud { Id = id }).Recepcion;

        /// <summary>
        /// Escribe en la recepción abierta y la vuelve a leer (nueva revisión). Cada escritura lleva su
        /// identificador de operación (Guid "N"): repetida, la principal devuelve el primer resultado.
        /// </summary>
        private int Escribir(string accion, RecepcionSolicitud datos)
        {
            // Thrown as InvalidOperationException, so Ejecutar shows it as a rejection.
            if (_actual == null) throw new InvalidOperationException("Abre primero la factura del proveedor.");
            // The Id always comes from the open reception, whatever the caller set.
            datos.Id = _actual.Id;
            // With a terminal, Registrar sends the write and handles its operation id; without
            // one, a fresh Guid in "N" format (32 hex digits, no hyphens) is made for each call.
            int resultado = _terminal != null ? _terminal.Registrar(accion, datos)
                : _enviar(new Request { Action = accion, Recepcion = datos, Operation = Guid.NewGuid().ToString("N") }).OperationResult;
            // A confirm returns a purchase number, not a product, so 0 keeps it from selecting a
            // line; for other writes the result is passed to Mostrar as the product whose line
            // gets selected.
            Mostrar(Obtener(_actual.Id), accion == "reception-confirm" ? 0 : resultado);
            return resultado;
        }

        private void CargarPendientes()
        {
            _pendientes = Leer("reception-pending").Recepciones ?? new List<RecepcionCompartida>();
            Llenar(_cboPendientes, _pendientes, r => r.Proveedor + " · " + r.Folio);
        }

        /// <summary>Muestra la recepción y deja seleccionada la partida del producto indicado.</summary>
        private void Mostrar(RecepcionCompartida r, int productoId = 0)
        {
            _actual = r;
            _grid.Rows.Clear();
            // A null reception shows an empty grid and a zero total.
            var lineas = r?.Lineas ?? new List<LineaRecepcion>();
            foreach (var l in lineas)
                _grid.Rows.Add(l.Nombre + (l.Activo ? "" : " (inactivo)"), l.Unidad, l.Cantidad.ToString("0.###"), UiTheme.Money(l.CostoUnitario), UiTheme.Money(l.Subtotal));
            // With no matching line, for example productoId 0, the current cell is not moved.
            int i = lineas.FindIndex(l => l.ProductoId == productoId);
            if (i >= 0) _grid.CurrentCell = _grid.Rows[i].Cells[0];
            // The total sums the subtotals as the service delivered them; it does not recompute
            // quantity times cost.
            _lblTotal.Text = "Total: " + UiTheme.Money(lineas.Sum(l => l.Subtotal));
            _lblEstado.Text = r == null ? "Elige el proveedor y escribe el folio de su factura."
                : r.CompraId != null ? "Factura " + r.Folio + " confirmada en la compra #" + r.CompraId + "."
                : "Factura " + r.Folio + " de " + r.Proveedor + ".";
        }

        private void ActualizarBotones()
        {
            // A reception with a CompraId is already a purchase, so it is read-only here.
            bool abierta = _actual != null && _actual.CompraId == null;
            foreach (var b in _edicion) b.Enabled = abierta;
            // A new product needs both an open reception and the service's permission.
            _btnNuevo.Enabled = abierta && _puedeDarAlta;
            // Without a terminal the condition is null, so the recover button is hidden.
            _btnRecuperar.Visible = _terminal?.Pendiente != null;
        }

        private LineaRecepcion Linea()
        {
            int i = _grid.CurrentRow?.Index ?? -1;
            // Relies on grid row i showing _actual.Lineas[i], which Mostrar keeps by rebuilding
            // the rows in list order.
            return _actual == null || i < 0 || i >= _actual.Lineas.Count ? null : _actual.Lineas[i];
        }

        private void Abrir()
        {
            if (_cboProveedor.SelectedIndex < 0) throw new ArgumentException("Selecciona el proveedor.");
            // Opening is a read with no operation id; the returned reception becomes _actual, and
            // the pending list is re-read afterward.
            Mostrar(Leer("reception-open", new RecepcionSolicitud { ProveedorId = _proveedores[_cboProveedor.SelectedIndex].Id, Folio = _txtFolio.Text }).Recepcion);
            CargarPendientes();
            _txtCodigo.Focus();
        }

        private void Escanear()
        {
            // An empty or blank code does nothing and sends no request.
            if (string.IsNullOrWhiteSpace(_txtCodigo.Text)) return;
            Escribir("reception-scan", new RecepcionSolicitud { Codigo = _txtCodigo.Text });
            // An exception from Escribir skips this line, so a failed scan keeps the code in the
            // box for a retry.
            _txtCodigo.Clear(); _txtCodigo.Focus();
        }

        private void Buscar()
        {
            // The search uses the same code box as the text to look for; a null result becomes an
            // empty list.
            _productos = Leer("reception-products", new RecepcionSolicitud { Codigo = _txtCodigo.Text }).Products ?? new List<Producto>();
            // Each entry shows the barcode, falling back to Clave when CodigoBarras is null.
            Llenar(_cboProductos, _productos, p => p.Nombre + " · " + (p.CodigoBarras ?? p.Clave));
            if (_productos.Count == 0) Aviso("No se encontraron productos con ese texto.");
            else { _cboProductos.Focus(); _cboProductos.DroppedDown = true; }
        }

        private void Agregar()
        {
            if (_cboProductos.SelectedIndex < 0) return;
            Escribir("reception-add", new RecepcionSolicitud { ProductoId = _productos[_cboProductos.SelectedIndex].Id });
        }

        private void NuevoProducto()
        {
            ProductoRecepcion producto;
            // The typed code is passed to the new-product dialog as its starting value.
            using (var alta = new AltaRecepcionForm(_txtCodigo.Text.Trim()))
            {
                if (alta.ShowDialog(this) != DialogResult.OK) return;
                // Read out before the using block disposes the dialog.
                producto = alta.Producto;
            }
            Escribir("reception-product-new", new RecepcionSolicitud { Alta = producto });
            _txtCodigo.Clear();
        }

        private void GuardarPartida()
        {
            // No selected line becomes an ArgumentException, which Ejecutar shows as a rejection.
            var l = Linea() ?? throw new ArgumentException("Selecciona una partida.");
            // Sends the revision last read, so a change made meanwhile at another register is
            // rejected as stale and Ejecutar reloads the reception.
            Escribir("reception-line", new RecepcionSolicitud { Revision = _actual.Revision, ProductoId = l.ProductoId, Cantidad = _numCantidad.Value, CostoUnitario = _numCosto.Value });
        }

        private void QuitarPartida()
        {
            var l = Linea() ?? throw new ArgumentException("Selecciona una partida.");
            Escribir("reception-remove", new RecepcionSolicitud { Revision = _actual.Revision, ProductoId = l.ProductoId });
        }

        private void Confirmar()
        {
            // _actual is non-null here because this button is enabled only while a reception is
            // open; the default button is No.
            if (MessageBox.Show(this, "¿Registrar la compra de la factura " + _actual.Folio + " por " + UiTheme.Money(_actual.Lineas.Sum(l => l.Subtotal)) + "?",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            // Whether the catalog costs are updated comes from the checkbox at the moment of
            // confirming.
            int compra = Escribir("reception-confirm", new RecepcionSolicitud { Revision = _actual.Revision, ActualizarCosto = _chkCosto.Checked });
            // Set only after Escribir returns, so a failed confirm leaves it false.
            CompraConfirmada = true;
            CargarPendientes();
            Aviso("Compra #" + compra + " registrada.");
        }

        /// <summary>Reenvía el cambio que quedó sin respuesta de la principal, con su mismo identificador.</summary>
        private void Recuperar()
        {
            // _terminal is non-null here, since the button is visible only while
            // _terminal?.Pendiente is non-null.
            var pendiente = _terminal.Pendiente;
            if (pendiente == null) return;
            int resultado = _terminal.Recuperar();
            if (pendiente.Action == "reception-confirm") { CompraConfirmada = true; Aviso("Compra #" + resultado + " registrada."); }
            // Re-reads the reception named in the pending request, which need not be the one in
            // _actual.
            if (pendiente.Recepcion != null) Mostrar(Obtener(pendiente.Recepcion.Id), resultado);
            CargarPendientes();
        }
    }
}
