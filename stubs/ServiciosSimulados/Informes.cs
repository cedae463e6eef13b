// Stand-in for the e-mail reports service: keeps each sender's public key and "mails" the reports it signs.
using System.Collections.Generic;
using Kodomo.Access.Reports;

namespace AllaLia.Simulado
{
    public sealed partial class ServidorSimulado
    {
        public sealed class RegistroInforme { public string Modulo { get; set; } public string Exponente { get; set; } public string Correo { get; set; } public string SucursalId { get; set; } }
        public sealed class InformeCorreo { public string Asunto { get; set; } public string Cuerpo { get; set; } }

        /// <summary>Senders by ClientId.</summary>
        readonly Dictionary<string, RegistroInforme> emisores = new Dictionary<string, RegistroInforme>();
        readonly HashSet<string> noncesUsados = new HashSet<string>();

        /// <summary>True when the request is signed by that key and its nonce was never seen.</summary>
        bool FirmaValida(SignedRequest r, string modulo, string exponente) =>
            r != null && ReportSigning.Verify(r, modulo, exponente) && r.Nonce != null && noncesUsados.Add(r.Nonce);

        Respuesta Informes(Solicitud s)
        {
            var r = s.Leer<SignedRequest>();
            if (s.Ruta == "clientes")
            {
                // The registration is signed with the key it registers (proof of possession).
                var reg = Leer<RegistroInforme>(r.Payload);
                if (r.Operation != "registro" || !FirmaValida(r, reg.Modulo, reg.Exponente)) return Respuesta.Error(403, "La firma del registro no es válida.");
                if (string.IsNullOrWhiteSpace(reg.Correo)) return Respuesta.Error(400, "Falta el correo.");
                emisores[r.ClientId] = reg;
                return Respuesta.Ok(null);
            }
            if (s.Ruta != "envios") return Respuesta.Error(404, "Ruta desconocida.");
            if (r.ClientId == null || !emisores.TryGetValue(r.ClientId, out var e) || r.Operation != "informe" || !FirmaValida(r, e.Modulo, e.Exponente))
                return Respuesta.Error(403, "Este equipo no está autorizado para enviar informes.");
            // When the branch's primary device linked another sender, this one no longer sends.
            if (e.SucursalId != null && sucursalesNube.TryGetValue(e.SucursalId, out var b) && b.EmisorInformes != null && b.EmisorInformes != r.ClientId)
                return Respuesta.Error(409, "Otro equipo envía ahora los informes de esta sucursal.");
            var informe = Leer<InformeCorreo>(r.Payload);
            EnviarCorreo(e.Correo, informe.Asunto, informe.Cuerpo);
            return Respuesta.Ok(null);
        }
    }
}
