/*
 * Records cash deposits and withdrawals against the session's current cash register. The
 * constructor builds the dialog and shows the expected cash. Registrar then parses the amount,
 * asks for caja.salida only for a withdrawal, and registers the movement through the cash service.
 * It then writes an audit entry and refreshes the expected-cash label. Only the combo's selected
 * index decides the movement type, so the item order must keep matching the index check in
 * Registrar.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace AllaLia.UI.Forms
{
    /// <summary>
    /// Entradas y retiros de efectivo de la caja abierta de la sesión. Los retiros piden el
    /// permiso caja.salida.
    /// </summary>
    public class MovimientoCajaForm : Form
    {
        private readonly AppServices _s;
        private ComboBox _tipo;
        private TextBox _monto, _motivo;
        private Label _lblEsperado;

        public MovimientoCajaForm(AppServices s)
        {
            _s = s; Text = "Movimientos de caja"; Icon = UiTheme.AppIcon; StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(420, 380); BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            _lblEsperado = new Label { Left = 20, Top = 16, Width = 380, Height = 30, Font = UiTheme.FuenteGrande, ForeColor = UiTheme.ExitoOscuro };
            Controls.Add(new Label { Text = "Movimiento", Left = 20, Top = 60, Width = 380 });
            // Índice 0 = entrada, 1 = retiro.
            _tipo = new ComboBox { Left = 20, Top = 84, Width = 380, DropDownStyle = ComboBoxStyle.DropDownList };
            _tipo.Items.AddRange(new object[] { "Entrada de efectivo", "Retiro de efectivo" }); _tipo.SelectedIndex = 0;
            Controls.Add(new Label { Text = "Monto", Left = 20, Top = 124, Width = 380 });
            _monto = new TextBox { Left = 20, Top = 148, Width = 380, Font = UiTheme.FuenteGrande };
            Controls.Add(new Label { Text = "Motivo", Left = 20, Top = 192, Width = 380 });
            _motivo = new TextBox { Left = 20, Top = 216, Width = 380 };

            var ok = new Button { Text = "Registrar", Left = 20, Top = 310, Width = 200, Height = 46 };
            var cerrar = new Button { Text = "Cerrar", Left = 270, Top = 310, Width = 130, Height = 46, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(ok); UiTheme.EstiloBoton(cerrar, UiTheme.TextoSuave); ok.Click += (a, b) => Registrar();
            Controls.AddRange(new Control[] { _lblEsperado, _tipo, _monto, _motivo, ok, cerrar });
            AcceptButton = ok; CancelButton = cerrar;
            // Called once on open and again after each successful movement, so the label reflects
            // the register after every change.
            MostrarEsperado();
        }

        private void MostrarEsperado()
        {
            // Reads the expected cash from a fresh cut calculation of the current register. If
            // anything in that chain throws, the exception message replaces the amount in the
            // label and the form stays usable.
            try { _lblEsperado.Text = "Efectivo esperado en caja: " + UiTheme.Money(_s.Caja.CalcularCorte(_s.Session.CajaActual.Id).EfectivoEsperado); }
            catch (Exception ex) { _lblEsperado.Text = ex.Message; }
        }

        private void Registrar()
        {
            decimal monto;
            // The dollar sign is stripped before parsing with the current culture, so "$1,250.50"
            // becomes 1250.50 where the comma groups thousands. Unparsable text, zero and negative
            // amounts all stop here, before any permission prompt.
            if (!decimal.TryParse(_monto.Text.Replace("$", "").Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out monto) || monto <= 0)
            { MessageBox.Show("Ingrese un monto válido.", "AllaLia"); return; }
            bool retiro = _tipo.SelectedIndex == 1;
            // Deposits need no permission. A withdrawal without caja.salida can still proceed if a
            // supervisor PIN is accepted; a false result cancels it with nothing recorded.
            if (retiro && !PermisoHelper.Asegurar(_s, this, "caja.salida", "Retiro de efectivo")) return;
            try
            {
                int usuarioId = _s.Session.UsuarioActual.Id, cajaId = _s.Session.CajaActual.Id;
                int id = retiro ? _s.Caja.RegistrarSalida(cajaId, usuarioId, monto, _motivo.Text)
                                : _s.Caja.RegistrarEntrada(cajaId, usuarioId, monto, _motivo.Text);
                _s.Auditoria.Registrar(usuarioId, retiro ? "caja.salida" : "caja.entrada", "movimientos_caja", id.ToString(), UiTheme.Money(monto) + " " + _motivo.Text.Trim());
                MessageBox.Show((retiro ? "Retiro" : "Entrada") + " de " + UiTheme.Money(monto) + " registrado.", "AllaLia");
                _monto.Clear(); _motivo.Clear(); MostrarEsperado();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }
}
