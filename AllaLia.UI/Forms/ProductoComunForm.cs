/*
 * Shows a small fixed dialog that asks for a description, a price and a quantity, and checks all
 * three when the user accepts. Only when every check passes does it fill the three read-only
 * properties and close with DialogResult.OK, so the caller should read them only after that
 * result.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace AllaLia.UI.Forms
{
    /// <summary>
    /// Captura rápida de un artículo que no está en catálogo: descripción,
    /// precio y cantidad, para cobrarlo como "Producto común".
    /// </summary>
    public class ProductoComunForm : Form
    {
        public string Descripcion { get; private set; }
        public decimal Precio { get; private set; }
        public decimal Cantidad { get; private set; }

        private TextBox _txtDesc, _txtPrecio, _txtCant;

        public ProductoComunForm()
        {
            Text = "Producto común";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(360, 280);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            // Each call to Campo advances y by 66, so labels sit at 16, 82 and 148 and text boxes
            // at 38, 104 and 170, which keeps the fields above the buttons at 220.
            int y = 16;
            _txtDesc = Campo("Descripción *", ref y, "Producto");
            _txtPrecio = Campo("Precio *", ref y, "");
            _txtCant = Campo("Cantidad *", ref y, "1");

            Button bOk = new Button { Text = "Agregar", Left = 16, Top = 220, Width = 170, Height = 44 };
            Button bCancel = new Button { Text = "Cancelar", Left = 194, Top = 220, Width = 150, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(bOk); UiTheme.EstiloBoton(bCancel, UiTheme.TextoSuave);
            bOk.Click += (s, e) => Aceptar();

            Controls.Add(bOk); Controls.Add(bCancel);
            AcceptButton = bOk; CancelButton = bCancel;
            Shown += (s, e) => { _txtDesc.Focus(); _txtDesc.SelectAll(); };
        }

        private TextBox Campo(string etq, ref int y, string val)
        {
            Label l = new Label { Text = etq, Left = 16, Top = y, Width = 320 }; y += 22;
            TextBox t = new TextBox { Left = 16, Top = y, Width = 320, Height = 28, Text = val, Font = UiTheme.FuenteGrande };
            y += 44;
            Controls.Add(l); Controls.Add(t); return t;
        }

        private void Aceptar()
        {
            // Checks run in order and stop at the first failure, leaving the dialog open. Price
            // and quantity must parse in the current culture and be greater than zero, so "0" or
            // "-2" are rejected.
            if (string.IsNullOrWhiteSpace(_txtDesc.Text))
            { MessageBox.Show("La descripción es obligatoria.", "AllaLia"); return; }
            decimal precio;
            if (!decimal.TryParse(_txtPrecio.Text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out precio) || precio <= 0)
            { MessageBox.Show("Precio inválido.", "AllaLia"); return; }
            decimal cant;
            if (!decimal.TryParse(_txtCant.Text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out cant) || cant <= 0)
            { MessageBox.Show("Cantidad inválida.", "AllaLia"); return; }
            // The properties are set only here, after every check has passed, so a rejected
            // attempt never changes them.
            Descripcion = _txtDesc.Text.Trim(); Precio = precio; Cantidad = cant;
            DialogResult = DialogResult.OK; Close();
        }
    }
}
