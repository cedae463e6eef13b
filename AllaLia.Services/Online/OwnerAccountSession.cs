using System;

namespace AllaLia.Services
{
    /// <summary>
    /// El dueño que verificó su correo en esta sesión. AppServices lo crea y le pasa cada verificación;
    /// nada lo consulta, así que no guarda nada.
    /// </summary>
    public sealed class OwnerAccountSession
    {
        public OwnerAccountSession(AppSession session, Func<string> boundAccount) { }

        public void Remember(string owner, string mask) { }
    }
}
