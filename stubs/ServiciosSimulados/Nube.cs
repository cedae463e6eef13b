// Stand-in for the cloud service: registry of accounts → businesses → branches → devices, one primary
// device per branch with its generation, and the database backups that the primary uploads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Kodomo.Access;
using Kodomo.Access.Reports;

namespace AllaLia.Simulado
{
    public sealed partial class ServidorSimulado
    {
        internal sealed class NegocioNube { public string Id, Cuenta, Nombre; }
        internal sealed class SucursalNube
        {
            public string Id, Nombre, BaseId, Principal, EmisorInformes;
            public int Generacion;
            public NegocioNube Negocio;
        }
        internal sealed class DispositivoNube { public string Id, Cuenta; public SucursalNube Sucursal; public bool EsPrincipal => Sucursal.Principal == Id; }

        public sealed class SolicitudVinculo { public string Account { get; set; } public string Authority { get; set; } public string Mode { get; set; } public string Business { get; set; } public string Branch { get; set; } }
        public sealed class VinculoNube
        {
            public string AccountId { get; set; } public string DeviceToken { get; set; } public string DeviceId { get; set; }
            public string BusinessId { get; set; } public string Business { get; set; } public string BranchId { get; set; } public string Branch { get; set; }
            public string DatabaseId { get; set; } public int Generation { get; set; } public bool IsPrimary { get; set; }
        }
        public sealed class SucursalListada { public string Id { get; set; } public string BusinessId { get; set; } public string Business { get; set; } public string Name { get; set; } public string DatabaseId { get; set; } public int Generation { get; set; } }
        public sealed class ReclamoPrincipal { public SignedRequest Proof { get; set; } }
        public sealed class RespaldoNube { public int Generation { get; set; } public string Data { get; set; } }

        readonly Dictionary<string, NegocioNube> negociosNube = new Dictionary<string, NegocioNube>();
        readonly Dictionary<string, SucursalNube> sucursalesNube = new Dictionary<string, SucursalNube>();
        /// <summary>Devices by the hash of their token (the token itself is not kept).</summary>
        readonly Dictionary<string, DispositivoNube> dispositivosNube = new Dictionary<string, DispositivoNube>();

        /// <summary>Where uploaded backups land: respaldos-nube/&lt;branch id&gt;/*.db.gz beside the mail folder.</summary>
        public string CarpetaRespaldos => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(CarpetaCorreo).TrimEnd(Path.DirectorySeparatorChar)), "respaldos-nube");

        /// <summary>The device that holds this bearer token (null if unknown); its Sucursal and Sucursal.Negocio follow.</summary>
        internal DispositivoNube DispositivoPorToken(string token) =>
            token != null && dispositivosNube.TryGetValue(AccessTokens.Hash(token), out var d) ? d : null;

        /// <summary>Every branch of a business.</summary>
        internal IEnumerable<SucursalNube> SucursalesDe(NegocioNube negocio) => sucursalesNube.Values.Where(b => b.Negocio == negocio);

        static string NuevoId() => Guid.NewGuid().ToString("N");

        Respuesta Nube(Solicitud s)
        {
            if (s.Ruta == "sucursales" || s.Ruta == "dispositivos")
            {
                var q = s.Leer<SolicitudVinculo>();
                if (!AutoridadValida(q.Account, q.Authority)) return Respuesta.Error(403, "La autorización del dueño no es válida. Verifica tu correo de nuevo.");
                if (s.Ruta == "sucursales")
                    return Respuesta.Ok(sucursalesNube.Values.Where(b => b.Negocio.Cuenta == q.Account).Select(b => new SucursalListada
                        { Id = b.Id, BusinessId = b.Negocio.Id, Business = b.Negocio.Nombre, Name = b.Nombre, DatabaseId = b.BaseId, Generation = b.Generacion }).ToList());
                return Vincular(q);
            }
            var d = DispositivoPorToken(s.Token);
            if (d == null) return Respuesta.Error(401, "Este equipo ya no está vinculado. Vincúlalo de nuevo desde Cuenta y servicios.");
            var suc = d.Sucursal;
            switch (s.Ruta)
            {
                case "estado": return Respuesta.Ok(Vinculo(d, null));
                case "primario":
                    var proof = s.Leer<ReclamoPrincipal>().Proof;
                    // The proof links the branch to the report sender that signed it.
                    if (proof != null)
                    {
                        if (proof.Operation != "primario" || proof.ClientId == null || !emisores.TryGetValue(proof.ClientId, out var e) || !FirmaValida(proof, e.Modulo, e.Exponente))
                            return Respuesta.Error(403, "La prueba del emisor de informes no es válida.");
                        suc.EmisorInformes = proof.ClientId;
                    }
                    if (!d.EsPrincipal) { suc.Principal = d.Id; suc.Generacion++; }
                    return Respuesta.Ok(Vinculo(d, null));
                case "respaldos":
                    var r = s.Leer<RespaldoNube>();
                    if (!d.EsPrincipal || r.Generation != suc.Generacion) return Respuesta.Error(409, "Este equipo ya no es el principal de la sucursal.");
                    string carpeta = Path.Combine(CarpetaRespaldos, suc.Id);
                    Directory.CreateDirectory(carpeta);
                    File.WriteAllBytes(Path.Combine(carpeta, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-g" + r.Generation + ".db.gz"), Convert.FromBase64String(r.Data));
                    return Respuesta.Ok(null);
            }
            return Respuesta.Error(404, "Ruta desconocida.");
        }

        Respuesta Vincular(SolicitudVinculo q)
        {
            NegocioNube n;
            SucursalNube b;
            if (q.Mode == "existing")
            {
                if (!sucursalesNube.TryGetValue(q.Branch ?? "", out b) || b.Negocio.Cuenta != q.Account) return Respuesta.Error(404, "La sucursal no existe en tu cuenta.");
            }
            else
            {
                if (q.Mode == "new-business") negociosNube.Add((n = new NegocioNube { Id = NuevoId(), Cuenta = q.Account, Nombre = q.Business }).Id, n);
                else if (q.Mode != "new-branch" || !negociosNube.TryGetValue(q.Business ?? "", out n) || n.Cuenta != q.Account) return Respuesta.Error(404, "El negocio no existe en tu cuenta.");
                if (string.IsNullOrWhiteSpace(q.Branch) || SucursalesDe(n).Any(x => string.Equals(x.Nombre, q.Branch, StringComparison.OrdinalIgnoreCase)))
                    return Respuesta.Error(409, "Ya existe una sucursal con ese nombre en el negocio.");
                sucursalesNube.Add((b = new SucursalNube { Id = NuevoId(), Nombre = q.Branch, BaseId = NuevoId(), Negocio = n }).Id, b);
            }
            var d = new DispositivoNube { Id = NuevoId(), Cuenta = q.Account, Sucursal = b };
            string token = TokenAcceso();
            dispositivosNube.Add(AccessTokens.Hash(token), d);
            // A branch without a primary takes its first device.
            if (b.Principal == null) { b.Principal = d.Id; b.Generacion++; }
            return Respuesta.Ok(Vinculo(d, token));
        }

        static VinculoNube Vinculo(DispositivoNube d, string token) => new VinculoNube { AccountId = d.Cuenta, DeviceToken = token, DeviceId = d.Id,
            BusinessId = d.Sucursal.Negocio.Id, Business = d.Sucursal.Negocio.Nombre, BranchId = d.Sucursal.Id, Branch = d.Sucursal.Nombre,
            DatabaseId = d.Sucursal.BaseId, Generation = d.Sucursal.Generacion, IsPrimary = d.EsPrincipal };
    }
}
