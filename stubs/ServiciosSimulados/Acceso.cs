// Stand-in for the access server: e-mail verification by link, signed grants, notices to the owner.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using Kodomo.Access;

namespace AllaLia.Simulado
{
    public sealed partial class ServidorSimulado
    {
        sealed class SolicitudAcceso { public string Email, Machine, Purpose, KeyId, CodeHash; public DateTime Vence; public int Fallos; public bool Usada; }
        sealed class AutoridadAcceso { public string Owner; public DateTime Vence; }

        readonly Dictionary<string, SolicitudAcceso> solicitudesAcceso = new Dictionary<string, SolicitudAcceso>();
        readonly Dictionary<string, string> cuentasAcceso = new Dictionary<string, string>(); // correo -> dueño
        readonly Dictionary<string, AutoridadAcceso> autoridades = new Dictionary<string, AutoridadAcceso>(); // hash del token
        readonly HashSet<string> avisosAcceso = new HashSet<string>();

        // Los cuerpos: mismos nombres que los de AllaLia.Services.EmailAccessClient.
        public sealed class AccesoInicio { public string Email { get; set; } public string Machine { get; set; } public string Purpose { get; set; } public string KeyId { get; set; } }
        public sealed class AccesoInicioRespuesta { public string RequestId { get; set; } public string MaskedEmail { get; set; } }
        public sealed class AccesoConfirmacion { public string RequestId { get; set; } public string Code { get; set; } public string Machine { get; set; } }
        public sealed class AccesoPermiso
        {
            public string KeyId { get; set; } public string OwnerId { get; set; } public string Email { get; set; } public string MaskedEmail { get; set; }
            public string Authority { get; set; } public string Machine { get; set; } public string Purpose { get; set; } public string RequestId { get; set; }
            public string ExpiresUtc { get; set; } public string Signature { get; set; }
        }
        public sealed class AccesoAviso { public string Id { get; set; } public string OwnerId { get; set; } public string Authority { get; set; } public string Subject { get; set; } public string Text { get; set; } }

        /// <summary>For the other stand-in services: true while the authority token was issued to that owner and has not expired.</summary>
        bool AutoridadValida(string propietario, string autoridad) =>
            autoridad != null && autoridades.TryGetValue(AccessTokens.Hash(autoridad), out var a) && a.Owner == propietario && a.Vence > DateTime.UtcNow;

        /// <summary>The verified e-mail of an owner, or null.</summary>
        string CorreoDe(string propietario) { foreach (var c in cuentasAcceso) if (c.Value == propietario) return c.Key; return null; }

        Respuesta Acceso(Solicitud s)
        {
            if (s.Metodo != "POST") return Respuesta.Error(405, "Método no permitido.");
            switch (s.Ruta)
            {
                case "verificaciones":
                {
                    var r = s.Leer<AccesoInicio>();
                    string email = (r.Email ?? "").Trim().ToLowerInvariant();
                    if (email.IndexOf('@') <= 0 || string.IsNullOrEmpty(r.Machine) || string.IsNullOrEmpty(r.KeyId)) return Respuesta.Error(400, "Faltan datos de la solicitud.");
                    if (r.Purpose != "cuenta" && r.Purpose != "recuperacion") return Respuesta.Error(400, "Propósito desconocido.");
                    if (r.Purpose == "recuperacion" && !cuentasAcceso.ContainsKey(email)) return Respuesta.Error(404, "No hay una cuenta verificada con ese correo.");
                    string id = Guid.NewGuid().ToString("N"), codigo = TokenAcceso();
                    solicitudesAcceso[id] = new SolicitudAcceso { Email = email, Machine = r.Machine, Purpose = r.Purpose, KeyId = r.KeyId, CodeHash = AccessTokens.Hash(codigo), Vence = DateTime.UtcNow.AddMinutes(30) };
                    EnviarCorreo(email, r.Purpose == "cuenta" ? "Confirma tu correo en AllaLia" : "Recupera el acceso a AllaLia",
                        "Abre este enlace en el equipo " + r.Machine + " (vence en 30 minutos):\r\nrenveren-acceso://confirmar?solicitud=" + id + "&codigo=" + codigo);
                    return Respuesta.Ok(new AccesoInicioRespuesta { RequestId = id, MaskedEmail = MascaraCorreo(email) });
                }
                case "verificaciones/confirmar":
                {
                    var r = s.Leer<AccesoConfirmacion>();
                    if (r.RequestId == null || !solicitudesAcceso.TryGetValue(r.RequestId, out var p)) return Respuesta.Error(404, "El enlace no es válido.");
                    if (p.Usada) return Respuesta.Error(409, "Este enlace ya se usó. Pide uno nuevo.");
                    if (p.Vence <= DateTime.UtcNow || p.Fallos >= 5) return Respuesta.Error(410, "El enlace venció. Pide uno nuevo.");
                    if (p.Machine != r.Machine) return Respuesta.Error(403, "El enlace se pidió desde otro equipo. Ábrelo en ese equipo.");
                    if (AccessTokens.Hash(r.Code ?? "") != p.CodeHash) { p.Fallos++; return Respuesta.Error(403, "El código del enlace no coincide."); }
                    p.Usada = true;
                    if (!cuentasAcceso.TryGetValue(p.Email, out var dueno)) cuentasAcceso[p.Email] = dueno = Guid.NewGuid().ToString("N");
                    string autoridad = TokenAcceso();
                    var vence = DateTime.UtcNow.AddDays(30);
                    autoridades[AccessTokens.Hash(autoridad)] = new AutoridadAcceso { Owner = dueno, Vence = vence };
                    var g = new AccesoPermiso { KeyId = p.KeyId, OwnerId = dueno, Email = p.Email, MaskedEmail = MascaraCorreo(p.Email), Authority = autoridad, Machine = p.Machine,
                        Purpose = p.Purpose, RequestId = r.RequestId, ExpiresUtc = vence.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) };
                    g.Signature = Firmar(string.Join("\n", g.KeyId, g.OwnerId, g.Email, g.MaskedEmail, g.Authority, g.Machine, g.Purpose, g.RequestId, g.ExpiresUtc));
                    return Respuesta.Ok(g);
                }
                case "avisos":
                {
                    var a = s.Leer<AccesoAviso>();
                    if (!AutoridadValida(a.OwnerId, a.Authority)) return Respuesta.Error(401, "Autorización no válida.");
                    // The same notice sent twice (a retry after a lost reply) is mailed once.
                    if (a.Id != null && avisosAcceso.Add(a.Id)) EnviarCorreo(CorreoDe(a.OwnerId), a.Subject ?? "Aviso de AllaLia", a.Text ?? "");
                    return Respuesta.Ok(null);
                }
                default: return Respuesta.Error(404, "Ruta desconocida.");
            }
        }

        static string TokenAcceso()
        {
            var b = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        static string MascaraCorreo(string email)
        {
            int at = email.IndexOf('@');
            return email.Substring(0, 1) + new string('*', Math.Max(1, at - 1)) + email.Substring(at);
        }
    }
}
