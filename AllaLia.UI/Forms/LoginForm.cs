using System;
using System.Windows.Forms;
using AllaLia.Core.Models;

namespace AllaLia.UI.Forms
{
    /// <summary>
    /// Inicio de sesión. Devuelve OK con la sesión ya iniciada; una contraseña que ya no cumple las
    /// reglas se cambia antes de entrar.
    /// </summary>
    public class LoginForm : Form
    {
        private readonly AppServices _s;
        private readonly TextBox _usuario, _password;
        private readonly Label _estado;

        public LoginForm(AppServices s)
        {
            _s = s;
            var p = AccessFormLayout.Start(this, "Iniciar sesión", "Escribe tu usuario y contraseña de " + s.Config.NegocioNombre + ".");
            StartPosition = FormStartPosition.CenterScreen; ClientSize = new System.Drawing.Size(520, 430);
            _usuario = AccessFormLayout.Field(p, "Usuario", "Usuario");
            _password = AccessFormLayout.Field(p, "Contraseña", "Contrasena", true);
            AccessFormLayout.ShowPassword(p, _password);
            var entrar = AccessFormLayout.Button(p, "Entrar", "Entrar");
            entrar.Click += (a, b) => Entrar();
            _estado = AccessFormLayout.Status(p);
            AccessFormLayout.Link(p, "¿Olvidaste tu contraseña?").LinkClicked += (a, b) =>
            {
                using (var f = new RecuperarAccesoForm(_s)) f.ShowDialog(this);
            };
            AcceptButton = entrar;
        }

        private void Entrar()
        {
            Usuario u;
            // A locked or deactivated user gets the service's message.
            try { u = _s.Auth.Login(_usuario.Text, _password.Text); }
            catch (Exception ex) { _estado.Text = ex.Message; return; }
            _password.Clear();
            if (u == null) { _estado.Text = "Usuario o contraseña incorrectos."; _password.Focus(); return; }
            if (u.RequiereCambioPassword && !CambiarPassword(u)) return;
            IniciarSesion(_s, u);
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>La sesión del usuario ya validado, con sus permisos leídos de la base, y su "login" en la auditoría.</summary>
        internal static void IniciarSesion(AppServices s, Usuario u)
        {
            s.Session.Iniciar(u, s.Auth.ObtenerPermisos(u.Id));
            s.Auditoria.Registrar(u.Id, "login", null, null, null);
        }

        // Cancelling leaves the user out; the form stays open for another attempt.
        private bool CambiarPassword(Usuario u)
        {
            while (true)
            {
                string nueva = PromptForm.Password(this, "Cambiar contraseña", "Tu contraseña debe cambiarse antes de entrar.\nNueva contraseña (al menos 6 caracteres):");
                if (nueva == null) return false;
                if (PromptForm.Password(this, "Cambiar contraseña", "Escribe otra vez la nueva contraseña:") != nueva)
                { MessageBox.Show(this, "Las contraseñas no coinciden.", "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning); continue; }
                try
                {
                    _s.Usuarios.CambiarPassword(u.Id, nueva);
                    u.RequiereCambioPassword = false;
                    _s.Auditoria.Registrar(u.Id, "usuario.password", "usuarios", u.Id.ToString(), u.NombreUsuario);
                    return true;
                }
                catch (ArgumentException ex) { MessageBox.Show(this, ex.Message, "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }
        }
    }
}
