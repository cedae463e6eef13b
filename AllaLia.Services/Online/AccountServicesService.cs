using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using AllaLia.Core.Interfaces;

namespace AllaLia.Services
{
    /// <summary>Lo que el dueño elige activar. Mode: "existing", "new-business" o "new-branch" (ver CloudBackupService.BindAsync).</summary>
    public sealed class AccountServiceChoices
    {
        public bool Recovery { get; set; }
        public bool Reports { get; set; }
        public bool Cloud { get; set; }
        public bool Transfers { get; set; }
        public bool Cuts { get; set; } = true;
        public bool Daily { get; set; } = true;
        public bool Weekly { get; set; }
        public bool Alerts { get; set; } = true;
        public int Hour { get; set; } = 8;
        public string Mode { get; set; }
        /// <summary>Nombre del negocio nuevo, o id del negocio ("new-branch") o de la sucursal ("existing").</summary>
        public string Business { get; set; }
        /// <summary>Nombre de la sucursal, o su id con "existing".</summary>
        public string Branch { get; set; }
    }

    public sealed class AccountServicesState
    {
        /// <summary>El correo a verificar: el ya verificado o el del borrador del primer inicio.</summary>
        public string Email { get; set; }
        /// <summary>El correo verificado de la cuenta (enmascarado), o null.</summary>
        public string VerifiedMask { get; set; }
        /// <summary>El dueño confirmó el enlace en esta sesión: ya se pueden activar servicios.</summary>
        public bool Verified { get; set; }
        public bool Recovery { get; set; }
        public bool Reports { get; set; }
        /// <summary>El vínculo con la nube, o null.</summary>
        public CloudState Cloud { get; set; }
        /// <summary>Lo elegido en el primer inicio (o lo activo), para llenar la pantalla.</summary>
        public AccountServiceChoices Choices { get; set; }
    }

    /// <summary>Lo que usan las pantallas de cuenta: verificar el correo y activar los servicios.</summary>
    public interface IAccountServicesFlow
    {
        AccountServicesState State();
        /// <summary>Devuelve el correo enmascarado al que llegó el enlace.</summary>
        Task<string> StartVerificationAsync(string email);
        /// <summary>La solicitud y el código del enlace renveren-acceso://confirmar (AccessLink).</summary>
        Task ConfirmAsync(string requestId, string code);
        /// <summary>Las sucursales de la cuenta verificada, para "existing" y "new-branch".</summary>
        Task<List<CloudBranch>> BranchesAsync();
        Task EnableAsync(AccountServiceChoices choices);
    }

    public sealed class AccountServicesService : IAccountServicesFlow
    {
        readonly AppSession session;
        readonly ConfiguracionService config;
        readonly EmailAccessService acceso;
        readonly EmailReportService informes;
        readonly CloudBackupService nube;
        readonly Action<int, string> audit;
        readonly object gate = new object();
        Func<string, string, Task> enableTransfers;
        AccessGrant grant;
        long revision;

        public Action<string, string> AccountVerified { get; set; }

        public AccountServicesService(IDbConnectionFactory factory, AppSession session, AuthService auth, ConfiguracionService config,
            EmailAccessService acceso, EmailReportService informes, CloudBackupService nube, HttpMessageHandler handler, Action<int, string> audit)
        {
            this.session = session; this.config = config; this.acceso = acceso; this.informes = informes; this.nube = nube; this.audit = audit;
        }

        /// <summary>Cómo se activan los traspasos con el dueño y su autoridad.</summary>
        public void ConfigureTransfers(Func<string, string, Task> enable) { enableTransfers = enable; }

        public AccountServicesState State()
        {
            var servicios = EmailServicesSetupDraft.Read(config);
            var borrador = EmailReportSetupDraft.Read(config);
            var informe = informes.Settings();
            var cloud = nube.State();
            var choices = new AccountServiceChoices { Recovery = config.GetBool(EmailAccessService.RecuperacionKey, false), Reports = informe.Enabled,
                Cloud = cloud != null, Mode = "new-business", Business = config.NegocioNombre, Branch = cloud?.Branch?.Name ?? informe.Branch ?? borrador?.Branch };
            if (!string.IsNullOrEmpty(informe.ClientId)) { choices.Cuts = informe.Cuts; choices.Daily = informe.Daily; choices.Weekly = informe.Weekly; choices.Alerts = informe.Alerts; choices.Hour = informe.Hour; }
            if (servicios != null)
            {
                choices.Recovery |= servicios.Recovery; choices.Reports |= servicios.Reports; choices.Cloud |= servicios.Cloud; choices.Transfers = servicios.Transfers;
                choices.Cuts = servicios.Cuts; choices.Daily = servicios.Daily; choices.Weekly = servicios.Weekly; choices.Alerts = servicios.Alerts; choices.Hour = servicios.Hour;
                choices.Mode = servicios.BranchPurpose ?? choices.Mode; choices.Branch = choices.Branch ?? servicios.Branch;
            }
            else if (borrador != null) choices.Reports = true;
            return new AccountServicesState { Email = acceso.VerifiedEmail ?? servicios?.Email ?? borrador?.Email, VerifiedMask = acceso.MaskedEmail,
                Verified = Vigente() != null, Recovery = config.GetBool(EmailAccessService.RecuperacionKey, false), Reports = informe.Enabled, Cloud = cloud, Choices = choices };
        }

        public Task<string> StartVerificationAsync(string email) => acceso.StartVerificationAsync(email);

        public async Task ConfirmAsync(string requestId, string code)
        {
            var g = await acceso.ConfirmAsync(requestId, code).ConfigureAwait(false);
            lock (gate) { grant = g; revision = session.Revision; }
            Auditar("Correo del dueño verificado: " + g.MaskedEmail);
            AccountVerified?.Invoke(g.OwnerId, g.MaskedEmail);
        }

        public Task<List<CloudBranch>> BranchesAsync()
        {
            acceso.Autorizar();
            var g = Permiso();
            return nube.ListBranchesAsync(g.OwnerId, g.Authority);
        }

        /// <summary>
        /// En orden: recuperación, nube (los informes y los traspasos van sobre la sucursal vinculada),
        /// informes y traspasos. Si algo falla, lo ya activado queda y se puede reintentar.
        /// </summary>
        public async Task EnableAsync(AccountServiceChoices c)
        {
            acceso.Autorizar();
            var g = Permiso();
            if (c.Transfers) c.Cloud = true;
            if (!c.Recovery && !c.Reports && !c.Cloud) throw new ArgumentException("Elige al menos un servicio.");
            if (c.Transfers && enableTransfers == null) throw new InvalidOperationException("Los traspasos no están disponibles en este equipo.");
            var activados = new List<string>();
            if (c.Recovery)
            {
                config.Guardar(EmailAccessService.RecuperacionKey, "1");
                Auditar("Recuperación de contraseña por correo activada para " + g.MaskedEmail); activados.Add("recuperación de contraseña");
            }
            var cloud = nube.State();
            if (c.Cloud && cloud?.Branch == null)
            {
                cloud = await nube.BindAsync(g.OwnerId, g.Authority, c.Mode, c.Business, c.Branch).ConfigureAwait(false);
                Auditar("Sucursal " + cloud?.Branch?.Name + " vinculada a la cuenta " + g.MaskedEmail); activados.Add("respaldo en la nube");
            }
            else if (c.Cloud && cloud.AccountId != g.OwnerId) throw new InvalidOperationException("Esta base ya está vinculada a otra cuenta.");
            if (c.Reports)
            {
                await informes.EnableAsync(g.Email, cloud?.Branch?.Name ?? c.Branch, c.Cuts, c.Daily, c.Weekly, c.Alerts, c.Hour, cloud?.Branch).ConfigureAwait(false);
                Auditar("Informes por correo activados para " + g.MaskedEmail); activados.Add("informes por correo");
            }
            if (c.Transfers)
            {
                await enableTransfers(g.OwnerId, g.Authority).ConfigureAwait(false);
                Auditar("Traspasos entre sucursales activados"); activados.Add("traspasos entre sucursales");
            }
            // The first-run drafts are done: their Read gives null from now on.
            config.GuardarVarios(new Dictionary<string, string> { { EmailServicesSetupDraft.ChoiceKey, "completado" }, { EmailServicesSetupDraft.StateKey, "completado" },
                { EmailReportSetupDraft.ChoiceKey, "completado" }, { EmailReportSetupDraft.EmailKey, "" } });
            if (activados.Count > 0)
                acceso.Notify(g, "servicios-autorizados", "Servicios activados en AllaLia", "Se activó en este equipo: " + string.Join(", ", activados) + ".");
        }

        /// <summary>El permiso confirmado en esta misma sesión.</summary>
        AccessGrant Vigente() { lock (gate) return grant != null && revision == session.Revision ? grant : null; }

        AccessGrant Permiso() => Vigente() ?? throw new InvalidOperationException("Verifica el correo del dueño con el enlace antes de activar servicios.");

        void Auditar(string detalle) { var u = session.UsuarioActual; if (u != null) audit?.Invoke(u.Id, detalle); }
    }
}
