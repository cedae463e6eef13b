/*
 * Shows a fixed activation dialog where the user can copy this machine's code, paste an activation
 * key, and then activate, keep the trial or exit. The constructor builds the controls and then
 * calls Refrescar, which reads LicenseService.Estado() to fill in the machine code and status
 * message and to decide whether the trial button appears. Activar hands the pasted key to
 * LicenseService.Activar and closes with OK on success. Continuing the trial also closes with OK,
 * and only Salir returns Cancel, so DialogResult alone does not tell a caller whether the product
 * was activated.
 */
using System.Drawing;
using System.Windows.Forms;
using AllaLia.Services;

namespace AllaLia.UI.Forms
{
    public class ActivacionForm : Form
    {
        /// <summary>
        /// License service supplied by the caller. Refrescar reads the current state from it, and
        /// Activar submits keys to it.
        /// </summary>
        private readonly LicenseService _lic;
        private TextBox _txtMachine, _txtLlave;
        private Label _lblEstado;
        private Button _btnProbar;

        public ActivacionForm(LicenseService lic)
        {
            _lic = lic;
            // ConstruirUi must run before Refrescar because Refrescar writes into _txtMachine,
            // _lblEstado and _btnProbar, which stay null until ConstruirUi creates them.
            ConstruirUi();
            Refrescar();
        }

        private void ConstruirUi()
        {
            Text = "Activación de AllaLia POS";
            Icon = UiTheme.AppIcon;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(560, 470); BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            var cab = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = UiTheme.Primario };
            cab.Controls.Add(new Label { Text = "  🔒  Activación del producto", Dock = DockStyle.Fill, ForeColor = Color.White,
                Font = new Font("Segoe UI", 15f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft });
            Controls.Add(cab);

            _lblEstado = new Label { Left = 20, Top = 78, Width = 520, Height = 44, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = UiTheme.Texto };
            Controls.Add(_lblEstado);

            Controls.Add(new Label { Text = "Machine ID de este equipo (envíalo a tu proveedor):", Left = 20, Top = 130, Width = 520, ForeColor = UiTheme.TextoSuave });
            _txtMachine = new TextBox { Left = 20, Top = 154, Width = 410, Height = 30, ReadOnly = true, Font = new Font("Consolas", 12f, FontStyle.Bold) };
            var btnCopiar = new Button { Left = 438, Top = 153, Width = 102, Height = 32, Text = "Copiar" };
            // The height is set again after EstiloBoton so that the copy button stays 32 pixels
            // high, whatever the style call sets, and lines up with the machine ID box.
            UiTheme.EstiloBoton(btnCopiar, UiTheme.Acento); btnCopiar.Height = 32;
            // Copies the read-only machine code to the clipboard. The button text changes to the
            // confirmation and is not changed back while the form is open.
            btnCopiar.Click += (a, b) => { Clipboard.SetText(_txtMachine.Text); btnCopiar.Text = "¡Copiado!"; };
            Controls.Add(_txtMachine); Controls.Add(btnCopiar);

            Controls.Add(new Label { Text = "Pega aquí tu llave de activación:", Left = 20, Top = 200, Width = 520, ForeColor = UiTheme.TextoSuave });
            _txtLlave = new TextBox { Left = 20, Top = 224, Width = 520, Height = 96, Multiline = true, Font = new Font("Consolas", 11f), ScrollBars = ScrollBars.Vertical };
            Controls.Add(_txtLlave);

            var btnAct = new Button { Left = 20, Top = 332, Width = 520, Height = 48, Text = "✔  ACTIVAR" };
            UiTheme.EstiloBoton(btnAct, UiTheme.Exito);
            btnAct.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            btnAct.Click += (a, b) => Activar();
            Controls.Add(btnAct);

            _btnProbar = new Button { Left = 20, Top = 396, Width = 360, Height = 44, Text = "Seguir en prueba" };
            UiTheme.EstiloBoton(_btnProbar, UiTheme.Primario);
            // The trial path closes with the same OK result as a successful activation.
            _btnProbar.Click += (a, b) => { DialogResult = DialogResult.OK; Close(); };
            Controls.Add(_btnProbar);

            var btnSalir = new Button { Left = 392, Top = 396, Width = 148, Height = 44, Text = "Salir" };
            UiTheme.EstiloBoton(btnSalir, UiTheme.TextoSuave);
            btnSalir.Click += (a, b) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(btnSalir);
            // Pressing Escape acts as Salir, so the dialog closes with Cancel.
            CancelButton = btnSalir;
        }

        private void Refrescar()
        {
            var e = _lic.Estado();
            _txtMachine.Text = e.MachineCodigo;
            _lblEstado.Text = e.Mensaje;
            // The trial button is shown only while the trial has days left. For example, 5 days
            // gives "Seguir en prueba (5 día(s))". With 0 days, or when not in trial, the message
            // turns red and only activation or exit remain.
            if (e.EnPrueba && e.DiasPruebaRestantes > 0)
            {
                _lblEstado.ForeColor = UiTheme.Primario;
                _btnProbar.Text = "Seguir en prueba (" + e.DiasPruebaRestantes + " día(s))";
                _btnProbar.Visible = true;
            }
            else { _lblEstado.ForeColor = UiTheme.Peligro; _btnProbar.Visible = false; }
        }

        private void Activar()
        {
            string msg;
            // The key is passed exactly as typed in the multiline box. On failure, msg carries the
            // reason shown to the user, and the form stays open for another try.
            if (_lic.Activar(_txtLlave.Text, out msg))
            {
                MessageBox.Show("¡Producto activado correctamente! Gracias.", "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK; Close();
            }
            else MessageBox.Show(msg, "Activación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
