using System;
using System.Collections.Generic;
using AllaLia.Core.Interfaces;
using AllaLia.Core.Models;
using AllaLia.Services.Security;

namespace AllaLia.Services
{
    public class UsuarioService
    {
        private readonly IUsuarioRepository _repo;
        public UsuarioService(IUsuarioRepository repo) { _repo = repo; }

        /// <summary>Lectura fresca de la base; null si no existe.</summary>
        public Usuario ObtenerPorId(int id) => _repo.ObtenerPorId(id);
        public List<Usuario> Listar(bool incluirInactivos) => _repo.Listar(incluirInactivos);
        public List<Rol> ListarRoles() => _repo.ListarRoles();
        public List<Permiso> ListarPermisos() => _repo.ListarPermisos();
        public HashSet<string> ObtenerPermisosDeRol(int rolId) => _repo.ObtenerPermisosDeRol(rolId);
        public Dictionary<int, bool> ObtenerOverrides(int usuarioId) => _repo.ObtenerOverrides(usuarioId);
        /// <summary>true concede, false niega, null vuelve a heredar del rol.</summary>
        public void EstablecerOverride(int usuarioId, int permisoId, bool? permitido) => _repo.EstablecerOverride(usuarioId, permisoId, permitido);
        public void CambiarActivo(int id, bool activo) => _repo.CambiarActivo(id, activo);

        /// <summary>El PIN es opcional: vacío o null crea el usuario sin PIN. Devuelve el Id nuevo.</summary>
        public int Crear(Usuario u, string password, string pin)
        {
            Validar(u);
            AuthService.ValidarPasswordNueva(password);
            if (!string.IsNullOrEmpty(pin)) AuthService.ValidarPinNuevo(pin);
            string hash, salt; PasswordHasher.CrearHash(password, out hash, out salt);
            u.PasswordHash = hash; u.Salt = salt;
            u.PinHash = string.IsNullOrEmpty(pin) ? null : PasswordHasher.CrearHashAutocontenido(pin);
            // New users start active.
            u.Activo = true;
            u.FechaCreacion = DateTime.Now;
            return _repo.Crear(u);
        }

        /// <summary>Guarda nombre, usuario, rol y activo; contraseña y PIN tienen sus propios métodos.</summary>
        public void Actualizar(Usuario u)
        {
            Validar(u);
            _repo.Actualizar(u);
        }

        /// <summary>También quita el bloqueo por intentos fallidos.</summary>
        public void CambiarPassword(int id, string nueva)
        {
            AuthService.ValidarPasswordNueva(nueva);
            string hash, salt; PasswordHasher.CrearHash(nueva, out hash, out salt);
            _repo.CambiarPassword(id, hash, salt);
            _repo.LimpiarIntentosLogin(id);
        }

        /// <summary>Un PIN vacío o null quita el PIN del usuario.</summary>
        public void EstablecerPin(int id, string pin)
        {
            if (string.IsNullOrEmpty(pin)) { _repo.CambiarPin(id, null); return; }
            AuthService.ValidarPinNuevo(pin);
            _repo.CambiarPin(id, PasswordHasher.CrearHashAutocontenido(pin));
        }

        private void Validar(Usuario u)
        {
            if (u == null) throw new ArgumentNullException(nameof(u));
            if (string.IsNullOrWhiteSpace(u.Nombre) || string.IsNullOrWhiteSpace(u.NombreUsuario)) throw new ArgumentException("Escribe el nombre y el usuario.");
            u.Nombre = u.Nombre.Trim(); u.NombreUsuario = u.NombreUsuario.Trim();
            // The same limits as the first-run account.
            if (u.Nombre.Length > 120 || u.NombreUsuario.Length > 80) throw new ArgumentException("El nombre admite hasta 120 caracteres y el usuario hasta 80.");
            if (u.RolId <= 0) throw new ArgumentException("Elige un rol.");
            // The lookup ignores letter case, like the login.
            var otro = _repo.ObtenerPorNombreUsuario(u.NombreUsuario);
            if (otro != null && otro.Id != u.Id) throw new ArgumentException("Ya existe un usuario llamado \"" + u.NombreUsuario + "\".");
        }
    }
}
