/*
 * Charges a car-wash order together with any extra products in one step. The grid always lists the
 * order's service rows first, read-only and shaded, then the product lines kept in _productos.
 * Products come in through the search box, by scanner or by typing, with a search dialog as
 * fallback. The +1, -1 and remove buttons edit product rows only, mapping a grid row to a product
 * by subtracting the number of services. Refrescar rebuilds the grid and asks the order and sales
 * services for the totals. Cobrar recomputes the total, opens CobroForm, copies its payments and
 * closes with OK. Callers then read Productos, Pagos, EfectivoRecibido and Total.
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
    public class CobroOrdenUnificadoForm : Form
    {
        private readonly AppServices _s;
        private readonly OrdenLavado _orden;
        /// <summary>
        /// Only the extra products: service lines are read from _orden.Detalles and are never
        /// stored here.
        /// </summary>
        private readonly List<VentaLinea> _productos = new List<VentaLinea>();
        private TextBox _buscar;
        private DataGridView _grid;
        private Label _lblServicios, _lblProductos, _lblImpuesto, _lblTotal;
        /// <summary>
        /// Filled by Refrescar and refreshed by Cobrar; the constructor's Refrescar call means it
        /// is set once construction finishes.
        /// </summary>
        private TotalesVenta _totales;

        /// <summary>
        /// Returns a new list each time, so callers can add to or reorder it without changing the
        /// form's own lines.
        /// </summary>
        public List<VentaLinea> Productos { get { return new List<VentaLinea>(_productos); } }
        public List<PagoInput> Pagos { get; private set; }
        public decimal EfectivoRecibido { get; private set; }
        /// <summary>
        /// After OK this is the total passed to CobroForm, since Cobrar recomputes _totales just
        /// before charging.
        /// </summary>
        public decimal Total { get { return _totales == null ? 0m : _totales.Total; } }

        public CobroOrdenUnificadoForm(AppServices s, OrdenLavado orden)
        {
            _s = s ?? throw new ArgumentNullException("s");
            _orden = orden ?? throw new ArgumentNullException("orden");
            ConstruirUi();
            Refrescar();
        }

        private void ConstruirUi()
        {
            Text = "Cobro unificado - " + _orden.Folio;
            Icon = UiTheme.AppIcon;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(980, 680);
            MinimumSize = new Size(860, 600);
            BackColor = UiTheme.Fondo;
            Font = UiTheme.FuenteBase;
            KeyPreview = true;

            var header = new Panel { Dock = DockStyle.Top, Height = 82, BackColor = UiTheme.Header };
            header.Controls.Add(new Label
            {
                Text = "  🚘  COBRO UNIFICADO",
                Dock = DockStyle.Top,
                Height = 46,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 18f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            });
            // Docked to the bottom of the 82-pixel header, under the 46-pixel title: 46 + 34
            // leaves a 2-pixel gap.
            header.Controls.Add(new Label
            {
                Text = "  " + _orden.Folio + "  ·  " + _orden.VehiculoPlaca + "  " + _orden.VehiculoDescripcion + "  ·  Agrega productos si el cliente desea llevar algo más",
                Dock = DockStyle.Bottom,
                Height = 34,
                ForeColor = Color.FromArgb(225, 238, 250),
                TextAlign = ContentAlignment.MiddleLeft
            });

            var productosBar = new Panel
            {
                Dock = DockStyle.Top,
                Width = 980,
                Height = 82,
                BackColor = UiTheme.Panel,
                Padding = new Padding(16, 10, 16, 10)
            };
            productosBar.Controls.Add(new Label
            {
                Text = "Producto, código de barras o clave",
                Left = 16,
                Top = 9,
                Width = 420
            });
            _buscar = new TextBox
            {
                Left = 16,
                Top = 34,
                Width = 650,
                Height = 34,
                Font = new Font("Segoe UI", 13f),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            _buscar.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    // Suppressing the key stops Enter from being typed into the box or sounding a
                    // beep before the product is added.
                    e.SuppressKeyPress = true;
                    BuscarYAgregar();
                }
            };
            var btnBuscar = new Button
            {
                Text = "+ Agregar producto",
                Left = 680,
                Top = 31,
                Width = 270,
                Height = 38,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            UiTheme.EstiloBoton(btnBuscar, UiTheme.Primario);
            btnBuscar.Height = 38;
            btnBuscar.Click += (s, e) => BuscarYAgregar();
            productosBar.Controls.Add(_buscar);
            productosBar.Controls.Add(btnBuscar);

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Tipo", "Tipo", 90));
            _grid.Columns.Add(Col("Codigo", "Código", 125));
            _grid.Columns.Add(Col("Concepto", "Servicio o producto", 350, true));
            _grid.Columns.Add(Col("Cantidad", "Cant.", 80, false, true));
            _grid.Columns.Add(Col("Precio", "Precio", 110, false, true));
            _grid.Columns.Add(Col("Importe", "Importe", 120, false, true));

            var barra = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 58,
                BackColor = UiTheme.Panel,
                Padding = new Padding(10, 7, 10, 7)
            };
            barra.Controls.Add(Boton("+1 producto", UiTheme.Exito, Sumar, 145));
            barra.Controls.Add(Boton("-1 producto", UiTheme.Advertencia, Restar, 145));
            barra.Controls.Add(Boton("Quitar producto", UiTheme.Peligro, Quitar, 165));
            // Empty label used only as a spacer between the buttons and the hint text in the flow
            // panel.
            barra.Controls.Add(new Label { AutoSize = true, Width = 30 });
            barra.Controls.Add(new Label
            {
                Text = "Los servicios y productos saldrán en un solo ticket.",
                AutoSize = false,
                Width = 370,
                Height = 38,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = UiTheme.TextoSuave
            });

            var footer = new Panel { Dock = DockStyle.Bottom, Width = 980, Height = 132, BackColor = Color.White, Padding = new Padding(16) };
            _lblServicios = EtiquetaResumen(16, 14, 360, UiTheme.Texto);
            _lblProductos = EtiquetaResumen(16, 44, 360, UiTheme.Texto);
            _lblImpuesto = EtiquetaResumen(16, 74, 360, UiTheme.TextoSuave);
            _lblTotal = new Label
            {
                Left = 390,
                Top = 5,
                Width = 260,
                Height = 108,
                Font = new Font("Segoe UI", 24f, FontStyle.Bold),
                ForeColor = UiTheme.ExitoOscuro,
                TextAlign = ContentAlignment.MiddleCenter,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            var btnCobrar = new Button
            {
                Text = "$ COBRAR TODO  (F12)",
                Left = 670,
                Top = 18,
                Width = 280,
                Height = 62,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Font = new Font("Segoe UI", 13f, FontStyle.Bold)
            };
            UiTheme.EstiloBoton(btnCobrar, UiTheme.Exito);
            btnCobrar.Height = 62;
            btnCobrar.Click += (s, e) => Cobrar();
            var btnCancelar = new Button
            {
                Text = "Cancelar",
                Left = 780,
                Top = 88,
                Width = 170,
                Height = 32,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                DialogResult = DialogResult.Cancel
            };
            UiTheme.EstiloBoton(btnCancelar, UiTheme.TextoSuave);
            btnCancelar.Height = 32;

            footer.Controls.Add(_lblServicios);
            footer.Controls.Add(_lblProductos);
            footer.Controls.Add(_lblImpuesto);
            footer.Controls.Add(_lblTotal);
            footer.Controls.Add(btnCobrar);
            footer.Controls.Add(btnCancelar);

            // Docking works in reverse order of adding. The header, added last, takes the top edge
            // first, with the product bar below it. The footer takes the bottom edge, with the
            // button bar above it. The grid fills what is left.
            Controls.Add(_grid);
            Controls.Add(barra);
            Controls.Add(footer);
            Controls.Add(productosBar);
            Controls.Add(header);
            AcceptButton = btnCobrar;
            CancelButton = btnCancelar;

            // KeyPreview lets the form see F12 and Delete before the focused control. Delete is
            // skipped while the search box has focus, so it can still erase text there.
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.F12) { Cobrar(); e.Handled = true; }
                else if (e.KeyCode == Keys.Delete && !_buscar.Focused) { Quitar(); e.Handled = true; }
            };
            Shown += (s, e) => _buscar.Focus();
        }

        /// <summary>
        /// Enter in the product box (a scanner ends with Enter) goes on to the box's KeyDown, which
        /// adds the product; AcceptButton would otherwise take it and open the payment.
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData) => keyData == Keys.Return && _buscar.Focused ? false : base.ProcessDialogKey(keyData);

        /// <summary>
        /// Even empty text is passed to BuscarParaVenta. If nothing matches, the search dialog
        /// opens seeded with the typed text. Cancelling it adds nothing, and the box is always
        /// cleared and refocused for the next scan.
        /// </summary>
        private void BuscarYAgregar()
        {
            string texto = _buscar.Text.Trim();
            Producto producto = _s.Productos.BuscarParaVenta(texto);
            if (producto == null)
            {
                using (var f = new BuscarProductoForm(_s, texto))
                {
                    if (f.ShowDialog(this) == DialogResult.OK) producto = f.Seleccionado;
                }
            }

            if (producto != null) AgregarProducto(producto, 1m);
            _buscar.Clear();
            _buscar.Focus();
        }

        /// <summary>
        /// Null or inactive products and non-positive quantities are ignored. Bulk units ("granel")
        /// ask for a quantity first, with the passed quantity as default, and a blank or
        /// non-positive answer cancels the add.
        /// </summary>
        private void AgregarProducto(Producto producto, decimal cantidad)
        {
            if (producto == null || !producto.Activo) return;
            if (cantidad <= 0m) return;
            if (string.Equals(producto.Unidad, "granel", StringComparison.OrdinalIgnoreCase))
            {
                decimal? granel = PromptForm.Numero(this, "Cantidad", "Cantidad de " + producto.Nombre + ":", cantidad);
                if (!granel.HasValue || granel.Value <= 0m) return;
                cantidad = granel.Value;
            }

            // The same product twice joins one line. The stock check covers the combined quantity:
            // with 2 already listed and stock 2, adding 1 gives 3 > 2 and is refused. Bulk units
            // skip this check.
            VentaLinea linea = _productos.FirstOrDefault(x => x.ProductoId == producto.Id);
            decimal nuevaCantidad = cantidad + (linea == null ? 0m : linea.Cantidad);
            if (!string.Equals(producto.Unidad, "granel", StringComparison.OrdinalIgnoreCase)
                && nuevaCantidad > producto.Existencia)
            {
                MessageBox.Show("Existencia insuficiente de '" + producto.Nombre + "'. Disponible: "
                    + producto.Existencia.ToString("0.###") + ".", "AllaLia",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (linea != null) linea.Cantidad = nuevaCantidad;
            else
            {
                // Only a new line gets a price, using the promotion price when PrecioVigente
                // returns one and the sale price otherwise. PrecioNormal gets that same value. A
                // line that already exists keeps the price it was created with.
                decimal? precioPromocion = _s.Promociones.PrecioVigente(producto.Id);
                decimal precio = precioPromocion ?? producto.PrecioVenta;
                _productos.Add(new VentaLinea
                {
                    ProductoId = producto.Id,
                    CodigoBarras = producto.CodigoBarras,
                    Nombre = producto.Nombre,
                    Unidad = producto.Unidad,
                    PrecioNormal = precio,
                    PrecioUnitario = precio,
                    PrecioMayoreo = producto.PrecioMayoreo,
                    EsPromocion = precioPromocion.HasValue,
                    ImagenPath = producto.ImagenPath,
                    Cantidad = cantidad,
                    ExistenciaDisponible = producto.Existencia,
                    ProductoFechaModificacion = producto.FechaModificacion
                });
            }

            // Selects the line just changed: the existing line, or the one just added at the end
            // of the list.
            Refrescar(_productos.IndexOf(linea ?? _productos[_productos.Count - 1]));
        }

        /// <summary>
        /// Bypasses the checks AgregarProducto applies: no active-product check, no bulk prompt, no
        /// stock check, and no promotion price, so EsPromocion stays at its default.
        /// </summary>
        public void AgregarProductoDemostracion(Producto producto, decimal cantidad)
        {
            if (producto == null || cantidad <= 0m) return;
            VentaLinea linea = _productos.FirstOrDefault(x => x.ProductoId == producto.Id);
            if (linea != null)
            {
                linea.Cantidad += cantidad;
            }
            else
            {
                _productos.Add(new VentaLinea
                {
                    ProductoId = producto.Id,
                    CodigoBarras = producto.CodigoBarras,
                    Nombre = producto.Nombre,
                    Unidad = producto.Unidad,
                    PrecioNormal = producto.PrecioVenta,
                    PrecioUnitario = producto.PrecioVenta,
                    PrecioMayoreo = producto.PrecioMayoreo,
                    Cantidad = cantidad,
                    ExistenciaDisponible = producto.Existencia,
                    ProductoFechaModificacion = producto.FechaModificacion
                });
            }
            Refrescar();
        }

        private void Sumar()
        {
            int idx = ProductoSeleccionado();
            if (idx < 0) return;
            VentaLinea linea = _productos[idx];
            // The limit is ExistenciaDisponible, the stock recorded when the line was created, not
            // a fresh read of the product.
            if (!string.Equals(linea.Unidad, "granel", StringComparison.OrdinalIgnoreCase)
                && linea.Cantidad + 1m > linea.ExistenciaDisponible)
            {
                MessageBox.Show("No hay más existencia disponible.", "AllaLia");
                return;
            }
            linea.Cantidad += 1m;
            Refrescar(idx);
        }

        private void Restar()
        {
            int idx = ProductoSeleccionado();
            if (idx < 0) return;
            // Any quantity of 1 or less removes the line, so a bulk line of 0.5 goes away instead
            // of going negative.
            if (_productos[idx].Cantidad <= 1m) _productos.RemoveAt(idx);
            else _productos[idx].Cantidad -= 1m;
            // After removing the last line the new last one is selected. When no products remain
            // this passes -1, which Refrescar reads as no selection.
            Refrescar(Math.Min(idx, _productos.Count - 1));
        }

        private void Quitar()
        {
            int idx = ProductoSeleccionado();
            if (idx < 0) return;
            _productos.RemoveAt(idx);
            Refrescar(Math.Min(idx, _productos.Count - 1));
        }

        private int ProductoSeleccionado()
        {
            if (_grid.CurrentRow == null) return -1;
            // Service rows come first, so a product's index is the grid row minus the service
            // count. With 2 services, grid row 3 is product 1. Rows below that are services and
            // are refused with a message.
            int idx = _grid.CurrentRow.Index - _orden.Detalles.Count;
            if (idx < 0 || idx >= _productos.Count)
            {
                MessageBox.Show("Los servicios pertenecen a la orden. Seleccione un producto para modificarlo.", "AllaLia");
                return -1;
            }
            return idx;
        }

        private void Refrescar(int seleccionProducto = -1)
        {
            // Rebuilds every row from scratch, so the grid always mirrors _orden.Detalles followed
            // by _productos in the same order that ProductoSeleccionado relies on.
            _grid.Rows.Clear();
            foreach (DetalleOrdenLavado d in _orden.Detalles)
            {
                int r = _grid.Rows.Add("Servicio", "", d.ServicioNombre + " · " + _orden.VehiculoPlaca,
                    d.Cantidad.ToString("0.###"), UiTheme.Money(d.Precio), UiTheme.Money(d.Importe));
                _grid.Rows[r].DefaultCellStyle.BackColor = Color.FromArgb(224, 238, 252);
            }
            foreach (VentaLinea l in _productos)
            {
                _grid.Rows.Add("Producto", l.CodigoBarras, l.Nombre, l.Cantidad.ToString("0.###"),
                    UiTheme.Money(l.PrecioUnitario), UiTheme.Money(l.Importe));
            }

            // The grand total and tax come from the order service with the products included. The
            // products-only line is a separate call to Ventas.CalcularTotales with 0 as its second
            // argument, and the services line shows _orden.Total as stored.
            _totales = _s.OrdenesLavado.CalcularTotalesConProductos(_orden.Id, _productos);
            decimal totalProductos = _s.Ventas.CalcularTotales(_productos, 0m).Total;
            _lblServicios.Text = "Servicios de lavado: " + UiTheme.Money(_orden.Total);
            _lblProductos.Text = "Productos adicionales: " + UiTheme.Money(totalProductos);
            _lblImpuesto.Text = "Impuestos incluidos en el total: " + UiTheme.Money(_totales.Impuesto);
            _lblTotal.Text = "TOTAL\n" + UiTheme.Money(_totales.Total);

            if (seleccionProducto >= 0 && seleccionProducto < _productos.Count)
            {
                // Turns a product index back into a grid row by skipping the service rows. Setting
                // CurrentCell also moves CurrentRow, which the next +1, -1 or remove action reads.
                int gridIndex = _orden.Detalles.Count + seleccionProducto;
                _grid.ClearSelection();
                _grid.Rows[gridIndex].Selected = true;
                _grid.CurrentCell = _grid.Rows[gridIndex].Cells["Concepto"];
            }
        }

        private void Cobrar()
        {
            // Recomputed here rather than taken from the last Refrescar. If CobroForm is cancelled
            // this form stays open with its lines unchanged and Pagos not set.
            _totales = _s.OrdenesLavado.CalcularTotalesConProductos(_orden.Id, _productos);
            using (var f = new CobroForm(_totales.Total))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                // Both values are copied inside the using block, before CobroForm is disposed.
                Pagos = f.Pagos;
                EfectivoRecibido = f.EfectivoRecibido;
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        private static Label EtiquetaResumen(int left, int top, int width, Color color)
        {
            return new Label
            {
                Left = left,
                Top = top,
                Width = width,
                Height = 26,
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                ForeColor = color
            };
        }

        private static Button Boton(string texto, Color color, Action accion, int ancho)
        {
            var b = new Button { Text = texto, Width = ancho, Height = 38, Margin = new Padding(4, 0, 4, 0) };
            UiTheme.EstiloBoton(b, color);
            b.Height = 38;
            b.Click += (s, e) => accion();
            return b;
        }

        /// <summary>
        /// Every column is read-only and not sortable, so users cannot edit quantities in place or
        /// reorder rows away from the service-then-product layout that the index mapping depends
        /// on.
        /// </summary>
        private static DataGridViewTextBoxColumn Col(string nombre, string texto, int ancho,
            bool fill = false, bool derecha = false)
        {
            var c = new DataGridViewTextBoxColumn
            {
                Name = nombre,
                HeaderText = texto,
                Width = ancho,
                ReadOnly = true,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (derecha) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return c;
        }
    }
}
