/*
 * Password-recovery dialog with two steps that share one status label: request a link by email,
 * then paste or receive that link and set a new password. Both buttons run through Ejecutar, which
 * disables them, awaits the step and shows either the returned text or the exception message. When
 * recovery is unavailable, both buttons stay disabled and the link polling never starts. Otherwise
 * a 500 ms timer copies a link delivered through AccessLinkChannel into the link box while that
 * box is empty.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using AllaLia.Services;

namespace AllaLia.UI.Forms
{
    /// <summary>
    /// "¿Olvidaste tu contraseña?": pide el enlace al correo verificado del dueño y, con el enlace (pegado
    /// o llegado del sistema por AccessLinkChannel), pone una contraseña nueva al administrador.
    /// </summary>
    public class RecuperarAccesoForm : Form
    {
        private readonly AppServices _s;
        private readonly TextBox _correo, _enlace, _nueva, _repetir;
        private readonly Button _enviar, _cambiar;
        private readonly Label _estado;
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the UI thread and may set the text boxes
        /// directly.
        /// </summary>
        private readonly Timer _enlaces = new Timer { Interval = 500 };

        public RecuperarAccesoForm(AppServices s)
        {
            _s = s;
            var p = AccessFormLayout.Start(this, "Recuperar acceso", "Te enviamos un enlace al correo verificado del dueño. Con él pones una contraseña nueva al administrador.");
            _correo = AccessFormLayout.Field(p, "Correo del dueño", "CorreoRecuperacion");
            _enviar = AccessFormLayout.Button(p, "Enviar enlace", "EnviarEnlace");
            // The status message includes whatever SolicitarAsync returns, placed between the
            // fixed text.
            _enviar.Click += async (a, b) => await Ejecutar(async () => "Enviamos el enlace a " + await _s.Recuperacion.SolicitarAsync(_correo.Text) + ". Ábrelo en este equipo o pégalo abajo.");
            _enlace = AccessFormLayout.Field(p, "Enlace del correo (si no se abre solo, pégalo aquí)", "EnlaceRecuperacion");
            _enlace.MaxLength = 512;
            _nueva = AccessFormLayout.Field(p, "Contraseña nueva", "ContrasenaNueva", true);
            _repetir = AccessFormLayout.Field(p, "Repite la contraseña nueva", "RepetirContrasena", true);
            AccessFormLayout.ShowPassword(p, _nueva, _repetir);
            _cambiar = AccessFormLayout.Button(p, "Cambiar contraseña", "CambiarContrasena");
            _cambiar.Click += async (a, b) => await Ejecutar(async () =>
            {
                // The fields are cleared only on success; an exception skips the clearing so the
                // user can correct the input and retry.
                string usuario = await Restablecer(_s.Recuperacion, _enlace.Text, _nueva.Text, _repetir.Text);
                _nueva.Clear(); _repetir.Clear(); _enlace.Clear();
                return "Listo. Inicia sesión con el usuario " + usuario + " y tu contraseña nueva.";
            });
            _estado = AccessFormLayout.Status(p);
            if (!s.Recuperacion.Disponible)
            {
                _estado.Text = "La recuperación por correo no está activada en este equipo. El dueño la activa en Cuenta y servicios; mientras, pide a un administrador que cambie tu contraseña.";
                // Returning here leaves the timer unstarted, so no link is ever copied into the
                // box.
                _enviar.Enabled = _cambiar.Enabled = false;
                return;
            }
            // Un enlace que el sistema entregó al programa pasa a la casilla; se usa al cambiar la contraseña.
            _enlaces.Tick += (a, b) =>
            {
                var link = AccessLinkChannel.Peek;
                // A link is taken only while the box is empty, so a pasted link is not
                // overwritten; until then the link stays in the channel.
                if (link == null || _enlace.Text.Trim().Length > 0) return;
                // Cleared before use, so the next tick does not take the same link again.
                AccessLinkChannel.Clear(link);
                _enlace.Text = link.Url;
                _estado.Text = "Llegó el enlace. Escribe la contraseña nueva dos veces.";
            };
            _enlaces.Start();
            FormClosed += (a, b) => _enlaces.Dispose();
        }

        /// <summary>Con el enlace y la contraseña dos veces; devuelve el usuario del administrador.</summary>
        public static Task<string> Restablecer(PasswordRecoveryService recuperacion, string enlace, string nueva, string repetir)
        {
            // A null link is treated as empty text, and a null from Parse is reported as an
            // invalid link.
            var link = AccessLink.Parse((enlace ?? "").Trim());
            if (link == null) throw new ArgumentException("El enlace no es válido. Cópialo completo, tal como llegó a tu correo.");
            // These checks throw before the service is called; inside Ejecutar's async lambda the
            // exception reaches its catch and becomes the status text.
            if (nueva != repetir) throw new ArgumentException("Las contraseñas no coinciden.");
            return recuperacion.RestablecerAsync(link.RequestId, link.Code, nueva);
        }

        private async Task Ejecutar(Func<Task<string>> accion)
        {
            // Both buttons stay disabled while a step runs, so a second click cannot start
            // another; finally re-enables them even after a failure.
            _enviar.Enabled = _cambiar.Enabled = false; _estado.Text = "Espera un momento…";
            try { _estado.Text = await accion(); }
            catch (Exception ex) { _estado.Text = ex.Message; }
            finally { _enviar.Enabled = _cambiar.Enabled = true; }
        }
    }
}
