/*
 * Modal dialog that collects the data for a new product during reception and returns it through
 * Producto when the user confirms. The constructor lays out label and control pairs in a
 * two-column table through Campo, where each call appends an auto-sized row. It then adds a button
 * row spanning both columns. Guardar validates the input, builds the ProductoRecepcion and sets
 * DialogResult to OK, which closes the modal form. If the user cancels, Producto stays null.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AllaLia.Core.Models;
using AllaLia.Data.Repositories;
using AllaLia.UI.RecepcionRed;

namespace AllaLia.UI.Forms
{
    internal sealed class AltaRecepcionForm : Form
    {
        /// <summary>
        /// Null until Guardar passes validation. The caller should read it only after ShowDialog
        /// returns OK.
        /// </summary>
        internal ProductoRecepcion? Producto { get; private set; }

        private readonly TextBox nombre = new() { MaxLength = 140 };
        private readonly TextBox codigo = new() { MaxLength = 100 };
        private readonly TextBox clave = new() { MaxLength = 100 };
        /// <summary>
        /// Cost and price both come from Importe, so they share four decimals and the same upper
        /// bound. NumericUpDown's default minimum of 0 keeps both from going negative.
        /// </summary>
        private readonly NumericUpDown costo = Importe(), precio = Importe();
        private readonly ComboBox unidad = new() { DropDownStyle = ComboBoxStyle.DropDownList };
        /// <summary>
        /// New products default to "for sale" only. Guardar requires at least one of the two boxes
        /// to be checked.
        /// </summary>
        private readonly CheckBox insumo = new() { Text = "Insumo", AutoSize = true }, venta = new() { Text = "Producto para venta", Checked = true, AutoSize = true };

        /// <summary>
        /// inicial prefills the barcode field, for example with a code that was just scanned.
        /// </summary>
        internal AltaRecepcionForm(string inicial)
        {
            Text = "Nuevo producto para la recepción";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(500, 340);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;
            codigo.Text = inicial;
            // RowCount starts at 0 and each Campo call increments it, so rows appear in the order
            // the fields are added.
            var tabla = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 0, Padding = new Padding(14) };
            tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
            tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(tabla);

            Campo(tabla, "Nombre", nombre);
            Campo(tabla, "Código de barras", codigo);
            Campo(tabla, "SKU", clave);
            Campo(tabla, "Costo unitario", costo);
            Campo(tabla, "Precio de venta", precio);
            // The item order matters: Guardar maps index 1 to "granel" and every other index to
            // "pieza".
            unidad.Items.AddRange(new object[] { "Pieza", "Kilogramo (granel)" });
            unidad.SelectedIndex = 0;
            Campo(tabla, "Unidad de inventario", unidad);
            var usos = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
            usos.Controls.AddRange(new Control[] { insumo, venta });
            Campo(tabla, "Usos", usos);

            var acciones = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
            var guardar = new Button { Text = "Crear producto", Width = 155 };
            var cancelar = new Button { Text = "Cancelar", Width = 100, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(guardar, null); UiTheme.EstiloBoton(cancelar, UiTheme.Acento);
            guardar.Click += Guardar;
            acciones.Controls.AddRange(new Control[] { guardar, cancelar });
            // The action row is appended after all fields using the same pattern as Campo. It
            // spans both columns so the right-to-left flow puts the buttons at the far right.
            int fila = tabla.RowCount++;
            tabla.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tabla.Controls.Add(acciones, 0, fila); tabla.SetColumnSpan(acciones, 2);
            // Enter runs Guardar. Escape closes with Cancel through the button's DialogResult.
            AcceptButton = guardar; CancelButton = cancelar;
            Shown += (s, e) => nombre.Focus();
        }

        private static NumericUpDown Importe() => new() { DecimalPlaces = 4, Maximum = 999999999, ThousandsSeparator = true };
        /// <summary>
        /// Reads RowCount before incrementing it, so fila is the index of the new row. The first
        /// call uses row 0 and leaves RowCount at 1. The label text is also used as the control's
        /// AccessibleName.
        /// </summary>
        private static void Campo(TableLayoutPanel tabla, string etiqueta, Control control)
        {
            int fila = tabla.RowCount++;
            tabla.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tabla.Controls.Add(new Label { Text = etiqueta, Anchor = AnchorStyles.Left, AutoSize = true }, 0, fila);
            control.AccessibleName = etiqueta; control.Dock = DockStyle.Fill;
            tabla.Controls.Add(control, 1, fila);
        }

        private void Guardar(object? sender, EventArgs e)
        {
            // && binds tighter than ||, so input is rejected when the name is blank, or when both
            // the barcode and the SKU are blank. For example, name "Arroz", empty barcode and SKU
            // "A1" passes.
            if (string.IsNullOrWhiteSpace(nombre.Text) || string.IsNullOrWhiteSpace(codigo.Text) && string.IsNullOrWhiteSpace(clave.Text))
            { MessageBox.Show(this, "Escribe el nombre y un código de barras o SKU.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (!insumo.Checked && !venta.Checked)
            { MessageBox.Show(this, "Selecciona al menos un uso para el producto.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // Text values are stored as typed, without trimming.
            Producto = new ProductoRecepcion { Nombre = nombre.Text, CodigoBarras = codigo.Text, Clave = clave.Text, Costo = costo.Value, Precio = precio.Value, Unidad = unidad.SelectedIndex == 1 ? "granel" : "pieza", Insumo = insumo.Checked, Venta = venta.Checked };
            // Setting DialogResult on a modal form closes it. The early returns above leave the
            // form open because the save button has no DialogResult of its own.
            DialogResult = DialogResult.OK;
        }
    }
}
