using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using AllaLia.Core.Interfaces;
using Dapper;
using Kodomo.Access.Reports;
using Microsoft.Data.Sqlite;

namespace AllaLia.Services
{
    public sealed class CloudBranch
    {
        public string Id { get; set; }
        public string BusinessId { get; set; }
        public string Business { get; set; }
        public string Name { get; set; }
        public string DatabaseId { get; set; }
        /// <summary>Sube cada vez que la sucursal cambia de equipo principal.</summary>
        public int Generation { get; set; }
    }

    public sealed class CloudState
    {
        public string AccountId { get; set; }
        public string DeviceId { get; set; }
        public string DeviceToken { get; set; }
        public CloudBranch Branch { get; set; }
    }

    /// <summary>
    /// Enlace de esta instalación con la cuenta del dueño en la nube (negocio, sucursal y equipo, fila
    /// cloud_binding) y respaldo diario de la base, que sube solo el equipo principal de la sucursal.
    /// </summary>
    public sealed class CloudBackupService
    {
        // Lo que va y viene del servicio (públicos para DataContractJsonSerializer). Vinculo es también la fila de cloud_binding.
        public sealed class Vinculo
        {
            public string AccountId { get; set; }
            public string DeviceToken { get; set; }
            public string DeviceId { get; set; }
            public string BusinessId { get; set; }
            public string Business { get; set; }
            public string BranchId { get; set; }
            public string Branch { get; set; }
            public string DatabaseId { get; set; }
            public int Generation { get; set; }
            public bool IsPrimary { get; set; }
            public DateTime? LastBackup { get; set; }
        }
        public sealed class SolicitudVinculo
        {
            public string Account { get; set; }
            public string Authority { get; set; }
            public string Mode { get; set; }
            public string Business { get; set; }
            public string Branch { get; set; }
            public string Version { get; set; }
        }
        public sealed class Reclamo { public SignedRequest Proof { get; set; } }
        public sealed class Respaldo { public int Generation { get; set; } public string Version { get; set; } public string Data { get; set; } }
        sealed class Cliente : ClienteServicio
        {
            public Cliente() : base("https://servicios-pos.example/lavado-local-respaldos/api/v1/") { }
            public Task<T> Llamar<T>(string ruta, object cuerpo, string token = null) => Enviar<T>(ruta, cuerpo, token);
        }

        readonly IDbConnectionFactory factory;
        readonly string dataDirectory, appVersion;
        readonly bool localData;
        readonly Cliente client = new Cliente();
        int ocupado;

        public Func<string, SignedRequest> ReportProof { get; set; }
        public Action AfterPrimaryReplacement { get; set; }

        public CloudBackupService(IDbConnectionFactory factory, string dataDirectory, string appVersion, bool localData)
        {
            this.factory = factory; this.dataDirectory = dataDirectory; this.appVersion = appVersion; this.localData = localData;
        }

        Vinculo Fila()
        {
            using (var cn = factory.CreateOpenConnection())
                return cn.QueryFirstOrDefault<Vinculo>("SELECT * FROM cloud_binding WHERE id = 1 AND device_token IS NOT NULL");
        }

        /// <summary>El id de la cuenta del dueño a la que está vinculada esta instalación, o null.</summary>
        public string BoundAccount => Fila()?.AccountId;
        public bool IsPrimary => Fila()?.IsPrimary == true;

        public CloudState State()
        {
            var v = Fila();
            return v == null ? null : new CloudState { AccountId = v.AccountId, DeviceId = v.DeviceId, DeviceToken = v.DeviceToken,
                Branch = v.BranchId == null ? null : new CloudBranch { Id = v.BranchId, BusinessId = v.BusinessId, Business = v.Business,
                    Name = v.Branch, DatabaseId = v.DatabaseId, Generation = v.Generation } };
        }

        /// <summary>Las sucursales de los negocios del dueño, para conectar este equipo a una existente.</summary>
        public Task<List<CloudBranch>> ListBranchesAsync(string owner, string authority) =>
            client.Llamar<List<CloudBranch>>("sucursales", new SolicitudVinculo { Account = owner, Authority = authority });

        /// <summary>
        /// Registra este equipo en la cuenta del dueño. mode "existing": business y branch son los ids de
        /// la sucursal; "new-business": nombres del negocio y la sucursal; "new-branch": id del negocio y
        /// nombre de la sucursal nueva. Una sucursal nueva queda con este equipo como principal.
        /// </summary>
        public async Task<CloudState> BindAsync(string owner, string authority, string mode, string business, string branch)
        {
            if (mode != "existing" && mode != "new-business" && mode != "new-branch") throw new ArgumentException("Elige cómo conectar esta sucursal.");
            business = (business ?? "").Trim(); branch = (branch ?? "").Trim();
            if (business.Length == 0 || branch.Length == 0 || business.Length > 150 || branch.Length > 100)
                throw new ArgumentException(mode == "existing" ? "Elige la sucursal." : "Escribe el nombre del negocio y el de la sucursal (máximo 100 caracteres).");
            var v = await client.Llamar<Vinculo>("dispositivos", new SolicitudVinculo { Account = owner, Authority = authority, Mode = mode,
                Business = business, Branch = branch, Version = appVersion }).ConfigureAwait(false);
            using (var cn = factory.CreateOpenConnection())
                cn.Execute(@"INSERT OR REPLACE INTO cloud_binding(id, account_id, device_token, device_id, business_id, business, branch_id, branch, database_id, generation, is_primary)
                    VALUES(1, @AccountId, @DeviceToken, @DeviceId, @BusinessId, @Business, @BranchId, @Branch, @DatabaseId, @Generation, @IsPrimary)", v);
            return State();
        }

        /// <summary>
        /// Hace de este equipo el principal de su sucursal (el que envía informes y sube respaldos), con
        /// la prueba del emisor de informes si la hay. Sin vínculo no hace nada.
        /// </summary>
        public void EnsureReportPrimary()
        {
            var v = Fila();
            if (v == null) return;
            var r = client.Llamar<Vinculo>("primario", new Reclamo { Proof = ReportProof?.Invoke("primario") }, v.DeviceToken).GetAwaiter().GetResult();
            Actualizar(r);
        }

        void Actualizar(Vinculo r)
        {
            using (var cn = factory.CreateOpenConnection())
                cn.Execute("UPDATE cloud_binding SET generation = @Generation, is_primary = @IsPrimary WHERE id = 1", r);
        }

        /// <summary>
        /// Cada 30 s, una vuelta a la vez: si otro equipo tomó la sucursal deja de ser principal; si es
        /// principal con la base local y el último respaldo tiene más de un día, sube uno.
        /// </summary>
        public void Tick()
        {
            if (Interlocked.Exchange(ref ocupado, 1) == 1) return;
            try
            {
                var v = Fila();
                if (v == null) return;
                var r = client.Llamar<Vinculo>("estado", null, v.DeviceToken).GetAwaiter().GetResult();
                Actualizar(r);
                if (v.IsPrimary && (!r.IsPrimary || r.Generation > v.Generation)) { AfterPrimaryReplacement?.Invoke(); return; }
                if (r.IsPrimary && localData && !(v.LastBackup > DateTime.Now.AddDays(-1))) Subir(r.Generation, v.DeviceToken);
            }
            catch (Exception) { }
            finally { Volatile.Write(ref ocupado, 0); }
        }

        // Copia consistente con la API de respaldo de SQLite, comprimida y en base64.
        void Subir(int generation, string token)
        {
            string temporal = Path.Combine(dataDirectory, "respaldo-nube.tmp");
            try
            {
                using (var origen = (SqliteConnection)factory.CreateOpenConnection())
                using (var destino = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = temporal, Pooling = false }.ToString()))
                {
                    destino.Open();
                    origen.BackupDatabase(destino);
                }
                var ms = new MemoryStream();
                using (var gz = new GZipStream(ms, CompressionLevel.Optimal))
                using (var f = File.OpenRead(temporal)) f.CopyTo(gz);
                client.Llamar<object>("respaldos", new Respaldo { Generation = generation, Version = appVersion, Data = Convert.ToBase64String(ms.ToArray()) }, token).GetAwaiter().GetResult();
                using (var cn = factory.CreateOpenConnection())
                    cn.Execute("UPDATE cloud_binding SET last_backup = @ahora WHERE id = 1", new { ahora = DateTime.Now });
            }
            finally { File.Delete(temporal); }
        }
    }
}
