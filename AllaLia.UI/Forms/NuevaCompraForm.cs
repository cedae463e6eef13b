/*
 * Captures a goods-received purchase: an optional supplier, a note, and product lines kept in
 * memory until saved. Each line comes from a product search dialog plus quantity and unit-cost
 * prompts. After every change the grid and total are rebuilt from that list, so grid row i matches
 * line i. Saving builds the purchase from the list and passes it to the purchase service with the
 * cost-update choice. It then audits the purchase and closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AllaLia.Core.Models;

namespace AllaLia.UI.Forms
{
    /// <summary>Registro de una compra (entrada de mercancía). OK cuando quedó guardada.</summary>
    public class NuevaCompraForm : Form
    {
        private readonly AppServices _s;
        private readonly ComboBox _proveedor;
        private readonly DataGridView _grid;
        private readonly TextBox _nota;
        private readonly CheckBox _actualizarCosto;
        private readonly Label _total;
        /// <summary>
        /// The purchase lines being built; the grid is only a view of this list and never the
        /// source of data.
        /// </summary>
        private readonly List<DetalleCompra> _lineas = new List<DetalleCompra>();

        public NuevaCompraForm(AppServices s)
        {
            _s = s; Text = "Nueva compra"; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(820, 580); BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;
            var top = new Panel { Dock = DockStyle.Top, Height = 108 };
            top.Controls.Add(new Label { Text = "Proveedor", Left = 16, Top = 12, Width = 300 });
            // Entry 0 (Id 0) stands for no supplier.
            _proveedor = new ComboBox { Left = 16, Top = 36, Width = 300, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Nombre" };
            _proveedor.Items.Add(new Proveedor { Id = 0, Nombre = "(sin proveedor)" });
            foreach (var p in _s.Proveedores.Listar(true)) _proveedor.Items.Add(p);
            _proveedor.SelectedIndex = 0;
            top.Controls.Add(new Label { Text = "Nota", Left = 332, Top = 12, Width = 300 });
            _nota = new TextBox { Left = 332, Top = 36, Width = 470 };
            // Without compras.productos.capturar the stock is received without changing costs.
            bool recostear = _s.Session.TienePermiso("compras.productos.capturar");
            // Without the permission the box is both unticked and disabled, so the user cannot
            // turn cost updating on.
            _actualizarCosto = new CheckBox { Text = "Actualizar el costo de los productos con el de esta compra", Left = 16, Top = 72, Width = 560, Checked = recostear, Enabled = recostear };
            top.Controls.AddRange(new Control[] { _proveedor, _nota, _actualizarCosto });

            _grid = new DataGridView { Dock = DockStyle.Fill }; UiTheme.EstiloGrid(_grid);
            _grid.Columns.Add("Producto", "Producto"); _grid.Columns.Add("Cant", "Cantidad"); _grid.Columns.Add("Costo", "Costo unitario"); _grid.Columns.Add("Sub", "Subtotal");
            _grid.Columns[0].FillWeight = 250;

            var pie = new Panel { Dock = DockStyle.Bottom, Height = 62 };
            var agregar = Boton("＋ Agregar producto", UiTheme.Primario, 16, 190, Agregar);
            var quitar = Boton("Quitar", UiTheme.Peligro, 214, 110, Quitar);
            _total = new Label { Left = 336, Top = 20, Width = 170, Font = new Font(UiTheme.FuenteBase, FontStyle.Bold) };
            var guardar = Boton("Guardar compra", UiTheme.Exito, 510, 160, Guardar);
            var cancelar = Boton("Cancelar", UiTheme.TextoSuave, 676, 130, Close);
            pie.Controls.AddRange(new Control[] { agregar, quitar, _total, guardar, cancelar });
            // The Fill grid is added before the docked panels, so the Top and Bottom panels claim
            // their edges first and the grid takes the space left between them.
            Controls.Add(_grid); Controls.Add(pie); Controls.Add(top);
            Refrescar();
        }

        private void Agregar()
        {
            Producto p;
            using (var f = new BuscarProductoForm(_s, "")) { if (f.ShowDialog(this) != DialogResult.OK || f.Seleccionado == null) return; p = f.Seleccionado; }
            // Quantity defaults to 1 and cost to the product's current cost. A null answer from
            // either prompt ends the method without adding a line.
            decimal? cant = PromptForm.Numero(this, "Cantidad", "Cantidad recibida de " + p.Nombre + ":", 1m);
            if (cant == null) return;
            decimal? costo = PromptForm.Numero(this, "Costo", "Costo unitario de " + p.Nombre + ":", p.Costo);
            if (costo == null) return;
            // Both values are checked only after both prompts. Quantity must be above zero, while
            // a cost of exactly zero is accepted.
            if (cant <= 0 || costo < 0) { MessageBox.Show("La cantidad debe ser mayor a cero y el costo no puede ser negativo.", "AllaLia"); return; }
            // The subtotal is fixed when the line is added, for example 3 × 12.50 = 37.50. The
            // footer total is the sum of these stored subtotals.
            _lineas.Add(new DetalleCompra { ProductoId = p.Id, ProductoNombre = p.Nombre, Cantidad = cant.Value, CostoUnitario = costo.Value, Subtotal = cant.Value * costo.Value });
            Refrescar();
        }

        private void Quitar()
        {
            int i = _grid.CurrentRow == null ? -1 : _grid.CurrentRow.Index;
            // With no current row, or an index past the end of the list, nothing is removed.
            if (i < 0 || i >= _lineas.Count) return;
            _lineas.RemoveAt(i); Refrescar();
        }

        private void Refrescar()
        {
            _grid.Rows.Clear();
            // Quantities show up to three decimals without trailing zeros, so 2.5 shows as 2.5 and
            // 3 as 3.
            foreach (var d in _lineas) _grid.Rows.Add(d.ProductoNombre, d.Cantidad.ToString("0.###"), UiTheme.Money(d.CostoUnitario), UiTheme.Money(d.Subtotal));
            _total.Text = "Total: " + UiTheme.Money(_lineas.Sum(d => d.Subtotal));
        }

        private void Guardar()
        {
            try
            {
                var prov = (Proveedor)_proveedor.SelectedItem;
                // Any supplier Id not above zero becomes a null ProveedorId, so the placeholder
                // entry saves a purchase without a supplier. The note is trimmed.
                var compra = new Compra { ProveedorId = prov.Id > 0 ? prov.Id : (int?)null, UsuarioId = _s.Session.UsuarioActual.Id, Nota = _nota.Text.Trim(), Detalles = _lineas };
                // The returned purchase replaces the local one, and its Id and Total are what the
                // audit entry records.
                compra = _s.Compras.Registrar(compra, _actualizarCosto.Checked);
                // An audit failure is swallowed so that a purchase already saved still closes the
                // dialog with OK.
                try { _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "compra.registrar", "compras", compra.Id.ToString(), prov.Nombre + " " + UiTheme.Money(compra.Total)); } catch (Exception) { }
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private Button Boton(string t, Color c, int left, int width, Action a)
        {
            var b = new Button { Text = t, Left = left, Top = 10, Width = width }; UiTheme.EstiloBoton(b, c); b.Height = 42; b.Click += (_, __) => a(); return b;
        }
    }
}
