/*
 * Runs first-time setup. It collects the owner account, the business data and optional email-based
 * services, validates the passwords and PIN, and hands everything to a first-run service built
 * from the app's factory. One path saves without services and passes the PIN in the same call. The
 * other saves a services draft and then sets the PIN on the single user that now exists. Argument
 * and invalid-operation errors are shown in the status label and the form stays open.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using AllaLia.Services;

namespace AllaLia.UI.Forms
{
    /// <summary>
    /// Primer uso: crea la cuenta del dueño y guarda los datos del negocio. Los servicios por correo
    /// solo quedan elegidos como borrador; se activan después, al verificar el correo. OK al terminar.
    /// </summary>
    public class PrimerUsoForm : Form
    {
        private readonly AppServices _s;
        private readonly TextBox _nombre, _usuario, _password, _confirmar, _pin, _negocio, _direccion, _telefono, _correo, _sucursal;
        private readonly CheckBox _recuperacion, _nube, _cortes, _diario, _semanal, _alertas;
        private readonly Label _estado;

        public PrimerUsoForm(AppServices s)
        {
            _s = s;
            var p = AccessFormLayout.Start(this, "Bienvenido a AllaLia", "Crea la cuenta del dueño y escribe los datos de tu negocio.");
            StartPosition = FormStartPosition.CenterScreen;
            _nombre = AccessFormLayout.Field(p, "Tu nombre", "Nombre");
            _usuario = AccessFormLayout.Field(p, "Usuario", "Usuario");
            _password = AccessFormLayout.Field(p, "Contraseña (al menos 6 caracteres)", "Contrasena", true);
            _confirmar = AccessFormLayout.Field(p, "Confirma la contraseña", "Confirmar", true);
            AccessFormLayout.ShowPassword(p, _password, _confirmar);
            _pin = AccessFormLayout.Field(p, "PIN para autorizaciones (opcional, 4 a 8 dígitos)", "Pin", true);
            _negocio = AccessFormLayout.Field(p, "Nombre del negocio", "Negocio");
            _direccion = AccessFormLayout.Field(p, "Dirección", "Direccion");
            _telefono = AccessFormLayout.Field(p, "Teléfono", "Telefono");
            AccessFormLayout.Add(p, new Label { Text = "Servicios por correo (opcional)", AutoSize = true, Font = UiTheme.FuenteGrande, Margin = new Padding(0, 18, 0, 4) });
            _correo = AccessFormLayout.Field(p, "Tu correo", "Correo");
            _sucursal = AccessFormLayout.Field(p, "Nombre de esta sucursal, por ejemplo Centro", "Sucursal");
            _recuperacion = OnlineSettingsSections.Check(p, "Recuperar mi contraseña por correo", false);
            _nube = OnlineSettingsSections.Check(p, "Respaldo en la nube", false);
            _cortes = OnlineSettingsSections.Check(p, "Enviarme cada corte de caja", false);
            _diario = OnlineSettingsSections.Check(p, "Resumen diario de ventas", false);
            _semanal = OnlineSettingsSections.Check(p, "Resumen semanal de ventas", false);
            _alertas = OnlineSettingsSections.Check(p, "Alertas (con algún informe)", false);
            // Both buttons go through Completar; Omitir always takes the path without services.
            AccessFormLayout.Button(p, "Empezar", "Empezar").Click += (a, b) => Completar(true);
            AccessFormLayout.Button(p, "Omitir servicios y empezar", "Omitir").Click += (a, b) => Completar(false);
            _estado = AccessFormLayout.Status(p);
        }

        private void Completar(bool conServicios)
        {
            // Only ArgumentException and InvalidOperationException are caught and shown; any other
            // exception leaves this method.
            try
            {
                // All checks run before the first-run service is created: matching passwords, then
                // password rules, then PIN rules only when a PIN was typed.
                if (_password.Text != _confirmar.Text) throw new ArgumentException("Las contraseñas no coinciden.");
                AuthService.ValidarPasswordNueva(_password.Text);
                string pin = _pin.Text.Trim();
                if (pin.Length > 0) AuthService.ValidarPinNuevo(pin);
                var primerUso = new FirstRunService(_s.Factory);
                // With nothing typed or ticked in the services part, Empezar is the same as Omitir.
                conServicios &= _correo.Text.Trim().Length > 0 || new[] { _recuperacion, _nube, _cortes, _diario, _semanal, _alertas }.Any(c => c.Checked);
                // Without services the PIN goes in the same call, as null when left empty.
                if (!conServicios)
                    primerUso.Completar(_nombre.Text, _usuario.Text, _password.Text, _negocio.Text, _direccion.Text, _telefono.Text, null, false, pin.Length > 0 ? pin : null);
                else
                {
                    // The draft carries the typed email, the branch name and each of the six
                    // options as ticked.
                    var servicios = new EmailServicesSetupDraft(_correo.Text, _sucursal.Text, _recuperacion.Checked, _nube.Checked, _cortes.Checked, _diario.Checked, _semanal.Checked, _alertas.Checked, 8);
                    // After this call the PIN is set separately. Single throws
                    // InvalidOperationException unless the user list holds exactly one entry, and
                    // that message lands in the status label.
                    primerUso.Completar(_nombre.Text, _usuario.Text, _password.Text, _negocio.Text, _direccion.Text, _telefono.Text, servicios);
                    // The services overload takes no PIN: it goes onto the only account, just created.
                    if (pin.Length > 0) _s.Usuarios.EstablecerPin(_s.Usuarios.Listar(true).Single().Id, pin);
                }
                // OK is set only after every step above succeeded, so a caught error leaves the
                // form open for another try.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException) { _estado.Text = ex.Message; _estado.ForeColor = UiTheme.Peligro; }
        }
    }
}
