using System;
using System.Collections.Generic;
using AllaLia.Core.Models;

namespace AllaLia.Core.Interfaces
{
    public interface IUsuarioRepository
    {
        Usuario ObtenerPorId(int id);
        Usuario ObtenerPorNombreUsuario(string nombreUsuario);
        List<Usuario> Listar(bool incluirInactivos);

        /// <summary>Crea el usuario y devuelve su Id.</summary>
        int Crear(Usuario usuario);

        void Actualizar(Usuario usuario);
        /// <summary>
        /// A password is stored as hash plus salt. A PIN, below, takes only a hash.
        /// </summary>
        void CambiarPassword(int usuarioId, string passwordHash, string salt);
        void CambiarPin(int usuarioId, string pinHash);
        /// <summary>
        /// This flips the active flag and leaves the user's other data unchanged.
        /// </summary>
        void CambiarActivo(int usuarioId, bool activo);

        /// <summary>Registra el número de intentos fallidos y, opcionalmente, una hora de bloqueo.</summary>
        void RegistrarIntentoLogin(int usuarioId, int intentosFallidos, DateTime? bloqueadoHasta);
        /// <summary>
        /// Resets what RegistrarIntentoLogin stores, the failed-attempt count and any lockout time.
        /// </summary>
        void LimpiarIntentosLogin(int usuarioId);

        /// <summary>Permisos efectivos del usuario (combinación de rol + overrides).</summary>
        HashSet<string> ObtenerPermisos(int usuarioId);

        // ---- Roles y permisos ----
        List<Rol> ListarRoles();
        List<Permiso> ListarPermisos();
        /// <summary>
        /// This returns the role's permissions only. ObtenerPermisos returns the effective set once
        /// the user's overrides are applied.
        /// </summary>
        HashSet<string> ObtenerPermisosDeRol(int rolId);
        /// <summary>Overrides individuales: true = concedido, false = denegado.</summary>
        Dictionary<int, bool> ObtenerOverrides(int usuarioId);
        /// <summary><c>null</c> elimina el override (vuelve a heredar el rol).</summary>
        void EstablecerOverride(int usuarioId, int permisoId, bool? permitido);
    }
}
