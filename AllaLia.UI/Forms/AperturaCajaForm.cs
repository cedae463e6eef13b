/*
 * Abrir parses the typed amount, opens a cash session for the current user through the Caja
 * service and stores it as the session's current cash box. It then writes an audit entry and
 * closes with OK. Invalid amounts or any exception from these steps show a message and leave the
 * dialog open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AllaLia.UI.Forms
{
    /// <summary>
    /// Apertura de caja: solicita al usuario el monto inicial (fondo) con el que abre su turno.
    /// </summary>
    public class AperturaCajaForm : Form
    {
        /// <summary>
        /// Shared services: Caja opens the session, Session holds the current user and cash box,
        /// and Auditoria logs the opening.
        /// </summary>
        private readonly AppServices _s;
        private TextBox _txtMonto;

        public AperturaCajaForm(AppServices s)
        {
            _s = s;
            Text = "Apertura de caja";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(380, 220);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            var lbl = new Label { Text = "Monto inicial en caja (fondo):", Left = 24, Top = 30, Width = 320 };
            // Starts at "0", and the Shown handler selects it, so typing replaces the default.
            _txtMonto = new TextBox { Left = 24, Top = 60, Width = 320, Height = 40, Font = UiTheme.FuenteGrande, Text = "0" };

            // DialogResult.None keeps a click or Enter from closing the form before Abrir
            // validates. Abrir sets OK itself on success.
            var btnOk = new Button { Text = "Abrir caja", DialogResult = DialogResult.None, Left = 24, Top = 140, Width = 150, Height = 46 };
            var btnCancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Left = 194, Top = 140, Width = 150, Height = 46 };
            UiTheme.EstiloBoton(btnOk);
            UiTheme.EstiloBoton(btnCancel, UiTheme.TextoSuave);
            btnOk.Click += (a, b) => Abrir();

            Controls.Add(lbl); Controls.Add(_txtMonto); Controls.Add(btnOk); Controls.Add(btnCancel);
            AcceptButton = btnOk; CancelButton = btnCancel;
            Shown += (a, b) => { _txtMonto.Focus(); _txtMonto.SelectAll(); };
        }

        private void Abrir()
        {
            decimal monto;
            // Parsing uses the current culture with NumberStyles.Number, so group separators and
            // that culture's decimal mark are accepted. Under en-US, for example, "1,500.50" gives
            // 1500.50. Negative amounts are rejected, and zero is allowed.
            if (!decimal.TryParse(_txtMonto.Text.Trim(), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.CurrentCulture, out monto) || monto < 0)
            {
                MessageBox.Show("Ingrese un monto válido.", "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                var caja = _s.Caja.AbrirCaja(_s.Session.UsuarioActual.Id, monto);
                // The new cash box is placed in the session before auditing, so its Id can be
                // logged against the "caja_sesiones" record.
                _s.Session.CajaActual = caja;
                _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "caja.apertura", "caja_sesiones", caja.Id.ToString(), "Apertura con " + UiTheme.Money(monto));
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            { MessageBox.Show(ex.Message, "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }
}
