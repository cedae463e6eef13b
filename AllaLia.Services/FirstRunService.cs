/*
 * Performs the one-time initial setup: it creates the first user and records the business data and
 * setup choices. Pendiente reports whether setup is still needed by checking that the usuarios
 * table is empty. Each public Completar overload funnels into CompletarCore. CompletarCore
 * validates the inputs, hashes the password, and then does every write inside one serializable
 * transaction. Because Commit is the last step, a failure at any point leaves none of the rows
 * saved. The stored keys are the ones EmailReportSetupDraft.Read and EmailServicesSetupDraft.Read
 * later consume.
 */
using System;
using System.Data;
using System.Globalization;
using AllaLia.Core.Interfaces;

namespace AllaLia.Services
{
    public sealed class FirstRunService
    {
        private readonly IDbConnectionFactory _factory;
        public FirstRunService(IDbConnectionFactory factory) { _factory = factory; }
        public bool Pendiente
        {
            get { using (var cn = _factory.CreateOpenConnection()) using (var q = cn.CreateCommand()) { q.CommandText = "SELECT COUNT(*) FROM usuarios"; return Convert.ToInt32(q.ExecuteScalar()) == 0; } }
        }
        /// <summary>
        /// This overload creates the account with no PIN, no email drafts and cloud marked as
        /// skipped.
        /// </summary>
        public void Completar(string nombre, string usuario, string password, string negocio, string direccion, string telefono) { Completar(nombre, usuario, password, negocio, direccion, telefono, null, false, null); }

        public void Completar(string nombre, string usuario, string password, string negocio, string direccion, string telefono, string pin)
        {
            // Unlike the core method, where a PIN is optional, this overload requires one.
            if (string.IsNullOrWhiteSpace(pin)) throw new ArgumentException("Escribe un PIN para esta cuenta.");
            AuthService.ValidarPinNuevo(pin);
            Completar(nombre, usuario, password, negocio, direccion, telefono, null, false, pin);
        }
        /// <summary>
        /// This overload saves the report draft, the cloud choice and an optional PIN. The services
        /// draft is passed as null, so its keys are written as "omitido".
        /// </summary>
        public void Completar(string nombre, string usuario, string password, string negocio, string direccion, string telefono, EmailReportSetupDraft informes, bool configurarNube, string pin = null) { CompletarCore(nombre,usuario,password,negocio,direccion,telefono,informes,configurarNube,null,pin); }

        /// <summary>
        /// This overload saves only the services draft. The report choice is recorded as "omitido"
        /// and no PIN is set.
        /// </summary>
        public void Completar(string nombre, string usuario, string password, string negocio, string direccion, string telefono, EmailServicesSetupDraft servicios) { CompletarCore(nombre,usuario,password,negocio,direccion,telefono,null,false,servicios,null); }

        private void CompletarCore(string nombre, string usuario, string password, string negocio, string direccion, string telefono, EmailReportSetupDraft informes, bool configurarNube, EmailServicesSetupDraft servicios, string pin)
        {
            if (string.IsNullOrWhiteSpace(nombre)||string.IsNullOrWhiteSpace(usuario)||string.IsNullOrWhiteSpace(negocio)) throw new ArgumentException("Completa tu nombre, usuario y nombre del negocio.");
            if (nombre.Length>120||usuario.Length>80||negocio.Length>150||direccion.Length>250||telefono.Length>30) throw new ArgumentException("Revisa la longitud de los datos capturados.");
            AuthService.ValidarPasswordNueva(password);
            if (!string.IsNullOrEmpty(pin))
                AuthService.ValidarPinNuevo(pin);
            // The hash is computed before the connection opens, which keeps this work outside the
            // transaction.
            string hash,salt; Security.PasswordHasher.CrearHash(password,out hash,out salt);
            using (var cn=_factory.CreateOpenConnection())
            using (var tx=cn.BeginTransaction(System.Data.IsolationLevel.Serializable))
            {
                using (var q=cn.CreateCommand())
                {
                    q.Transaction=tx;
                    q.CommandText="SELECT COUNT(*) FROM usuarios";
                    // The count is checked again inside the serializable transaction, so two
                    // setups running at once cannot both create a first user.
                    if (Convert.ToInt32(q.ExecuteScalar())!=0) throw new InvalidOperationException("Este sistema ya tiene usuarios. Inicia sesión con tu cuenta.");
                    // The first user is created with role 1 and marked active.
                    q.CommandText="INSERT INTO usuarios(nombre,usuario,password_hash,salt,pin_hash,rol_id,activo,fecha_creacion) VALUES(@nombre,@usuario,@hash,@salt,@pin,1,1,@fecha)";
                    // The PIN is stored only as its own self-contained hash, and a missing PIN
                    // becomes a database NULL through Add. The creation date uses the sortable "s"
                    // format, for example 2020-01-31T14:05:00, in local time.
                    Add(q,"@nombre",nombre.Trim()); Add(q,"@usuario",usuario.Trim()); Add(q,"@hash",hash); Add(q,"@salt",salt); Add(q,"@pin",string.IsNullOrEmpty(pin) ? null : Security.PasswordHasher.CrearHashAutocontenido(pin)); Add(q,"@fecha",DateTime.Now.ToString("s",CultureInfo.InvariantCulture)); q.ExecuteNonQuery();
                }
                Save(cn,tx,"negocio.nombre",negocio.Trim()); Save(cn,tx,"negocio.direccion",direccion.Trim()); Save(cn,tx,"negocio.telefono",telefono.Trim());
                Save(cn,tx,"inicio.informes.eleccion",informes==null?"omitido":"configurar");
                // Automatic backup is switched on for every new setup, regardless of what the user
                // chose.
                Save(cn,tx,"inicio.nube.eleccion",configurarNube?"configurar":"omitido"); Save(cn,tx,"respaldo.automatico","1");
                if (informes!=null) { Save(cn,tx,EmailReportSetupDraft.EmailKey,informes.Email); Save(cn,tx,EmailReportSetupDraft.BranchKey,informes.Branch); }
                // inicio.completado is written just before Commit, so it is never saved without
                // the rest of the setup.
                SaveServicesDraft(cn,tx,servicios); Save(cn,tx,"inicio.completado","1"); tx.Commit();
            }
        }
        /// <summary>
        /// Every services key is written even when there is no draft. A null draft stores
        /// "omitido", empty strings, "0" flags and hour 8, so no value from an earlier attempt
        /// survives.
        /// </summary>
        private static void SaveServicesDraft(IDbConnection c, IDbTransaction tx, EmailServicesSetupDraft draft)
        {
            Save(c,tx,EmailServicesSetupDraft.ChoiceKey,draft==null?"omitido":"configurar"); Save(c,tx,EmailServicesSetupDraft.StateKey,draft==null?"omitido":"pendiente");
            Save(c,tx,EmailServicesSetupDraft.EmailKey,draft==null?"":draft.Email); Save(c,tx,EmailServicesSetupDraft.BranchKey,draft==null?"":draft.Branch);
            Save(c,tx,EmailServicesSetupDraft.RecoveryKey,draft!=null&&draft.Recovery?"1":"0"); Save(c,tx,EmailServicesSetupDraft.TransfersKey,draft!=null&&draft.Transfers?"1":"0"); Save(c,tx,EmailServicesSetupDraft.BranchPurposeKey,draft==null?"":(draft.BranchPurpose??""));
            Save(c,tx,EmailServicesSetupDraft.CloudKey,draft!=null&&draft.Cloud?"1":"0"); Save(c,tx,EmailServicesSetupDraft.CutsKey,draft!=null&&draft.Cuts?"1":"0");
            Save(c,tx,EmailServicesSetupDraft.DailyKey,draft!=null&&draft.Daily?"1":"0"); Save(c,tx,EmailServicesSetupDraft.WeeklyKey,draft!=null&&draft.Weekly?"1":"0"); Save(c,tx,EmailServicesSetupDraft.AlertsKey,draft!=null&&draft.Alerts?"1":"0");
            Save(c,tx,EmailServicesSetupDraft.HourKey,(draft==null?8:draft.Hour).ToString(CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// A null value is sent as DBNull.Value, because a plain null parameter value is not
        /// accepted by ADO.NET providers.
        /// </summary>
        private static void Add(IDbCommand q, string name, string value) { var p=q.CreateParameter(); p.ParameterName=name; p.Value=value??(object)DBNull.Value; q.Parameters.Add(p); }
        /// <summary>
        /// INSERT OR REPLACE overwrites an existing row when the key already exists under the
        /// table's unique constraint.
        /// </summary>
        private static void Save(IDbConnection c, IDbTransaction tx, string key, string value) { using (var q=c.CreateCommand()) { q.Transaction=tx; q.CommandText="INSERT OR REPLACE INTO configuracion(clave,valor) VALUES(@k,@v)"; Add(q,"@k",key); Add(q,"@v",value); q.ExecuteNonQuery(); } }
    }
}
