/*
 * Resets the administrator's password by email. SolicitarAsync checks that recovery is enabled and
 * that the address matches the stored verified one, then starts a request through the current
 * EmailAccessService and saves its request id. RestablecerAsync accepts only that saved id, and
 * only if it is not the one already marked as consumed. It confirms the code, checks that the
 * owner matches, stores the new hash, and then marks the id as consumed. The two calls share state
 * only through these configuration keys, so a request must come before a reset.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using AllaLia.Core.Interfaces;
using AllaLia.Core.Models;
using AllaLia.Services.Security;

namespace AllaLia.Services
{
    /// <summary>
    /// "¿Olvidaste tu contraseña?": el dueño pide un enlace con el correo verificado de la cuenta y,
    /// con la solicitud y el código del enlace, pone una contraseña nueva al administrador. Cada
    /// enlace sirve una sola vez.
    /// </summary>
    public sealed class PasswordRecoveryService
    {
        readonly IUsuarioRepository usuarios;
        readonly ConfiguracionService config;

        public PasswordRecoveryService(IUsuarioRepository usuarios, AuthService auth, ConfiguracionService config)
        {
            this.usuarios = usuarios; this.config = config;
        }

        /// <summary>Activada en Cuenta y servicios, con un correo ya verificado.</summary>
        public bool Disponible => config.GetBool(EmailAccessService.RecuperacionKey, false) && config.Get(EmailAccessService.CorreoKey, "") != "";

        /// <summary>Manda el enlace; devuelve el correo enmascarado.</summary>
        public async Task<string> SolicitarAsync(string correo)
        {
            // The address is normalized first, so the comparison with the stored verified address
            // uses the normalized form.
            string email = EmailAccessService.NormalizeEmail(correo);
            if (!Disponible) throw new InvalidOperationException("La recuperación por correo no está activada en este equipo. El dueño la activa en Cuenta y servicios.");
            if (email != config.Get(EmailAccessService.CorreoKey, "")) throw new ArgumentException("Ese no es el correo verificado de la cuenta del negocio.");
            var r = await Acceso.StartAsync(email, EmailAccessService.Recuperacion).ConfigureAwait(false);
            // Saving the id replaces any earlier one, so only the newest link passes the check in
            // RestablecerAsync.
            config.Guardar(ConfigKeys.RecuperacionSolicitud, r.RequestId);
            return r.MaskedEmail;
        }

        /// <summary>Devuelve el usuario del administrador, para que inicie sesión con la contraseña nueva.</summary>
        public async Task<string> RestablecerAsync(string solicitud, string codigo, string nueva)
        {
            AuthService.ValidarPasswordNueva(nueva);
            // A consumed id is rejected here even though it still equals the saved request id.
            if (!string.IsNullOrEmpty(solicitud) && solicitud == config.Get(ConfigKeys.RecuperacionConsumida, ""))
                throw new InvalidOperationException("Este enlace ya se usó. Pide uno nuevo.");
            if (solicitud != config.Get(ConfigKeys.RecuperacionSolicitud, ""))
                throw new InvalidOperationException("Este enlace no es el de la última solicitud. Usa el enlace más reciente que llegó a tu correo.");
            // If several users returned by Listar(false) have RolId 1, such as ids 7 and 3, the
            // one with the lower id (3) is reset.
            var admin = usuarios.Listar(false).Where(u => u.RolId == 1).OrderBy(u => u.Id).FirstOrDefault()
                ?? throw new InvalidOperationException("No hay un administrador activo en este equipo.");
            var g = await Acceso.ConfirmAsync(solicitud, codigo, EmailAccessService.Recuperacion).ConfigureAwait(false);
            // The confirmation must belong to the owner saved in configuration; otherwise it
            // throws before any password is written.
            if (g.OwnerId != config.Get(EmailAccessService.PropietarioKey, ""))
                throw new InvalidOperationException("El enlace es de otra cuenta. No se cambió la contraseña.");
            PasswordHasher.CrearHash(nueva, out string hash, out string salt);
            usuarios.CambiarPassword(admin.Id, hash, salt);
            usuarios.LimpiarIntentosLogin(admin.Id);
            // This is recorded only after the password change, so a failure above leaves the same
            // link usable.
            config.Guardar(ConfigKeys.RecuperacionConsumida, solicitud);
            Acceso.Notify(g, "contrasena-restablecida", "Se cambió la contraseña del administrador",
                "Con el enlace de recuperación se puso una contraseña nueva al usuario " + admin.NombreUsuario + ". Si no fuiste tú, revisa el equipo.");
            return admin.NombreUsuario;
        }

        /// <summary>
        /// This is resolved on every access and throws while no current instance exists.
        /// </summary>
        static EmailAccessService Acceso => EmailAccessService.Actual ?? throw new InvalidOperationException("El acceso por correo no está disponible.");
    }
}
