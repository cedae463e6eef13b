using System;
using System.Collections.Generic;
using System.Threading;
using AllaLia.Core.Models;

namespace AllaLia.Services
{
    /// <summary>
    /// Usuario y caja de la sesión local. Revision cambia en cada inicio y cierre de sesión, para que
    /// quien espera una respuesta de red compruebe que sigue siendo la misma sesión.
    /// </summary>
    public sealed class AppSession
    {
        private long _revision;
        private volatile HashSet<string> _permisos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public Usuario UsuarioActual { get; private set; }
        /// <summary>Null mientras la caja del usuario está cerrada.</summary>
        public CajaSesion CajaActual { get; set; }
        public long Revision => Interlocked.Read(ref _revision);

        public bool TienePermiso(string clave) => UsuarioActual != null && clave != null && _permisos.Contains(clave);

        public void Iniciar(Usuario usuario, HashSet<string> permisos)
        {
            if (usuario == null) throw new ArgumentNullException(nameof(usuario));
            // The set is copied so later changes by the caller do not alter the session.
            _permisos = new HashSet<string>(permisos ?? new HashSet<string>(), StringComparer.OrdinalIgnoreCase);
            UsuarioActual = usuario;
            CajaActual = null;
            Interlocked.Increment(ref _revision);
        }

        public void Cerrar()
        {
            UsuarioActual = null;
            CajaActual = null;
            _permisos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Interlocked.Increment(ref _revision);
        }
    }
}
