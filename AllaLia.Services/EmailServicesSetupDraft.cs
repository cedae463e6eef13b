/*
 * Validates and reloads the services a user picked during first run: recovery, cloud,
 * cut/daily/weekly reports, alerts, transfers and send hour. The constructor enforces every rule,
 * so any instance that exists is consistent. Read rebuilds an instance from the configuration keys
 * declared here, which FirstRunService writes, and returns null unless the stored choice is
 * "configurar" and the values still pass validation.
 */
using System;
using System.Globalization;
using System.Net.Mail;
using System.Linq;
using AllaLia.Core.Interfaces;

namespace AllaLia.Services
{
    /// <summary>Borrador en espera hasta que el cliente confirme su correo. Nunca implica envíos activos.</summary>
    public sealed class EmailServicesSetupDraft
    {
        public const string ChoiceKey="inicio.servicios.eleccion", StateKey="inicio.servicios.estado", EmailKey="inicio.servicios.correo-borrador", BranchKey="inicio.servicios.sucursal-borrador", RecoveryKey="inicio.servicios.recuperacion", CloudKey="inicio.servicios.nube", CutsKey="inicio.servicios.cortes", DailyKey="inicio.servicios.diario", WeeklyKey="inicio.servicios.semanal", AlertsKey="inicio.servicios.alertas", TransfersKey="inicio.servicios.traspasos", BranchPurposeKey="inicio.servicios.tipo-sucursal", HourKey="inicio.servicios.hora";
        public string Email { get; }
        public string Branch { get; }
        public bool Recovery { get; }
        public bool Cloud { get; }
        public bool Cuts { get; }
        public bool Daily { get; }
        public bool Weekly { get; }
        public bool Alerts { get; }
        public int Hour { get; }
        /// <summary>
        /// Reports is true when any of the three report kinds is chosen. Alerts depends on it.
        /// </summary>
        public bool Reports { get { return Cuts || Daily || Weekly; } }
public bool Transfers { get; }
public string BranchPurpose { get; }
public bool IsVerified { get { return false; } }

public EmailServicesSetupDraft(string email, string branch, bool recovery, bool cloud, bool cuts, bool daily, bool weekly, bool alerts, int hour, bool transfers = false, string branchPurpose = null)
{
// Choosing transfers forces cloud on. For example, transfers alone with every other flag false
// still passes the next check, and a branch name becomes required.
cloud |= transfers;
// Alerts is left out of this check on purpose of the code's rule set, so alerts alone are
// rejected.
if (!recovery && !cloud && !cuts && !daily && !weekly) throw new ArgumentException("Elige al menos un servicio o selecciona Omitir y empezar.");
Email = (email ?? "").Trim().ToLowerInvariant();
try { var address = new MailAddress(Email); if (address.Address != Email || Email.Length > 254 || Email.IndexOf('@') <= 0 || Email.Any(char.IsControl) || Email.IndexOfAny(new[] { ' ', '\t', '\r', '\n' }) >= 0) throw new FormatException(); }
catch (Exception ex) when (ex is FormatException || ex is ArgumentException) { throw new ArgumentException("Escribe un correo válido al que tengas acceso."); }
Branch = (branch ?? "").Trim();
// An empty branch is allowed only when recovery is the sole service chosen.
if (Branch.Length > 100 || Branch.Any(char.IsControl) || ((cloud || cuts || daily || weekly) && Branch.Length == 0)) throw new ArgumentException("Escribe el nombre de esta sucursal (máximo 100 caracteres), por ejemplo Centro.");
if (hour < 0 || hour > 23) throw new ArgumentException("Elige una hora de envío de 0 a 23.");
// Null means no purpose was chosen. Any other value must be one of the three listed strings.
if (branchPurpose != null && branchPurpose != "existing" && branchPurpose != "new-business" && branchPurpose != "new-branch") throw new ArgumentException("Elige cómo conectar esta sucursal.");
Transfers = transfers; BranchPurpose = branchPurpose;
// Alerts is stored as false when no report is chosen, even if the caller passed true.
Recovery = recovery; Cloud = cloud; Cuts = cuts; Daily = daily; Weekly = weekly; Alerts = Reports && alerts; Hour = hour;
}
        public static EmailServicesSetupDraft Read(ConfiguracionService config)
        {
            if (config.Get(ChoiceKey, "") != "configurar") return null;
            // A missing hour falls back to "8", which matches the value SaveServicesDraft writes
            // when there is no draft. Text that does not parse yields no draft.
            int hour; if (!int.TryParse(config.Get(HourKey, "8"), NumberStyles.Integer, CultureInfo.InvariantCulture, out hour)) return null;
            // An empty stored purpose is turned back into null, because SaveServicesDraft writes
            // "" for a missing purpose.
            try { return new EmailServicesSetupDraft(config.Get(EmailKey,""), config.Get(BranchKey,""), config.GetBool(RecoveryKey,false), config.GetBool(CloudKey,false), config.GetBool(CutsKey,false), config.GetBool(DailyKey,false), config.GetBool(WeeklyKey,false), config.GetBool(AlertsKey,false), hour, config.GetBool(TransfersKey,false), string.IsNullOrEmpty(config.Get(BranchPurposeKey,"")) ? null : config.Get(BranchPurposeKey,"")); }
            catch (ArgumentException) { return null; }
        }
    }
}
