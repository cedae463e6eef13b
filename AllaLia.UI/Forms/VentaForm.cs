/*
 * A counter-sale window that builds a ticket in _lineas from scanned products, searched products
 * and free-form items. It lets the user change quantities, toggle wholesale prices, set a
 * whole-ticket discount, and charge the ticket. Every change to the cart ends in Refrescar, which
 * rebuilds the grid from _lineas and gets the totals from the sales service. Because of this, grid
 * row N always shows _lineas[N], and Sel maps the current row straight back to a line. Tickets can
 * be parked and resumed: Suspender saves the ticket and clears the cart, Retomar loads a ticket
 * and remembers it in _pendiente, and Registrar records the sale, clears the cart and deletes that
 * pending ticket.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AllaLia.Core.Dtos;
using AllaLia.Core.Models;

namespace AllaLia.UI.Forms
{
    /// <summary>
    /// Venta rápida de mostrador: carrito por escaneo o búsqueda, promociones, mayoreo, producto
    /// común, tickets en espera, descuento general y cobro con ticket. Requiere la caja abierta.
    /// </summary>
    public class VentaForm : Form
    {
        private readonly AppServices _s;
        /// <summary>
        /// The cart. Grid rows mirror it index for index, and Lineas exposes this same list rather
        /// than a copy.
        /// </summary>
        private readonly List<VentaLinea> _lineas = new List<VentaLinea>();
        // Ticket en espera retomado: al suspender otra vez conserva su número; al cobrarlo se borra.
        private Pendiente _pendiente;
        // Descuento general del ticket, en importe.
        private decimal _descuento;
        private TextBox _buscar;
        private DataGridView _grid;
        private Label _lblDetalle, _lblTotal;

        /// <summary>El ticket en curso (el carrito).</summary>
        public List<VentaLinea> Lineas { get { return _lineas; } }

        public VentaForm(AppServices s)
        {
            _s = s; Text = "Venta rápida"; Icon = UiTheme.AppIcon; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(940, 640); MinimumSize = new Size(960, 600); BackColor = UiTheme.Fondo; Font = UiTheme.FuenteBase;
            // KeyPreview lets the form's KeyDown handler see F12 and Escape even while the search
            // box or the grid has focus.
            KeyPreview = true;

            var top = new Panel { Dock = DockStyle.Top, Height = 96, BackColor = UiTheme.Header };
            top.Controls.Add(new Label { Text = "  🧴  VENTA RÁPIDA", Left = 0, Top = 0, Width = 500, Height = 44, ForeColor = Color.White, Font = UiTheme.FuenteTitulo, TextAlign = ContentAlignment.MiddleLeft });
            // Sin AcceptButton: el Enter del escáner llega al KeyDown de la caja.
            _buscar = new TextBox { Left = 16, Top = 52, Width = 560, Font = UiTheme.FuenteGrande };
            // SuppressKeyPress keeps the Return key from also reaching the text box. Scanning
            // tries an exact lookup first, because forzarBusqueda is false here.
            _buscar.KeyDown += (a, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Escanear(false); } };
            top.Controls.Add(_buscar);
            // This button always opens the search dialog, pre-filled with whatever text has been
            // typed.
            top.Controls.Add(Boton("Buscar", UiTheme.Acento, () => Escanear(true), 150, 590, 48));
            top.Controls.Add(Boton("Pendientes", UiTheme.Advertencia, AbrirPendientes, 170, 750, 48));

            _grid = new DataGridView { Dock = DockStyle.Fill }; UiTheme.EstiloGrid(_grid);
            // Undoes the Fill mode that EstiloGrid set, so the fixed widths below hold and only
            // the Producto column stretches.
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Codigo", "Código", 130)); _grid.Columns.Add(Col("Producto", "Producto", 340, true));
            _grid.Columns.Add(Col("Cant", "Cant.", 80)); _grid.Columns.Add(Col("Precio", "Precio", 110)); _grid.Columns.Add(Col("Importe", "Importe", 120));

            var barra = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 54, BackColor = UiTheme.Panel, Padding = new Padding(8, 6, 8, 6) };
            barra.Controls.AddRange(new Control[] { Boton("+1", UiTheme.Exito, () => Cambiar(1m), 70), Boton("-1", UiTheme.Advertencia, () => Cambiar(-1m), 70),
                Boton("Quitar", UiTheme.Peligro, Quitar, 110), Boton("Mayoreo", UiTheme.Acento, Mayoreo, 120),
                Boton("Producto común", UiTheme.Primario, ProductoComun, 160), Boton("Descuento", UiTheme.TextoSuave, Descuento, 130) });

            // Width of the form, so the controls anchored to its right edge stay inside when it docks.
            var pie = new Panel { Dock = DockStyle.Bottom, Height = 110, Width = ClientSize.Width, BackColor = Color.White };
            _lblDetalle = new Label { Left = 16, Top = 10, Width = 300, Height = 90, ForeColor = UiTheme.Texto };
            _lblTotal = new Label { Left = 330, Top = 10, Width = 300, Height = 90, Font = UiTheme.FuenteTotal, ForeColor = UiTheme.ExitoOscuro, TextAlign = ContentAlignment.MiddleCenter, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            // Anchored to the right like _lblTotal, so both keep their distance from the right
            // edge when the form is resized.
            var cobrar = Boton("$ COBRAR (F12)", UiTheme.Exito, Cobrar, 270, 650, 20); cobrar.Height = 70; cobrar.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            pie.Controls.AddRange(new Control[] { _lblDetalle, _lblTotal, cobrar });
            Controls.AddRange(new Control[] { _grid, barra, pie, top });
            // Escape goes through Close, so the FormClosing check below still asks before a
            // non-empty ticket is discarded.
            KeyDown += (a, e) => { if (e.KeyCode == Keys.F12) { Cobrar(); e.Handled = true; } else if (e.KeyCode == Keys.Escape) Close(); };
            // The close is cancelled only when the cart has lines and the user does not answer
            // Yes. An empty cart closes without asking.
            FormClosing += (a, e) => e.Cancel = _lineas.Count > 0 && MessageBox.Show("Hay un ticket en curso. ¿Salir y descartarlo? (Puede suspenderlo en Pendientes.)",
                "AllaLia", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes;
            // Focus is given once the window is visible, so scanning can start at once.
            Shown += (a, b) => _buscar.Focus();
            // Fills the totals labels for the empty cart.
            Refrescar();
        }

        /// <summary>Código exacto (escáner o clave); si no se encuentra, o con forzarBusqueda, abre la búsqueda.</summary>
        private void Escanear(bool forzarBusqueda)
        {
            string texto = _buscar.Text.Trim();
            // An empty Return does nothing, while the Buscar button still opens the search with an
            // empty filter.
            if (texto.Length == 0 && !forzarBusqueda) return;
            Producto p = forzarBusqueda ? null : _s.Productos.InterpretarEscaneo(texto).Producto;
            if (p == null)
                using (var f = new BuscarProductoForm(_s, texto))
                    if (f.ShowDialog(this) == DialogResult.OK) p = f.Seleccionado;
            // Each scan adds one unit. For bulk items, Agregar may replace it with a typed amount.
            if (p != null) Agregar(p, 1m);
            // The box is cleared even when nothing was added, ready for the next scan.
            _buscar.Clear(); _buscar.Focus();
        }

        private void Agregar(Producto p, decimal cantidad)
        {
            // Inactive products are ignored without any message.
            if (!p.Activo) return;
            bool granel = string.Equals(p.Unidad, "granel", StringComparison.OrdinalIgnoreCase);
            // Bulk (granel) items ask for an amount, pre-filled with 1. A cancelled prompt (null)
            // or a value of zero or less adds nothing.
            decimal? c = granel ? PromptForm.Numero(this, "Cantidad", "Cantidad de " + p.Nombre + ":", cantidad) : cantidad;
            if (!c.HasValue || c.Value <= 0m) return;
            cantidad = c.Value;
            // La existencia se compara con lo que ya hay en el carrito más lo nuevo (granel no se valida).
            var linea = _lineas.FirstOrDefault(x => x.ProductoId == p.Id);
            // Example: with 2 already in the cart and 1 more scanned, nueva is 3. If Existencia is
            // 2.5 the addition is refused, and the line keeps 2.
            decimal nueva = cantidad + (linea == null ? 0m : linea.Cantidad);
            if (!granel && nueva > p.Existencia)
            { MessageBox.Show("Existencia insuficiente de '" + p.Nombre + "'. Disponible: " + p.Existencia.ToString("0.###") + ".", "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // An existing line keeps the price it was added with; only its quantity grows.
            if (linea != null) linea.Cantidad = nueva;
            else
            {
                // El precio de promoción vigente sustituye al de lista y queda como precio normal de la línea.
                decimal? promo = _s.Promociones.PrecioVigente(p.Id); decimal precio = promo ?? p.PrecioVenta;
                _lineas.Add(linea = new VentaLinea
                {
                    ProductoId = p.Id, CodigoBarras = p.CodigoBarras, Nombre = p.Nombre, Unidad = p.Unidad,
                    PrecioNormal = precio, PrecioUnitario = precio, PrecioMayoreo = p.PrecioMayoreo, EsPromocion = promo.HasValue,
                    ImagenPath = p.ImagenPath, Cantidad = cantidad, ExistenciaDisponible = p.Existencia, ProductoFechaModificacion = p.FechaModificacion
                });
            }
            // Selects the line just touched, so +1, -1, Quitar and Mayoreo act on it next.
            Refrescar(_lineas.IndexOf(linea));
        }

        private void ProductoComun()
        {
            using (var f = new ProductoComunForm())
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                // Sin producto de catálogo (ProductoId 0): no mueve inventario ni limita existencia.
                _lineas.Add(new VentaLinea { ProductoId = 0, Nombre = f.Descripcion, Unidad = "pieza", PrecioNormal = f.Precio, PrecioUnitario = f.Precio, Cantidad = f.Cantidad, ExistenciaDisponible = 999999m });
            }
            Refrescar(_lineas.Count - 1);
        }

        /// <summary>
        /// Returns the grid's current row index when it maps to a cart line, else -1. This depends
        /// on rows matching _lineas one to one, which the non-sortable columns set by EstiloGrid
        /// preserve.
        /// </summary>
        private int Sel() { int i = _grid.CurrentRow == null ? -1 : _grid.CurrentRow.Index; return i < 0 || i >= _lineas.Count ? -1 : i; }

        private void Cambiar(decimal delta)
        {
            int i = Sel(); if (i < 0) return;
            var l = _lineas[i];
            // Only increases are checked, and bulk lines never are. ExistenciaDisponible is the
            // stock captured when the line was added or resumed.
            if (delta > 0 && !string.Equals(l.Unidad, "granel", StringComparison.OrdinalIgnoreCase) && l.Cantidad + delta > l.ExistenciaDisponible)
            { MessageBox.Show("No hay más existencia disponible.", "AllaLia"); return; }
            // A result of zero or less removes the line. For example, -1 on a quantity of 0.5
            // removes the line instead of leaving -0.5.
            if (l.Cantidad + delta <= 0m) _lineas.RemoveAt(i); else l.Cantidad += delta;
            // Keeps the selection at the same position, or on the new last line if the last one
            // was removed. With an empty cart, -1 selects nothing.
            Refrescar(Math.Min(i, _lineas.Count - 1));
        }

        private void Quitar() { int i = Sel(); if (i < 0) return; _lineas.RemoveAt(i); Refrescar(Math.Min(i, _lineas.Count - 1)); }

        /// <summary>Alterna la línea marcada entre su precio normal y el de mayoreo del producto.</summary>
        private void Mayoreo()
        {
            int i = Sel(); if (i < 0) return;
            var l = _lineas[i];
            // A missing or zero wholesale price counts as having none.
            if (!l.PrecioMayoreo.HasValue || l.PrecioMayoreo.Value <= 0m) { MessageBox.Show("Este producto no tiene precio de mayoreo.", "AllaLia"); return; }
            l.Mayoreo = !l.Mayoreo;
            // Switching back restores PrecioNormal, which for a promotion line is the promotion
            // price, not the list price.
            l.PrecioUnitario = l.Mayoreo ? l.PrecioMayoreo.Value : l.PrecioNormal;
            Refrescar(i);
        }

        private void Descuento()
        {
            // An empty cart returns before the permission check and before the prompt.
            if (_lineas.Count == 0) return;
            if (!PermisoHelper.Asegurar(_s, this, "venta.descuento", "Aplicar descuento")) return;
            decimal? d = PromptForm.Numero(this, "Descuento", "Descuento general en importe (0 = sin descuento):", _descuento);
            // A negative value is refused and the previous discount stays; entering 0 clears the
            // discount.
            if (d.HasValue && d.Value < 0m) MessageBox.Show("El descuento no puede ser negativo.", "AllaLia");
            else if (d.HasValue) { _descuento = d.Value; Refrescar(); }
        }

        private void AbrirPendientes()
        {
            using (var f = new TicketsPendientesForm(_s, _lineas.Count))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    if (f.SuspenderSolicitado) { Suspender(); return; }
                    if (f.PendienteSeleccionado == null) return;
                    // El ticket en curso se suspende antes de cargar el elegido, que se relee por si era el mismo.
                    int id = f.PendienteSeleccionado.Id;
                    if (_lineas.Count > 0) Suspender();
                    var p = _s.Pendientes.ObtenerPorId(id);
                    // Null means the ticket was removed in the meantime. If the current ticket was
                    // just suspended, the cart stays empty.
                    if (p == null) { MessageBox.Show("El ticket pendiente ya no existe.", "AllaLia"); return; }
                    Retomar(p);
                }
                catch (Exception ex) { MessageBox.Show(ex.Message, "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }
        }

        /// <summary>
        /// Guarda el ticket en curso como pendiente y vacía el carrito; un ticket retomado se
        /// actualiza con su mismo número. Devuelve el id del pendiente.
        /// </summary>
        public int Suspender()
        {
            // A new ticket passes Id 0 and Numero 0, while a resumed one passes its own Id, Numero
            // and Etiqueta. The lines are copied into a new list because Limpiar clears _lineas
            // right after.
            int id = _s.Pendientes.Guardar(new Pendiente
            {
                Id = _pendiente?.Id ?? 0, Numero = _pendiente?.Numero ?? 0, Etiqueta = _pendiente?.Etiqueta,
                UsuarioId = _s.Session.UsuarioActual.Id, DescuentoGeneral = _descuento, Lineas = new List<VentaLinea>(_lineas)
            });
            // Limpiar also drops _pendiente and the discount.
            Limpiar();
            return id;
        }

        /// <summary>
        /// Carga un ticket pendiente en el carrito. La existencia no se guarda con el pendiente:
        /// se relee del catálogo (productos comunes y servicios no la limitan).
        /// </summary>
        public void Retomar(Pendiente p)
        {
            // The pending ticket's own line objects go into the cart, so later edits change those
            // objects.
            _lineas.Clear();
            foreach (var l in p.Lineas)
            {
                var prod = l.ProductoId > 0 ? _s.Productos.ObtenerPorId(l.ProductoId) : null;
                // A product no longer found gets stock 0, which blocks +1 on that line.
                l.ExistenciaDisponible = l.ProductoId > 0 ? (prod == null ? 0m : prod.Existencia) : 999999m;
                _lineas.Add(l);
            }
            // Remembering p makes a later Suspender update this ticket, and Registrar delete it.
            _descuento = p.DescuentoGeneral; _pendiente = p;
            // Selects the first line, or nothing if the ticket has no lines.
            Refrescar(0);
        }

        /// <summary>
        /// Registra la venta del carrito en la caja de la sesión, borra el pendiente retomado (si lo
        /// hay) y vacía el carrito.
        /// </summary>
        public Venta Registrar(IList<PagoInput> pagos, out decimal cambio)
        {
            int usuarioId = _s.Session.UsuarioActual.Id;
            // If no drawer is open, CajaActual is null and reading its Id throws before anything
            // is recorded.
            var venta = _s.Ventas.RegistrarVenta(_lineas, pagos, _descuento, usuarioId, _s.Session.CajaActual.Id, out cambio);
            // El carrito se vacía en cuanto la venta existe, para que un error posterior no la cobre dos veces.
            var pendiente = _pendiente; decimal descuento = _descuento;
            Limpiar();
            // If this delete or the audit throws, the sale is already recorded and the cart
            // already empty; the exception reaches the catch in Cobrar.
            if (pendiente != null) _s.Pendientes.Eliminar(pendiente.Id);
            if (descuento > 0m) _s.Auditoria.Registrar(usuarioId, "venta.descuento", "ventas", venta.Id.ToString(), venta.Folio + " " + UiTheme.Money(descuento));
            return venta;
        }

        private void Cobrar()
        {
            if (_lineas.Count == 0) { MessageBox.Show("Agregue al menos un producto.", "AllaLia"); return; }
            // The amount due comes from the same service call Refrescar uses, including the
            // current discount.
            using (var f = new CobroForm(_s.Ventas.CalcularTotales(_lineas, _descuento).Total))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    decimal cambio;
                    var venta = Registrar(f.Pagos, out cambio);
                    // The cash received and the change are passed along for the printed ticket.
                    var ticket = _s.Ventas.ConstruirTicket(venta, _s.Session.UsuarioActual.Nombre, f.EfectivoRecibido, cambio);
                    using (var t = new TicketPreviewForm(_s, ticket, "Venta registrada · Cambio: " + UiTheme.Money(cambio)))
                        t.ShowDialog(this);
                }
                catch (Exception ex) { MessageBox.Show(ex.Message, "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }
            _buscar.Focus();
        }

        /// <summary>
        /// Resets all ticket state together (lines, discount, resumed ticket), then redraws.
        /// </summary>
        private void Limpiar() { _lineas.Clear(); _descuento = 0m; _pendiente = null; Refrescar(); }

        private void Refrescar(int sel = -1)
        {
            _grid.Rows.Clear();
            foreach (var l in _lineas)
                _grid.Rows.Add(l.CodigoBarras, l.Nombre + (l.Mayoreo ? "  (mayoreo)" : l.EsPromocion ? "  (promoción)" : ""),
                    l.Cantidad.ToString("0.###"), UiTheme.Money(l.PrecioUnitario), UiTheme.Money(l.Importe));
            // Making a cell of the line current makes that row the one Sel reads.
            if (sel >= 0 && sel < _lineas.Count) _grid.CurrentCell = _grid.Rows[sel].Cells[1];
            // Subtotal, discount, tax and total come from the sales service, not from summing the
            // grid.
            var t = _s.Ventas.CalcularTotales(_lineas, _descuento);
            _lblDetalle.Text = (_pendiente == null ? "" : "Ticket pendiente #" + _pendiente.Numero + "\n") + "Subtotal: " + UiTheme.Money(t.Subtotal)
                + "\nDescuento: " + UiTheme.Money(t.Descuento) + "\nImpuestos: " + UiTheme.Money(t.Impuesto);
            _lblTotal.Text = "TOTAL\n" + UiTheme.Money(t.Total);
        }

        /// <summary>
        /// Left and top place buttons in the plain header and footer panels; inside the
        /// FlowLayoutPanel they are ignored and the buttons flow in order.
        /// </summary>
        private static Button Boton(string texto, Color color, Action accion, int ancho, int left = 0, int top = 0)
        {
            var b = new Button { Text = texto, Width = ancho, Left = left, Top = top, Margin = new Padding(4, 0, 4, 0) };
            UiTheme.EstiloBoton(b, color); b.Height = 38;
            b.Click += (a, e) => accion();
            return b;
        }

        private static DataGridViewTextBoxColumn Col(string n, string h, int w, bool fill = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = n, HeaderText = h, Width = w };
            // The column stretches to fill the grid's remaining width.
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            return c;
        }
    }
}
