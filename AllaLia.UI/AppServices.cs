/*
 * Builds the application's object graph and holds it for the session. Crear makes sure the data
 * location is writable, then opens the SQLite factory and initializes the database. It creates one
 * repository per data area over that factory, then services in an order where each receives the
 * services it depends on. Afterwards it seeds the wash catalog, runs the daily backup, and starts
 * the online services and transfers. These share one WinForms timer. Branch stock lookup and
 * network reception start separately through IniciarFuncionesRecepcion and stop through
 * CerrarFuncionesRecepcion. Permission checks re-read the current Session user from the database.
 */
using System;
using System.Windows.Forms;
using AllaLia.Core.Interfaces;
using AllaLia.Data;
using AllaLia.Data.Database;
using System.Net.Http;
using System.Threading;
using AllaLia.Data.Repositories;
using AllaLia.Printing;
using AllaLia.Services;

namespace AllaLia.UI
{
    /// <summary>
    /// Fachada de servicios de la aplicación: inicializa la BD y expone los
    /// servicios para toda la aplicación.
    /// </summary>
    public class AppServices
    {
        public IDbConnectionFactory Factory { get; private set; }
        public AuthService Auth { get; private set; }
        public PasswordRecoveryService Recuperacion { get; private set; }
        public UsuarioService Usuarios { get; private set; }
        public ProductoService Productos { get; private set; }
        public CajaService Caja { get; private set; }
        public VentaService Ventas { get; private set; }
        public ConfiguracionService Config { get; private set; }
        public ReporteService Reportes { get; private set; }
        public ProveedorService Proveedores { get; private set; }
        public CompraService Compras { get; private set; }
        public PendienteService Pendientes { get; private set; }
        public ClienteService Clientes { get; private set; }
        public ServicioLavadoService ServiciosLavado { get; private set; }
        public VehiculoService Vehiculos { get; private set; }
        public OrdenLavadoService OrdenesLavado { get; private set; }
        public PromocionService Promociones { get; private set; }
        public BackupService Backup { get; private set; }
        public MantenimientoService Mantenimiento { get; private set; }
        public AuditoriaService Auditoria { get; private set; }
        public ITicketPrinter Printer { get; private set; }
        public string ErrorRespaldoAutomatico { get; private set; }

        public AppSession Session { get; private set; }

        /// <summary>
        /// Order matters here. Config exists before the services that take it, and Ventas exists
        /// before OrdenesLavado. Auditoria and Session exist before IniciarServiciosCorreo uses
        /// them. IniciarServiciosCorreo creates the timer that IniciarTraspasos attaches to.
        /// Recepciones comes last because it receives the finished instance. Errors from path setup
        /// or database initialization propagate to the caller; backup errors do not.
        /// </summary>
        public static AppServices Crear()
        {
            var s = new AppServices();
            AppPaths.AsegurarUbicacionEscribible();
            s.Factory = new SqliteConnectionFactory(AppPaths.DatabasePath);
            DbInitializer.Inicializar(s.Factory);

            var usuarios = new UsuarioRepository(s.Factory);
            var categorias = new CategoriaRepository(s.Factory);
            var productos = new ProductoRepository(s.Factory);
            var inventario = new InventarioRepository(s.Factory);
            var cajas = new CajaRepository(s.Factory);
            var ventas = new VentaRepository(s.Factory);
            var config = new ConfiguracionRepository(s.Factory);
            var auditoria = new AuditoriaRepository(s.Factory);
            var proveedores = new ProveedorRepository(s.Factory);
            var compras = new CompraRepository(s.Factory);
            var pendientes = new PendienteRepository(s.Factory);
            var clientes = new ClienteRepository(s.Factory);
            var serviciosLavado = new ServicioLavadoRepository(s.Factory);
            var vehiculos = new VehiculoRepository(s.Factory);
            var ordenesLavado = new OrdenLavadoRepository(s.Factory);
            var promociones = new PromocionRepository(s.Factory);
            var mantenimiento = new MantenimientoRepository(s.Factory);

            s.Printer = new ThermalTicketPrinter();

            s.Config = new ConfiguracionService(config);
            s.Auth = new AuthService(usuarios);
            s.Recuperacion = new PasswordRecoveryService(usuarios, s.Auth, s.Config);
            s.Usuarios = new UsuarioService(usuarios);
            s.Productos = new ProductoService(productos, categorias, inventario);
            s.Caja = new CajaService(cajas);
            s.Ventas = new VentaService(ventas, productos, s.Config, s.Printer);
            s.Reportes = new ReporteService(ventas, s.Config);
            s.Proveedores = new ProveedorService(proveedores);
            s.Compras = new CompraService(compras);
            s.Pendientes = new PendienteService(pendientes);
            s.Clientes = new ClienteService(clientes);
            s.ServiciosLavado = new ServicioLavadoService(serviciosLavado);
            s.Vehiculos = new VehiculoService(vehiculos);
            s.OrdenesLavado = new OrdenLavadoService(ordenesLavado, vehiculos, serviciosLavado, s.Ventas);
            s.Promociones = new PromocionService(promociones);
            s.Backup = new BackupService(AppPaths.DatabasePath);
            s.Mantenimiento = new MantenimientoService(mantenimiento);
            s.Auditoria = new AuditoriaService(auditoria);
            s.Session = new AppSession();
            s.ServiciosLavado.AsegurarCatalogoInicial();
            s.EjecutarRespaldoAutomatico();
            // Nulls make IniciarServiciosCorreo use its built-in endpoint, this machine's
            // fingerprint code and the embedded key modulus and exponent.
            s.IniciarServiciosCorreo(null, null, null, null);
            s.IniciarTraspasos();
            s.Recepciones = new UI.RecepcionRed.RecepcionesCompartidas(s);
            return s;
        }

        /// <summary>
        /// Makes at most one backup per day. It returns without error while first-run setup is
        /// pending, when respaldo.automatico is off (default on), or when DebeRespaldarHoy rejects
        /// the stored date. The error is reset first, so it reflects only the latest attempt. Any
        /// exception becomes ErrorRespaldoAutomatico instead of being thrown, so startup continues.
        /// </summary>
        public void EjecutarRespaldoAutomatico()
        {
            ErrorRespaldoAutomatico = null;
            try
            {
                if (new FirstRunService(Factory).Pendiente) return;
                if (!Config.GetBool("respaldo.automatico", true)) return;
                if (!Backup.DebeRespaldarHoy(Config.Get("respaldo.ultimo", ""))) return;
                string carpeta = Config.RespaldoCarpeta;
                if (string.IsNullOrWhiteSpace(carpeta)) carpeta = AppPaths.DefaultBackupsDirectory;
                // 14 backups are kept when respaldo.conservar is not set.
                int conservar = Config.GetInt("respaldo.conservar", 14);
                Backup.CrearRespaldoYPodar(carpeta, conservar);
                // The date is saved only after CrearRespaldoYPodar returns, so a failed backup is
                // tried again on the next call. The same yyyy-MM-dd local string is what
                // DebeRespaldarHoy receives next time.
                Config.Guardar("respaldo.ultimo", DateTime.Now.ToString("yyyy-MM-dd"));
            }
            catch (Exception ex)
            {
                ErrorRespaldoAutomatico = "No se pudo completar el respaldo automático. " + ex.Message;
            }
        }

        public EmailAccessService CorreoAcceso { get; private set; }
        public EmailReportService Informes { get; private set; }
        public CloudBackupService Nube { get; private set; }
        public AccountServicesService CuentaCompartida { get; private set; }
        public OwnerAccountSession CuentaNube { get; private set; }
        /// <summary>
        /// Each null argument selects a built-in value; a non-null argument replaces it.
        /// </summary>
        private void IniciarServiciosCorreo(EmailAccessClient client, string machine, string modulus, string exponent)
        {
            CorreoAcceso = new EmailAccessService(Factory, Auth, Session, Config,
                client ?? new EmailAccessClient("https://servicios-pos.example/lavado-local-acceso/api/v1/"),
                machine ?? AllaLia.Licensing.MachineFingerprint.ObtenerCodigo(),
                modulus ?? "zjC3qe2DW+sgHf1A/AZ8msLUFD46rTWB7g//Vga5HfVhsqcJ6Z9wVFGMleotCYKnrKYe76zMuJRlsol6w1SmN6aKy5Nsgcegxhc3+tipSlHlXNvwdYCdgTbeTTNaij5qSDYgxHmFJMEjLg/ZPh8X+Z4HCIwswp4VUNIhl4qdZu7Ksni6bY6Y08bTZlbK7s/u+AJjU5Pnz8o9Dv15Bhdss47JUdL/b5ZyidKaTRu7SwP46ssHP9M4RkprbJ2LlKem3+Egz4ARE4yDsw1Za4xzgO95sLjnW8fAKGUf8A5WnQdHxBrNPQRDd7Oz32/8I2ebZLeI8GV8qz7qyCtnbhlzWhJ5k5zIxvVTQPh/HKDItqExvnptxBti9uvhKM98m6R4XzIOFzHjRUuKe7rujHxkuHKPIM4ONuGCFctWRJ6zF11z3Icm71oUTK196NVjXmUKCKuZkAo+wBFLYd5dNF1HKsjM7Y5/3lJfNlgB6tNtkpCqzbfza2oouwP2hwO8R+ua",
                exponent ?? "AQAB", "lavado-access-20261112");
            var identity = new AllaLia.Services.ReportIdentity(AppPaths.DatabasePath);
            Informes = new EmailReportService(Factory, identity,
                new EmailReportClient("https://servicios-pos.example/lavado-local-informes/api/v1/"),
                Session, AllaLia.Licensing.MachineFingerprint.ObtenerCodigo(),
                !EmailReportLocation.IsLocalData(AppPaths.DataDirectory));
            Nube = new CloudBackupService(Factory, AppPaths.DataDirectory, typeof(AppServices).Assembly.GetName().Version.ToString(3),
                EmailReportLocation.IsLocalData(AppPaths.DataDirectory));
            // The lambda reads Nube.BoundAccount on each use, so CuentaNube follows the current
            // binding instead of a snapshot.
            CuentaNube = new OwnerAccountSession(Session, () => Nube.BoundAccount);
            // Reports and cloud backup call into each other, so they are linked through delegates
            // once both exist. This must finish before the first Tick calls below.
            Informes.EnsureCloudPrimary = Nube.EnsureReportPrimary;

            Informes.RetireIdentity = identity.Retire;
            Nube.ReportProof = Informes.CloudProof;
            Nube.AfterPrimaryReplacement = Informes.RetireForCloudTransfer;
            Informes.AfterVerified = Nube.EnsureReportPrimary;
            // Authorization events go to the audit log as "autorizacion" entries with the user and
            // detail.
            CuentaCompartida = new AccountServicesService(Factory, Session, Auth, Config, CorreoAcceso, Informes, Nube, null,
                (user, detail) => Auditoria.Registrar(user, "autorizacion", null, null, detail));
            CuentaCompartida.AccountVerified = (owner, mask) => CuentaNube.Remember(owner, mask);

            // A WinForms timer raises Tick on the UI thread, so FlushNotifications runs there,
            // while report and cloud ticks are moved to the thread pool every 30 s.
            onlineTimer = new System.Windows.Forms.Timer { Interval = 30000 };
            onlineTimer.Tick += delegate
            {
                CorreoAcceso.FlushNotifications();
                System.Threading.Tasks.Task.Run(() => Informes.Tick(DateTime.Now));
                System.Threading.Tasks.Task.Run(() => Nube.Tick());
            };

            // One round also runs right away, so the first work does not wait 30 s for the timer.
            onlineTimer.Start();
            CorreoAcceso.FlushNotifications();
            System.Threading.Tasks.Task.Run(() => Informes.Tick(DateTime.Now));
            System.Threading.Tasks.Task.Run(() => Nube.Tick());
        }
        /// <summary>
        /// Assigned in IniciarServiciosCorreo; IniciarTraspasos adds a handler to it, so it must
        /// run afterwards.
        /// </summary>
        private System.Windows.Forms.Timer onlineTimer;

        internal UI.RecepcionRed.RecepcionesCompartidas Recepciones { get; private set; }
        Services.BranchStockClient stockClient;
        CancellationTokenSource stockAgent;
        internal BranchStockService StockSucursales { get; private set; }
        internal UI.RecepcionRed.ServidorRecepcion ServidorRecepcion { get; private set; }
        internal string ErrorRecepcionRed { get; private set; }
        /// <summary>
        /// The stock connection callback returns null unless this device is the cloud primary and
        /// its state has a branch. The agent starts before the setting check, so it runs even when
        /// reception is off. The reception server starts only if recepcion.red.activa is on
        /// (default off). If creating it throws, the message goes to ErrorRecepcionRed instead of
        /// being thrown.
        /// </summary>
        internal void IniciarFuncionesRecepcion()
        {
            stockClient = new Services.BranchStockClient("https://servicios-pos.example/lavado-local-respaldos/api/v1/inventario-sucursales/");
            StockSucursales = new BranchStockService(Factory, stockClient, () =>
                {
                    if (!Nube.IsPrimary) return null;
                    var nube = Nube.State();
                    return nube?.Branch == null ? null : new BranchStockConnection
                    {
                        DeviceToken = nube.DeviceToken,
                        DeviceId = nube.DeviceId,
                        BranchId = nube.Branch.Id,
                        BusinessId = nube.Branch.BusinessId,
                        Generation = nube.Branch.Generation
                    };
                });
            stockAgent = new CancellationTokenSource();
            var token = stockAgent.Token;
            // The agent always runs; it publishes only while the callback gives a connection.
            System.Threading.Tasks.Task.Run(() => StockSucursales.RunAgent(token));
            if (!Config.GetBool("recepcion.red.activa", false)) return;
            try { ServidorRecepcion = new UI.RecepcionRed.ServidorRecepcion(this); }
            catch (Exception) { ErrorRecepcionRed = "No se pudo iniciar la recepción en red. Revisa que el puerto esté disponible."; }
        }

        /// <summary>
        /// Throws before changing anything unless the session user exists, is still active in the
        /// database and holds configuracion.editar. On enable, the server is created before the
        /// setting is saved; if saving fails, the new server is disposed and the error rethrown.
        /// Enabling while a server already runs only clears the error. On disable, "0" is saved
        /// before the server is disposed, so a failed save leaves the server running. The error is
        /// cleared only when nothing threw.
        /// </summary>
        internal void ConfigurarRecepcionEnRed(bool activar)
        {
            var usuario = Session.UsuarioActual;
            if (usuario == null || Usuarios.ObtenerPorId(usuario.Id)?.Activo != true
                || !Auth.ObtenerPermisos(usuario.Id).Contains("configuracion.editar"))
                throw new InvalidOperationException("Tu usuario no puede configurar el vínculo entre cajas.");
            if (activar && ServidorRecepcion == null)
            {
                var candidato = new UI.RecepcionRed.ServidorRecepcion(this);
                try { Config.Guardar("recepcion.red.activa", "1"); }
                catch { candidato.Dispose(); throw; }
                ServidorRecepcion = candidato;
            }
            if (!activar)
            {
                Config.Guardar("recepcion.red.activa", "0");
                ServidorRecepcion?.Dispose();
                ServidorRecepcion = null;
            }
            ErrorRecepcionRed = null;
        }

        /// <summary>
        /// The user id (0 without a session) and the session revision are captured before the
        /// await. Permission is checked both before and after the search, and the revision is
        /// compared, so a reply is not returned if the session changed meanwhile. Throws if
        /// IniciarFuncionesRecepcion has not created StockSucursales.
        /// </summary>
        internal async System.Threading.Tasks.Task<Kodomo.Access.BranchStock.StockSearchReply> BuscarStockSucursales(
            Kodomo.Access.BranchStock.StockQuery query, CancellationToken cancellation)
        {
            var usuario = Session.UsuarioActual?.Id ?? 0;
            long revision = Session.Revision;
            AutorizarStock(usuario);
            var reply = await (StockSucursales ??
                throw new InvalidOperationException("Vincula esta sucursal desde Cuenta y servicios.")).Search(query, cancellation)
                .ConfigureAwait(false);
            if (Session.Revision != revision)
                throw new InvalidOperationException("La sesión cambió. Vuelve a consultar con tu usuario.");
            AutorizarStock(usuario);
            return reply;
        }

        /// <summary>
        /// The user and permissions are read again on every call, so deactivating a user or
        /// removing sucursales.stock.ver takes effect on the next check.
        /// </summary>
        private void AutorizarStock(int usuario)
        {
            if (Usuarios.ObtenerPorId(usuario)?.Activo != true
                || !Auth.ObtenerPermisos(usuario).Contains("sucursales.stock.ver"))
                throw new InvalidOperationException("Tu usuario no tiene permiso para consultar existencias de otras sucursales.");
        }

        /// <summary>
        /// The null-conditional calls make this do nothing for parts IniciarFuncionesRecepcion
        /// never created.
        /// </summary>
        internal void CerrarFuncionesRecepcion() { ServidorRecepcion?.Dispose(); stockAgent?.Cancel(); stockAgent?.Dispose(); stockClient?.Dispose(); }
        public AllaLia.Services.TransferService Traspasos { get; private set; }
        /// <summary>
        /// Must run after IniciarServiciosCorreo, because it uses Nube, CuentaCompartida and
        /// onlineTimer. Unlike the stock callback, this connection callback does not check
        /// IsPrimary; that check is passed as its own delegate.
        /// </summary>
        private void IniciarTraspasos()
        {
            // Whether the device is primary and the connection are both asked again at each tick.
            Traspasos = new AllaLia.Services.TransferService(Factory,
                new AllaLia.Services.TransferClient(null, "https://servicios-pos.example/lavado-local-traspasos/api/v1/"),
                () => { var n = Nube.State(); return n?.Branch == null ? null : new AllaLia.Services.TransferConnection
                    { DeviceToken = n.DeviceToken, Context = new Kodomo.Access.Transfers.TransferContext
                    { AccountId = n.AccountId, BusinessId = n.Branch.BusinessId, BusinessName = n.Branch.Business,
                      BranchId = n.Branch.Id, BranchName = n.Branch.Name, DatabaseId = n.Branch.DatabaseId,
                      DeviceId = n.DeviceId, Generation = n.Branch.Generation } }; }, () => Nube.IsPrimary, Session);
            // The shared account service gets a callback that enables transfers for an owner and
            // authority.
            CuentaCompartida.ConfigureTransfers((owner, authority) => Traspasos.HabilitarDesdeCuentaAsync(owner, authority));
            // Transfers tick on the same 30 s timer, and once right away.
            onlineTimer.Tick += delegate { System.Threading.Tasks.Task.Run(() => Traspasos.TickAsync()); };
            System.Threading.Tasks.Task.Run(() => Traspasos.TickAsync());
        }
    }
}
