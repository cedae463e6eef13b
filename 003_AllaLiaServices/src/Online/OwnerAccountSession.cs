using System;

namespace AllaLia.Services
{
    /// <summary>
    /// El dueño que verificó su correo en esta sesión. Vale mientras la sesión no cambie y la base no
    /// esté vinculada a otra cuenta; si no, Owner y Mask son null.
    /// </summary>
    public sealed class OwnerAccountSession
    {
        readonly AppSession session;
        readonly Func<string> boundAccount;
        readonly object gate = new object();
        string owner, mask;
        long revision;

        public OwnerAccountSession(AppSession session, Func<string> boundAccount) { this.session = session; this.boundAccount = boundAccount; }

        public void Remember(string owner, string mask) { lock (gate) { this.owner = owner; this.mask = mask; revision = session.Revision; } }

        public string Owner { get { lock (gate) return Vigente ? owner : null; } }
        public string Mask { get { lock (gate) return Vigente ? mask : null; } }

        bool Vigente
        {
            get
            {
                if (owner == null || revision != session.Revision) return false;
                string vinculada = boundAccount();
                return vinculada == null || vinculada == owner;
            }
        }
    }
}
