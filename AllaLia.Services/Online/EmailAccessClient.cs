using System.Threading.Tasks;

namespace AllaLia.Services
{
    /// <summary>Pide al servidor que mande al correo un enlace renveren-acceso://confirmar para este equipo.</summary>
    public sealed class AccessStartRequest
    {
        public string Email { get; set; }
        public string Machine { get; set; }
        /// <summary>"cuenta" o "recuperacion".</summary>
        public string Purpose { get; set; }
        /// <summary>La clave con la que este equipo comprueba la firma del permiso.</summary>
        public string KeyId { get; set; }
    }

    public sealed class AccessStartReply
    {
        public string RequestId { get; set; }
        public string MaskedEmail { get; set; }
    }

    public sealed class AccessConfirmRequest
    {
        public string RequestId { get; set; }
        public string Code { get; set; }
        public string Machine { get; set; }
    }

    /// <summary>Permiso firmado por el servidor al confirmar un enlace.</summary>
    public sealed class AccessGrant
    {
        public string KeyId { get; set; }
        public string OwnerId { get; set; }
        public string Email { get; set; }
        public string MaskedEmail { get; set; }
        public string Authority { get; set; }
        public string Machine { get; set; }
        public string Purpose { get; set; }
        public string RequestId { get; set; }
        /// <summary>yyyy-MM-ddTHH:mm:ssZ</summary>
        public string ExpiresUtc { get; set; }
        /// <summary>RSA-SHA256 (PKCS#1 v1.5, base64) de Canonical().</summary>
        public string Signature { get; set; }
        /// <summary>Lo firmado: un campo por línea, en este orden.</summary>
        public string Canonical() => string.Join("\n", KeyId, OwnerId, Email, MaskedEmail, Authority, Machine, Purpose, RequestId, ExpiresUtc);
    }

    /// <summary>Aviso al correo del dueño; Authority es la del permiso que lo originó.</summary>
    public sealed class AccessNotice
    {
        public string Id { get; set; }
        public string OwnerId { get; set; }
        public string Authority { get; set; }
        public string Subject { get; set; }
        public string Text { get; set; }
    }

    public sealed class EmailAccessClient : ClienteServicio
    {
        public EmailAccessClient(string baseUrl) : base(baseUrl) { }

        public Task<AccessStartReply> StartAsync(AccessStartRequest request) => Enviar<AccessStartReply>("verificaciones", request);
        public Task<AccessGrant> ConfirmAsync(AccessConfirmRequest request) => Enviar<AccessGrant>("verificaciones/confirmar", request);
        public Task NotifyAsync(AccessNotice notice) => Enviar<string>("avisos", notice);
    }
}
