using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AllaLia.Core.Interfaces;
using AllaLia.Core.Models;
using Dapper;

namespace AllaLia.Services
{
    /// <summary>
    /// Verificación del correo del dueño por enlace. El servidor firma cada permiso con su clave; aquí
    /// sólo se comprueba con la parte pública (o con ALLALIA_SERVICIOS_CLAVE si está definida).
    /// </summary>
    public sealed partial class EmailAccessService
    {
        public const string Cuenta = "cuenta", Recuperacion = "recuperacion";
        /// <summary>La cuenta verificada de esta base y si el dueño activó la recuperación por correo.</summary>
        public const string CorreoKey = "acceso.cuenta.correo", PropietarioKey = "acceso.cuenta.propietario",
            MascaraKey = "acceso.cuenta.mascara", RecuperacionKey = "acceso.recuperacion";

        readonly IDbConnectionFactory factory;
        readonly AuthService auth;
        readonly AppSession session;
        readonly ConfiguracionService config;
        readonly EmailAccessClient client;
        readonly string machine, modulus, exponent, keyId;
        int enviando;

        /// <summary>
        /// La última instancia creada. PasswordRecoveryService se crea antes y sin ella, y llega por
        /// aquí al servidor, al código de equipo y a la clave.
        /// </summary>
        internal static EmailAccessService Actual { get; private set; }

        public EmailAccessService(IDbConnectionFactory factory, AuthService auth, AppSession session, ConfiguracionService config,
            EmailAccessClient client, string machineCode, string modulusB64, string exponentB64, string keyId)
        {
            this.factory = factory; this.auth = auth; this.session = session; this.config = config; this.client = client;
            machine = machineCode; exponent = exponentB64; this.keyId = keyId;
            string clave = Environment.GetEnvironmentVariable("ALLALIA_SERVICIOS_CLAVE");
            modulus = string.IsNullOrWhiteSpace(clave) ? modulusB64 : clave.Trim();
            Actual = this;
        }

        public string VerifiedEmail => NoVacio(CorreoKey);
        public string OwnerId => NoVacio(PropietarioKey);
        public string MaskedEmail => NoVacio(MascaraKey);

        /// <summary>Manda el enlace al correo; devuelve el correo enmascarado para mostrarlo.</summary>
        public async Task<string> StartVerificationAsync(string email)
        {
            Autorizar();
            return (await StartAsync(email, Cuenta).ConfigureAwait(false)).MaskedEmail;
        }

        /// <summary>Con la solicitud y el código del enlace; guarda la cuenta verificada de esta base.</summary>
        public async Task<AccessGrant> ConfirmAsync(string requestId, string code)
        {
            Autorizar();
            var g = await ConfirmAsync(requestId, code, Cuenta).ConfigureAwait(false);
            config.GuardarVarios(new Dictionary<string, string> { { CorreoKey, g.Email }, { PropietarioKey, g.OwnerId }, { MascaraKey, g.MaskedEmail } });
            Notify(g, "cuenta-vinculada", "Correo verificado en AllaLia",
                "Se verificó este correo desde el equipo " + machine + ". Si no fuiste tú, cambia la contraseña del administrador.");
            return g;
        }

        /// <summary>Sólo quien puede editar la configuración vincula la cuenta; el permiso se lee de la base.</summary>
        internal void Autorizar()
        {
            var u = session.UsuarioActual;
            if (u == null || !auth.ObtenerPermisos(u.Id).Contains(Permisos.ConfiguracionEditar))
                throw new InvalidOperationException("Tu usuario no puede vincular la cuenta del negocio.");
        }

        internal async Task<AccessStartReply> StartAsync(string email, string purpose)
        {
            var r = await client.StartAsync(new AccessStartRequest { Email = NormalizeEmail(email), Machine = machine, Purpose = purpose, KeyId = keyId }).ConfigureAwait(false);
            if (!Guid.TryParseExact(r?.RequestId ?? "", "N", out _)) throw new InvalidOperationException("El servicio de acceso respondió algo inesperado. Intenta más tarde.");
            return r;
        }

        internal async Task<AccessGrant> ConfirmAsync(string requestId, string code, string purpose)
        {
            if (!Guid.TryParseExact(requestId ?? "", "N", out _) || code == null || code.Length != 43)
                throw new ArgumentException("El enlace de confirmación no es válido. Ábrelo tal como llegó a tu correo.");
            var g = await client.ConfirmAsync(new AccessConfirmRequest { RequestId = requestId, Code = code, Machine = machine }).ConfigureAwait(false);
            if (!Valido(g, requestId, purpose))
                throw new InvalidOperationException("La respuesta del servicio de acceso no viene firmada para este equipo. No se aplicó ningún cambio.");
            return g;
        }

        /// <summary>Firma, clave, equipo, propósito, solicitud y vigencia.</summary>
        bool Valido(AccessGrant g, string requestId, string purpose)
        {
            if (g?.Signature == null || g.KeyId != keyId || g.Machine != machine || g.Purpose != purpose || g.RequestId != requestId
                || string.IsNullOrEmpty(g.OwnerId) || string.IsNullOrEmpty(g.Authority) || string.IsNullOrEmpty(g.Email)
                || !DateTime.TryParseExact(g.ExpiresUtc, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var vence) || vence <= DateTime.UtcNow) return false;
            try
            {
                using (var rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false })
                {
                    rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(modulus), Exponent = Convert.FromBase64String(exponent) });
                    return rsa.VerifyData(Encoding.UTF8.GetBytes(g.Canonical()), Convert.FromBase64String(g.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (FormatException) { return false; }
            catch (CryptographicException) { return false; }
        }

        /// <summary>Deja un aviso para el correo del dueño en la cola; FlushNotifications lo envía.</summary>
        internal void Notify(AccessGrant g, string kind, string subject, string text)
        {
            var n = new AccessNotice { Id = Guid.NewGuid().ToString("N"), OwnerId = g.OwnerId, Authority = g.Authority, Subject = subject, Text = text };
            Ejecutar("INSERT INTO email_access_outbox(id, kind, payload, created) VALUES(@Id, @kind, @payload, @created)",
                new { n.Id, kind, payload = ClienteServicio.Json(n), created = DateTime.Now });
        }

        /// <summary>
        /// Corre en el hilo de la interfaz: el envío va al grupo de hilos y una ronda no empieza mientras
        /// otra sigue. Un aviso que falla queda detrás de los demás para la siguiente ronda.
        /// </summary>
        public void FlushNotifications()
        {
            if (Interlocked.CompareExchange(ref enviando, 1, 0) != 0) return;
            Task.Run(async () =>
            {
                try
                {
                    List<(string Id, string Payload)> filas;
                    using (var cn = factory.CreateOpenConnection())
                        filas = cn.Query<(string Id, string Payload)>("SELECT id, payload FROM email_access_outbox ORDER BY attempts, created LIMIT 20").AsList();
                    foreach (var f in filas)
                    {
                        try { await client.NotifyAsync(ClienteServicio.Leer<AccessNotice>(f.Payload)).ConfigureAwait(false); }
                        catch (Exception)
                        {
                            Ejecutar("UPDATE email_access_outbox SET attempts = attempts + 1 WHERE id = @Id", new { f.Id });
                            break;
                        }
                        Ejecutar("DELETE FROM email_access_outbox WHERE id = @Id", new { f.Id });
                    }
                }
                catch (Exception) { } // Sin red o sin base: la siguiente ronda reintenta.
                finally { Interlocked.Exchange(ref enviando, 0); }
            });
        }

        void Ejecutar(string sql, object parametros)
        {
            using (var cn = factory.CreateOpenConnection()) cn.Execute(sql, parametros);
        }

        string NoVacio(string clave) { string v = config.Get(clave, ""); return v.Length == 0 ? null : v; }
    }
}
