/*
 * Holds the stored email-report settings and send history, plus a local draft of an email and
 * branch name captured during first run. Together they produce the status line that describes
 * where setup stands. The draft is validated when it is built. Reading a stored draft returns null
 * when the email is blank or when the constructor rejects the values. The summary checks ClientId
 * first, so a verified registration always takes precedence over any draft.
 */
using System;
using System.Net.Mail;
using System.Linq;
using AllaLia.Core.Interfaces;

namespace AllaLia.Services
{
    public sealed class EmailReportSettings
    {
        public bool Enabled { get; set; }
        public string ClientId { get; set; }
        public string BranchId { get; set; }
        public string DatabaseId { get; set; }
        public string Business { get; set; }
        public string Branch { get; set; }
        public string Email { get; set; }
        public string PrimaryMachine { get; set; }
        /// <summary>
        /// With these defaults, a new instance has cuts, daily reports and alerts on, weekly off,
        /// and an hour of 8.
        /// </summary>
        public bool Cuts { get; set; } = true;
        public bool Daily { get; set; } = true;
        public bool Weekly { get; set; }
        public bool Alerts { get; set; } = true;
        public int Hour { get; set; } = 8;
        public string LastDay { get; set; }
        public int LastCut { get; set; }
        public string LastWeek { get; set; }
    }

    public sealed class EmailReportHistory
    {
        public string Id { get; set; }
        public string Kind { get; set; }
        public string Period { get; set; }
        public string State { get; set; }
        public int Attempts { get; set; }
        public string LastError { get; set; }
    }

    /// Estado temporal opcional guardado localmente durante la primera ejecución. Aún no autoriza
    /// el envío hasta que el siguiente asistente use estos mismos valores en el registro cloud.
    public sealed class EmailReportSetupDraft
    {
        /// <summary>
        /// These keys are the configuration entries that FirstRunService writes the draft into
        /// during setup.
        /// </summary>
        public const string EmailKey = "inicio.informes.correo-borrador";
        public const string BranchKey = "inicio.informes.sucursal-borrador";
        public const string ChoiceKey = "inicio.informes.eleccion";
        public string Email { get; }
        public string Branch { get; }
        public EmailReportSetupDraft(string email, string branch)
        {
            Email = EmailAccessService.NormalizeEmail(email);
            Branch = (branch ?? "").Trim();
            // The branch is checked after trimming, so "  Centro  " is stored as "Centro", while a
            // name made only of spaces fails as empty.
            if (Branch.Length == 0 || Branch.Length > 100 || Branch.Any(char.IsControl))
                throw new ArgumentException("Escribe el nombre de la sucursal (máximo 100 caracteres), por ejemplo Centro.");
        }
        public static EmailReportSetupDraft Read(ConfiguracionService config)
        {
            // A blank stored email means no draft was saved, so the branch key is not consulted.
            if (string.IsNullOrWhiteSpace(config.Get(EmailKey, ""))) return null;
            // Stored values that the constructor rejects with ArgumentException read as no draft
            // instead of propagating the error.
            try { return new EmailReportSetupDraft(config.Get(EmailKey,""), config.Get(BranchKey,"")); }
            catch (ArgumentException) { return null; }
        }
        public static string Summary(EmailReportSettings settings, EmailReportSetupDraft draft)
        {
            // An empty ClientId counts as unverified, and then only the draft (or its absence)
            // decides the text. Once ClientId is set, the text uses the settings' own email and
            // branch and ignores the draft.
            if (string.IsNullOrEmpty(settings.ClientId))
                return draft == null ? "Sin configurar. Puedes añadir tu correo cuando lo necesites." : "Pendiente de verificar: " + draft.Email + " · Sucursal: " + draft.Branch + ". Abre Informes por correo para completar la autorización.";
            return "Correo verificado: " + settings.Email + " · Sucursal: " + settings.Branch + "\n" + (settings.Enabled ? "Envíos automáticos activados; los coordina la principal autorizada." : "Envíos automáticos desactivados. Puedes cambiar tus preferencias.");
        }
    }
}
