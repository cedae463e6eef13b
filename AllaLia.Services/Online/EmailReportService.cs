using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AllaLia.Core.Interfaces;
using AllaLia.Core.Models;
using Dapper;
using Kodomo.Access.Reports;

namespace AllaLia.Services
{
    /// <summary>Cliente del servicio de informes: cada petición va firmada con la identidad de este equipo.</summary>
    public sealed class EmailReportClient : ClienteServicio
    {
        public EmailReportClient(string baseUrl) : base(baseUrl) { }
        internal Task Registrar(SignedRequest registro) => Enviar<object>("clientes", registro);
        internal Task Mandar(SignedRequest informe) => Enviar<object>("envios", informe);
    }

    public static class EmailReportLocation
    {
        /// <summary>False para rutas UNC y unidades de red: ahí la base la comparten varias computadoras.</summary>
        public static bool IsLocalData(string dataDirectory)
        {
            if (dataDirectory.StartsWith(@"\\") || dataDirectory.StartsWith("//")) return false;
            try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dataDirectory))).DriveType != DriveType.Network; }
            catch (ArgumentException) { return true; }
        }
    }

    // Lo que el servicio registra y lo que "envía por correo" (JSON dentro de SignedRequest.Payload).
    public sealed class RegistroInforme { public string Modulo { get; set; } public string Exponente { get; set; } public string Correo { get; set; } public string Sucursal { get; set; } public string SucursalId { get; set; } public string Negocio { get; set; } }
    public sealed class InformeCorreo { public string Tipo { get; set; } public string Periodo { get; set; } public string Asunto { get; set; } public string Cuerpo { get; set; } }

    /// <summary>
    /// Informes automáticos por correo (cortes, resumen diario y semanal, alertas de existencias). Solo
    /// los envía la computadora principal (PrimaryMachine) que tiene la identidad que firma. El contenido
    /// se calcula aquí con la base local; el historial guarda un renglón por tipo y periodo, con reintentos.
    /// </summary>
    public sealed class EmailReportService
    {
        const int MaxIntentos = 10;
        readonly IDbConnectionFactory factory;
        readonly ReportIdentity identity;
        readonly EmailReportClient client;
        readonly AppSession session;
        readonly string machine;
        int ocupado;

        public Action EnsureCloudPrimary { get; set; }
        public Action RetireIdentity { get; set; }
        public Action AfterVerified { get; set; }

        // sharedData no cambia nada aquí: con la base compartida solo envía la PrimaryMachine.
        public EmailReportService(IDbConnectionFactory factory, ReportIdentity identity, EmailReportClient client, AppSession session, string machineCode, bool sharedData)
        {
            this.factory = factory; this.identity = identity; this.client = client; this.session = session; machine = machineCode;
        }

        public EmailReportSettings Settings()
        {
            using (var cn = factory.CreateOpenConnection())
                return cn.QueryFirstOrDefault<EmailReportSettings>("SELECT * FROM email_report_settings WHERE id = 1") ?? new EmailReportSettings();
        }

        /// <summary>Guarda solo las preferencias (qué y a qué hora); el correo y el emisor se fijan en EnableAsync.</summary>
        public void Save(EmailReportSettings s)
        {
            if (!session.TienePermiso(Permisos.ConfiguracionEditar)) throw new InvalidOperationException("Tu usuario no puede cambiar los informes por correo.");
            if (s.Hour < 0 || s.Hour > 23) throw new ArgumentException("Elige una hora de envío de 0 a 23.");
            if (s.Enabled && string.IsNullOrEmpty(Settings().ClientId)) throw new InvalidOperationException("Verifica tu correo en Cuenta y servicios para activar los informes.");
            // Al reactivarlos no se mandan los cortes hechos mientras estaban apagados.
            using (var cn = factory.CreateOpenConnection())
                cn.Execute(@"INSERT INTO email_report_settings(id, enabled, cuts, daily, weekly, alerts, hour) VALUES(1, @Enabled, @Cuts, @Daily, @Weekly, @Alerts, @Hour)
                    ON CONFLICT(id) DO UPDATE SET last_cut = CASE WHEN enabled = 0 AND excluded.enabled = 1 THEN (SELECT COALESCE(MAX(id), 0) FROM cortes_caja) ELSE last_cut END,
                    enabled = excluded.enabled, cuts = excluded.cuts, daily = excluded.daily, weekly = excluded.weekly, alerts = excluded.alerts, hour = excluded.hour", s);
        }

        /// <summary>
        /// Hace de este equipo el emisor de informes para el correo ya verificado: crea la identidad, la
        /// registra en el servicio y guarda las preferencias. nube es la sucursal en la nube, si la hay.
        /// </summary>
        public async Task EnableAsync(string email, string branch, bool cuts, bool daily, bool weekly, bool alerts, int hour, CloudBranch nube)
        {
            // Las mismas reglas del borrador: correo normalizado y sucursal de 1 a 100 caracteres.
            var datos = new EmailReportSetupDraft(email, branch);
            if (hour < 0 || hour > 23) throw new ArgumentException("Elige una hora de envío de 0 a 23.");
            if (!cuts && !daily && !weekly && !alerts) throw new ArgumentException("Elige al menos un informe.");
            EnsureCloudPrimary?.Invoke();
            identity.Create();
            await client.Registrar(identity.Sign("registro", new RegistroInforme { Modulo = identity.Modulus, Exponente = identity.Exponent,
                Correo = datos.Email, Sucursal = datos.Branch, SucursalId = nube?.Id, Negocio = nube?.Business })).ConfigureAwait(false);
            var s = Settings();
            s.Enabled = true; s.ClientId = identity.ClientId; s.PrimaryMachine = machine; s.Email = datos.Email; s.Branch = datos.Branch;
            s.BranchId = nube?.Id; s.DatabaseId = nube?.DatabaseId; s.Business = nube?.Business;
            s.Cuts = cuts; s.Daily = daily; s.Weekly = weekly; s.Alerts = alerts; s.Hour = hour;
            using (var cn = factory.CreateOpenConnection())
            {
                // Solo los cortes que se hagan desde ahora.
                s.LastCut = Math.Max(s.LastCut, cn.ExecuteScalar<int?>("SELECT MAX(id) FROM cortes_caja") ?? 0);
                cn.Execute(@"INSERT OR REPLACE INTO email_report_settings(id, enabled, client_id, branch_id, database_id, business, branch, email, primary_machine,
                    cuts, daily, weekly, alerts, hour, last_day, last_cut, last_week) VALUES(1, @Enabled, @ClientId, @BranchId, @DatabaseId, @Business, @Branch,
                    @Email, @PrimaryMachine, @Cuts, @Daily, @Weekly, @Alerts, @Hour, @LastDay, @LastCut, @LastWeek)", s);
            }
            AfterVerified?.Invoke();
        }

        /// <summary>Prueba firmada de que este equipo es el emisor de informes; null si no tiene identidad.</summary>
        public SignedRequest CloudProof(string purpose) => identity.Exists ? identity.Sign(purpose, machine) : null;

        /// <summary>Otro equipo pasó a ser el principal de la sucursal: el emisor de informes se va con él.</summary>
        public void RetireForCloudTransfer()
        {
            using (var cn = factory.CreateOpenConnection())
                cn.Execute("UPDATE email_report_settings SET primary_machine = NULL WHERE id = 1 AND primary_machine = @machine", new { machine });
            (RetireIdentity ?? identity.Retire)();
        }

        /// <summary>Cada 30 s en el thread pool; una vuelta a la vez. Los errores se reintentan en vueltas siguientes.</summary>
        public void Tick(DateTime now)
        {
            if (Interlocked.Exchange(ref ocupado, 1) == 1) return;
            try
            {
                var s = Settings();
                if (!s.Enabled || s.PrimaryMachine != machine || !identity.Exists) return;
                Programar(s, now);
                EmailReportHistory[] pendientes;
                // Espera attempts² minutos entre intentos.
                using (var cn = factory.CreateOpenConnection())
                    pendientes = cn.Query<EmailReportHistory>(@"SELECT * FROM email_report_history WHERE state <> 'sent' AND attempts < @MaxIntentos
                        AND (last_try IS NULL OR julianday(@now) - julianday(last_try) >= attempts * attempts / 1440.0) ORDER BY rowid", new { MaxIntentos, now }).ToArray();
                foreach (var h in pendientes) Mandar(h, s, now);
            }
            catch (Exception) { }
            finally { Volatile.Write(ref ocupado, 0); }
        }

        // Pone en el historial lo que toca mandar y avanza LastCut/LastDay/LastWeek en la misma transacción.
        void Programar(EmailReportSettings s, DateTime now)
        {
            string ayer = Dia(now.Date.AddDays(-1)), semana = Dia(now.Date.AddDays(-7 - ((int)now.DayOfWeek + 6) % 7));
            bool esHora = now.Hour >= s.Hour;
            using (var cn = factory.CreateOpenConnection())
            using (var tx = cn.BeginTransaction())
            {
                void Encolar(string kind, string period) =>
                    cn.Execute("INSERT OR IGNORE INTO email_report_history(id, kind, period, state, attempts) VALUES(@id, @kind, @period, 'pending', 0)",
                        new { id = kind + ":" + period, kind, period }, tx);
                var cortes = cn.Query<int>("SELECT id FROM cortes_caja WHERE id > @LastCut ORDER BY id", s, tx).AsList();
                if (s.Cuts) foreach (var id in cortes) Encolar("corte", id.ToString(CultureInfo.InvariantCulture));
                if (cortes.Count > 0) s.LastCut = cortes.Last();
                if (s.Daily && esHora && string.CompareOrdinal(s.LastDay ?? "", ayer) < 0) { Encolar("diario", ayer); s.LastDay = ayer; }
                if (s.Weekly && esHora && string.CompareOrdinal(s.LastWeek ?? "", semana) < 0) { Encolar("semanal", semana); s.LastWeek = semana; }
                if (s.Alerts && esHora && cn.ExecuteScalar<int>("SELECT COUNT(*) FROM productos WHERE " + BajoMinimo, null, tx) > 0) Encolar("alertas", Dia(now));
                cn.Execute("UPDATE email_report_settings SET last_cut = @LastCut, last_day = @LastDay, last_week = @LastWeek WHERE id = 1", s, tx);
                tx.Commit();
            }
        }

        void Mandar(EmailReportHistory h, EmailReportSettings s, DateTime now)
        {
            string error = null;
            try
            {
                string asunto, cuerpo;
                using (var cn = factory.CreateOpenConnection()) Contenido(cn, h, s.Branch, out asunto, out cuerpo);
                client.Mandar(identity.Sign("informe", new InformeCorreo { Tipo = h.Kind, Periodo = h.Period, Asunto = asunto, Cuerpo = cuerpo })).GetAwaiter().GetResult();
            }
            catch (Exception ex) { error = ex.Message; }
            using (var cn = factory.CreateOpenConnection())
                cn.Execute("UPDATE email_report_history SET state = @state, attempts = attempts + 1, last_error = @error, last_try = @now WHERE id = @Id",
                    new { state = error == null ? "sent" : "failed", error, now, h.Id });
        }

        const string BajoMinimo = "activo = 1 AND CAST(stock_minimo AS REAL) > 0 AND CAST(existencia AS REAL) <= CAST(stock_minimo AS REAL)";

        // Texto del informe: un renglón por fila, "Columna: valor" separados por " · ".
        static void Contenido(IDbConnection cn, EmailReportHistory h, string sucursal, out string asunto, out string cuerpo)
        {
            if (h.Kind == "corte")
            {
                asunto = "Corte de caja #" + h.Period + " · " + sucursal;
                cuerpo = Filas(cn, @"SELECT k.fecha AS ""Fecha"", u.nombre AS ""Usuario"", k.numero_ventas AS ""Ventas"", k.total_ventas AS ""Total vendido"",
                    k.total_efectivo AS ""Efectivo"", k.total_tarjeta AS ""Tarjeta"", k.total_transferencia AS ""Transferencia"", k.efectivo_esperado AS ""Efectivo esperado"",
                    k.efectivo_real AS ""Efectivo contado"", k.diferencia AS ""Diferencia"", k.notas AS ""Notas""
                    FROM cortes_caja k LEFT JOIN usuarios u ON u.id = k.usuario_id WHERE k.id = @id", new { id = int.Parse(h.Period, CultureInfo.InvariantCulture) });
                return;
            }
            if (h.Kind == "alertas")
            {
                asunto = "Productos bajo el mínimo · " + sucursal;
                cuerpo = Filas(cn, @"SELECT nombre AS ""Producto"", existencia AS ""Existencia"", stock_minimo AS ""Mínimo"" FROM productos WHERE " + BajoMinimo + " ORDER BY nombre LIMIT 200", null);
                return;
            }
            var desde = DateTime.ParseExact(h.Period, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            var hasta = desde.AddDays(h.Kind == "semanal" ? 7 : 1).AddTicks(-1);
            asunto = (h.Kind == "semanal" ? "Resumen semanal del " + h.Period + " al " + Dia(hasta) : "Resumen del " + h.Period) + " · " + sucursal;
            cuerpo = Filas(cn, @"SELECT COUNT(*) AS ""Ventas"", printf('%.2f', COALESCE(SUM(CAST(total AS REAL)), 0)) AS ""Total vendido"",
                printf('%.2f', COALESCE(SUM(CAST(descuento AS REAL)), 0)) AS ""Descuentos"",
                (SELECT COUNT(*) FROM ventas WHERE estado = 'cancelada' AND fecha BETWEEN @desde AND @hasta) AS ""Canceladas"",
                (SELECT COUNT(*) FROM cortes_caja WHERE fecha BETWEEN @desde AND @hasta) AS ""Cortes"",
                (SELECT printf('%.2f', COALESCE(SUM(CAST(diferencia AS REAL)), 0)) FROM cortes_caja WHERE fecha BETWEEN @desde AND @hasta) AS ""Diferencia en cortes""
                FROM ventas WHERE estado = 'completada' AND fecha BETWEEN @desde AND @hasta", new { desde, hasta });
        }

        static string Filas(IDbConnection cn, string sql, object p)
        {
            var sb = new StringBuilder();
            using (var r = cn.ExecuteReader(sql, p))
                while (r.Read())
                    sb.AppendLine(string.Join(" · ", Enumerable.Range(0, r.FieldCount).Select(i => r.GetName(i) + ": " + Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture))));
            return sb.Length == 0 ? "Sin datos." : sb.ToString();
        }

        static string Dia(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}
