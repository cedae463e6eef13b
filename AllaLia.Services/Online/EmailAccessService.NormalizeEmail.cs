using System;
using System.Linq;
using System.Net.Mail;

namespace AllaLia.Services
{
    public sealed partial class EmailAccessService
    {
        /// <summary>
        /// Trimmed and lower-case. Throws ArgumentException for anything that is not a plain
        /// address, which EmailReportSetupDraft.Read relies on.
        /// </summary>
        public static string NormalizeEmail(string email)
        {
            string e = (email ?? "").Trim().ToLowerInvariant();
            bool valido = e.Length > 0 && e.Length <= 254 && !e.Any(c => char.IsWhiteSpace(c) || char.IsControl(c));
            if (valido)
                try { valido = new MailAddress(e).Address == e; } catch (FormatException) { valido = false; }
            if (!valido) throw new ArgumentException("Escribe un correo válido, por ejemplo dueno@correo.com.");
            return e;
        }
    }
}
