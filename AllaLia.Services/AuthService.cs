using System;
using System.Collections.Generic;
using System.Linq;
using AllaLia.Core.Interfaces;
using AllaLia.Core.Models;
using AllaLia.Services.Security;

namespace AllaLia.Services
{
    public class AuthService
    {
        /// <summary>Tras este número de contraseñas incorrectas seguidas el usuario queda bloqueado.</summary>
        public const int MaxIntentos = 5;
        private static readonly TimeSpan DuracionBloqueo = TimeSpan.FromMinutes(5);

        private readonly IUsuarioRepository _repo;
        public AuthService(IUsuarioRepository repo) { _repo = repo; }

        /// <summary>
        /// Devuelve el usuario si la contraseña es correcta, o null. Un usuario bloqueado o
        /// desactivado recibe InvalidOperationException con el motivo. RequiereCambioPassword queda
        /// en true si la contraseña ya no cumple las reglas actuales.
        /// </summary>
        public Usuario Login(string usuario, string password)
        {
            if (string.IsNullOrWhiteSpace(usuario) || string.IsNullOrEmpty(password)) return null;
            // An unknown name records nothing.
            var u = _repo.ObtenerPorNombreUsuario(usuario.Trim());
            if (u == null) return null;
            var ahora = DateTime.Now;
            // A lock holds even when the password is right.
            if (u.BloqueadoHasta > ahora) throw new InvalidOperationException(MensajeBloqueo(u.BloqueadoHasta.Value - ahora));
            if (!PasswordHasher.Verificar(password, u.PasswordHash, u.Salt))
            {
                // Once a lock has run out, counting starts again from zero.
                int intentos = (u.BloqueadoHasta == null ? u.IntentosFallidos : 0) + 1;
                if (intentos < MaxIntentos) { _repo.RegistrarIntentoLogin(u.Id, intentos, null); return null; }
                _repo.RegistrarIntentoLogin(u.Id, intentos, ahora + DuracionBloqueo);
                throw new InvalidOperationException(MensajeBloqueo(DuracionBloqueo));
            }
            if (u.IntentosFallidos != 0 || u.BloqueadoHasta != null) { _repo.LimpiarIntentosLogin(u.Id); u.IntentosFallidos = 0; u.BloqueadoHasta = null; }
            if (!u.Activo) throw new InvalidOperationException("Este usuario está desactivado. Consulta al administrador.");
            try { ValidarPasswordNueva(password); }
            catch (ArgumentException) { u.RequiereCambioPassword = true; }
            return u;
        }

        public HashSet<string> ObtenerPermisos(int usuarioId) => _repo.ObtenerPermisos(usuarioId);

        /// <summary>
        /// Autorización con el PIN de otro usuario: devuelve el usuario activo cuyo PIN coincide y que
        /// tiene el permiso, o null.
        /// </summary>
        public Usuario AutorizarConPin(string pin, string permiso)
        {
            if (string.IsNullOrWhiteSpace(pin) || string.IsNullOrWhiteSpace(permiso)) return null;
            pin = pin.Trim();
            // PIN hashes are salted, so every active user with a PIN has to be checked.
            return _repo.Listar(false).FirstOrDefault(u => u.TienePin
                && PasswordHasher.VerificarAutocontenido(pin, u.PinHash) && ObtenerPermisos(u.Id).Contains(permiso));
        }

        /// <summary>Reglas de una contraseña nueva. El máximo de 100 coincide con el límite de la recepción en red.</summary>
        public static void ValidarPasswordNueva(string password)
        {
            if (string.IsNullOrWhiteSpace(password)) throw new ArgumentException("Escribe una contraseña.");
            if (password.Length < 6) throw new ArgumentException("La contraseña debe tener al menos 6 caracteres.");
            if (password.Length > 100) throw new ArgumentException("La contraseña no puede tener más de 100 caracteres.");
        }

        public static void ValidarPinNuevo(string pin)
        {
            if (pin == null || pin.Length < 4 || pin.Length > 8 || !pin.All(c => c >= '0' && c <= '9'))
                throw new ArgumentException("El PIN debe tener de 4 a 8 dígitos.");
        }

        private static string MensajeBloqueo(TimeSpan resta)
        {
            int minutos = Math.Max(1, (int)Math.Ceiling(resta.TotalMinutes));
            return "Demasiados intentos fallidos. Intenta de nuevo en " + minutos + (minutos == 1 ? " minuto." : " minutos.");
        }
    }
}
