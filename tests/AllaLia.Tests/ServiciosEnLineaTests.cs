using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AllaLia.Core.Models;
using AllaLia.Data.Repositories;
using AllaLia.Services;
using AllaLia.Simulado;
using Dapper;
using Kodomo.Access.BranchStock;
using Kodomo.Access.Transfers;
using Xunit;

namespace AllaLia.Tests
{
    /// <summary>
    /// El servidor simulado en loopback, uno para todas las pruebas de la clase (su llave RSA tarda en
    /// crearse); ALLALIA_SERVICIOS_URL y _CLAVE apuntan a él mientras dura y después se restauran.
    /// </summary>
    public sealed class NubeSimulada : IDisposable
    {
        const string Url = "ALLALIA_SERVICIOS_URL", Clave = "ALLALIA_SERVICIOS_CLAVE";
        public readonly ServidorSimulado Servidor;
        readonly string carpeta = Path.Combine(Path.GetTempPath(), "allalia-nube-" + Guid.NewGuid().ToString("N"));
        readonly string url = Environment.GetEnvironmentVariable(Url), clave = Environment.GetEnvironmentVariable(Clave);

        public NubeSimulada()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start(); int puerto = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            Servidor = new ServidorSimulado(puerto, Path.Combine(carpeta, "correo"));
            Servidor.Iniciar();
            Environment.SetEnvironmentVariable(Url, Servidor.Url);
            Environment.SetEnvironmentVariable(Clave, Servidor.Modulo);
        }

        /// <summary>Los correos "enviados", del más viejo al más nuevo.</summary>
        public string[] Correos() => Directory.GetFiles(Servidor.CarpetaCorreo, "*.eml").OrderBy(f => f).Select(File.ReadAllText).ToArray();

        /// <summary>La solicitud y el código del último enlace renveren-acceso://confirmar que llegó.</summary>
        public (string solicitud, string codigo) Enlace()
        {
            var m = Regex.Match(Correos().Last(c => c.Contains("renveren-acceso://")), @"solicitud=(\w+)&codigo=([\w-]+)");
            return (m.Groups[1].Value, m.Groups[2].Value);
        }

        public void Dispose()
        {
            Servidor.Dispose();
            Environment.SetEnvironmentVariable(Url, url);
            Environment.SetEnvironmentVariable(Clave, clave);
            try { Directory.Delete(carpeta, true); } catch (IOException) { }
        }
    }

    /// <summary>Los servicios en línea de una caja unidos como en AppServices (IniciarServiciosCorreo, IniciarFuncionesRecepcion, IniciarTraspasos), con "ana" en sesión.</summary>
    internal sealed class CajaEnLinea : IDisposable
    {
        public readonly BaseTemporal Db = new BaseTemporal();
        public readonly AppSession Session = new AppSession();
        public readonly ConfiguracionService Config;
        public readonly AuthService Auth;
        public readonly EmailReportService Informes;
        public readonly CloudBackupService Nube;
        public readonly AccountServicesService Cuenta;
        public readonly BranchStockService Stock;
        readonly BranchStockClient stockClient;
        public TransferService Traspasos;

        public CajaEnLinea(string equipo)
        {
            var f = Db.Factory;
            new FirstRunService(f).Completar("Ana", "ana", "secreta1", "Lavado Sol", "", "");
            Config = new ConfiguracionService(new ConfiguracionRepository(f));
            Auth = new AuthService(new UsuarioRepository(f));
            var ana = Auth.Login("ana", "secreta1");
            Session.Iniciar(ana, Auth.ObtenerPermisos(ana.Id));
            var acceso = new EmailAccessService(f, Auth, Session, Config, new EmailAccessClient("https://servicios-pos.example/lavado-local-acceso/api/v1/"),
                equipo, "sin-clave-integrada", "AQAB", "lavado-access-20261112");
            // La llave del emisor de informes va en la carpeta temporal, no en la del usuario.
            var identidad = new ReportIdentity(Path.Combine(Db.Carpeta, "allalia.db"), Path.Combine(Db.Carpeta, "informes"));
            Informes = new EmailReportService(f, identidad, new EmailReportClient("https://servicios-pos.example/lavado-local-informes/api/v1/"), Session, equipo, false);
            Nube = new CloudBackupService(f, Db.Carpeta, "2.1.0", true);
            Informes.EnsureCloudPrimary = Nube.EnsureReportPrimary;
            Informes.RetireIdentity = identidad.Retire;
            Nube.ReportProof = Informes.CloudProof;
            Nube.AfterPrimaryReplacement = Informes.RetireForCloudTransfer;
            Informes.AfterVerified = Nube.EnsureReportPrimary;
            var auditoria = new AuditoriaService(new AuditoriaRepository(f));
            Cuenta = new AccountServicesService(f, Session, Auth, Config, acceso, Informes, Nube, null, (u, d) => auditoria.Registrar(u, "autorizacion", null, null, d));
            stockClient = new BranchStockClient("https://servicios-pos.example/lavado-local-respaldos/api/v1/inventario-sucursales/");
            Stock = new BranchStockService(f, stockClient, () =>
            {
                var n = Nube.IsPrimary ? Nube.State() : null;
                return n?.Branch == null ? null : new BranchStockConnection
                    { DeviceToken = n.DeviceToken, DeviceId = n.DeviceId, BranchId = n.Branch.Id, BusinessId = n.Branch.BusinessId, Generation = n.Branch.Generation };
            });
            Reabrir();
            Cuenta.ConfigureTransfers((owner, authority) => Traspasos.HabilitarDesdeCuentaAsync(owner, authority));
        }

        /// <summary>TransferService lee IsPrimary una vez, al iniciar el programa: esto es abrirlo de nuevo.</summary>
        public void Reabrir()
        {
            Traspasos = new TransferService(Db.Factory, new TransferClient(null, "https://servicios-pos.example/lavado-local-traspasos/api/v1/"), () =>
            {
                var n = Nube.State();
                return n?.Branch == null ? null : new TransferConnection { DeviceToken = n.DeviceToken, Context = new TransferContext
                    { AccountId = n.AccountId, BusinessId = n.Branch.BusinessId, BusinessName = n.Branch.Business, BranchId = n.Branch.Id,
                      BranchName = n.Branch.Name, DatabaseId = n.Branch.DatabaseId, DeviceId = n.DeviceId, Generation = n.Branch.Generation } };
            }, Nube.IsPrimary, Session);
        }

        public int Producto(string clave, decimal existencia) =>
            new ProductoRepository(Db.Factory).Crear(new Producto { Nombre = "Cera " + clave, Clave = clave, Unidad = "pieza", Activo = true, Existencia = existencia });

        public decimal Existencia(int id) => new ProductoRepository(Db.Factory).ObtenerPorId(id).Existencia;

        public string Estado(string traspaso) => new TransferRepository(Db.Factory).Documentos().FirstOrDefault(d => d.Id == traspaso)?.Status;

        public T Escalar<T>(string sql) { using (var c = Db.Factory.CreateOpenConnection()) return c.ExecuteScalar<T>(sql); }

        public void Dispose() { stockClient.Dispose(); Db.Dispose(); }
    }

    public class ServiciosEnLineaTests : IClassFixture<NubeSimulada>, IDisposable
    {
        readonly NubeSimulada n;
        readonly List<CajaEnLinea> cajas = new List<CajaEnLinea>();
        public ServiciosEnLineaTests(NubeSimulada nube) { n = nube; }
        public void Dispose() => cajas.ForEach(c => c.Dispose());

        /// <summary>Una caja más, en su propia carpeta de datos y con su propio código de equipo.</summary>
        CajaEnLinea Caja() { var c = new CajaEnLinea("equipo-" + (cajas.Count + 1)); cajas.Add(c); return c; }

        /// <summary>Verifica el correo del dueño con el enlace y activa lo elegido (como la pantalla Cuenta y servicios).</summary>
        async Task Vincular(CajaEnLinea c, AccountServiceChoices elegido)
        {
            await c.Cuenta.StartVerificationAsync("dueno@lavado.mx");
            var (solicitud, codigo) = n.Enlace();
            await c.Cuenta.ConfirmAsync(solicitud, codigo);
            await c.Cuenta.EnableAsync(elegido);
        }

        static AccountServiceChoices Sucursal(string modo, string negocio, string sucursal, bool traspasos = false) =>
            new AccountServiceChoices { Cloud = true, Transfers = traspasos, Mode = modo, Business = negocio, Branch = sucursal };

        /// <summary>Repite hasta que se cumple (máximo 10 s); cada vuelta sincroniza los traspasos de ambas cajas.</summary>
        static async Task Hasta(Func<bool> condicion, params CajaEnLinea[] sucursales)
        {
            for (int i = 0; i < 100; i++)
            {
                foreach (var c in sucursales) await c.Traspasos.TickAsync();
                if (condicion()) return;
                await Task.Delay(100);
            }
            Assert.True(condicion(), "No se cumplió en 10 segundos.");
        }

        [Fact]
        public async Task Correo_VerificadoPorEnlace_VinculaLaSucursalYQuedaEnAuditoria()
        {
            var a = Caja();
            await Vincular(a, Sucursal("new-business", "Lavado Sol", "Centro"));

            var estado = a.Nube.State();
            Assert.Equal("Centro", estado.Branch.Name);
            Assert.Equal("Lavado Sol", estado.Branch.Business);
            Assert.True(a.Nube.IsPrimary);
            Assert.Equal(1, a.Escalar<int>("SELECT COUNT(*) FROM auditoria WHERE accion = 'autorizacion' AND detalle LIKE 'Sucursal Centro vinculada%'"));
        }

        [Fact]
        public async Task Recuperacion_CambiaLaContrasenaUnaVez_YElMismoEnlaceSeRechaza()
        {
            var a = Caja();
            await Vincular(a, new AccountServiceChoices { Recovery = true });
            var recuperacion = new PasswordRecoveryService(new UsuarioRepository(a.Db.Factory), a.Auth, a.Config);

            await recuperacion.SolicitarAsync("Dueno@Lavado.mx");
            var (solicitud, codigo) = n.Enlace();
            Assert.Equal("ana", await recuperacion.RestablecerAsync(solicitud, codigo, "nueva123"));
            Assert.NotNull(a.Auth.Login("ana", "nueva123"));

            await Assert.ThrowsAsync<InvalidOperationException>(() => recuperacion.RestablecerAsync(solicitud, codigo, "otra1234"));
            Assert.NotNull(a.Auth.Login("ana", "nueva123"));
        }

        [Fact]
        public async Task InformeDiario_DosVueltasALaHora_SeEnviaUnaSolaVez()
        {
            var a = Caja();
            await Vincular(a, new AccountServiceChoices { Reports = true, Cuts = false, Alerts = false, Daily = true, Hour = 8, Branch = "Centro" });
            var hora = DateTime.Today.AddHours(8);

            a.Informes.Tick(hora);
            a.Informes.Tick(hora.AddSeconds(30));

            string ayer = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd");
            Assert.Single(n.Correos(), c => c.Contains("Subject: Resumen del " + ayer + " · Centro"));
            Assert.Equal(1, a.Escalar<int>("SELECT COUNT(*) FROM email_report_history WHERE kind = 'diario' AND state = 'sent'"));
        }

        [Fact]
        public async Task Respaldo_DosCajasEnUnaSucursal_SoloLaPrincipalLoSubeYUnaVezAlDia()
        {
            CajaEnLinea a = Caja(), b = Caja();
            await Vincular(a, Sucursal("new-business", "Lavado Sol", "Centro"));
            var sucursal = a.Nube.State().Branch;
            await Vincular(b, Sucursal("existing", sucursal.BusinessId, sucursal.Id));

            b.Nube.Tick();
            a.Nube.Tick();
            a.Nube.Tick();

            Assert.False(b.Nube.IsPrimary);
            Assert.Single(Directory.GetFiles(Path.Combine(n.Servidor.CarpetaRespaldos, sucursal.Id)));
        }

        [Fact]
        public async Task Existencias_PublicadasPorUnaSucursal_SeEncuentranDesdeOtra()
        {
            CajaEnLinea a = Caja(), b = Caja();
            await Vincular(a, Sucursal("new-business", "Lavado Sol", "Centro"));
            await Vincular(b, Sucursal("new-branch", a.Nube.State().Branch.BusinessId, "Norte"));
            a.Producto("CERA", 7);

            StockSearchReply r = null;
            using (var agente = new CancellationTokenSource())
            {
                var corriendo = Task.Run(() => a.Stock.RunAgent(agente.Token));
                for (int i = 0; i < 100 && !(r?.Rows?.Count > 0); i++) { await Task.Delay(100); r = await b.Stock.Search(new StockQuery { Text = "cera" }); }
                agente.Cancel();
                await corriendo;
            }
            var fila = Assert.Single(r.Rows);
            Assert.Equal("Centro", fila.BranchName);
            Assert.Equal("CERA", fila.Code);
            Assert.Equal(7m, fila.Quantity);
        }

        [Fact]
        public async Task Traspaso_EnviadoRecibidoEnParteYLuegoCompleto_MueveLasExistencias()
        {
            CajaEnLinea a = Caja(), b = Caja();
            await Vincular(a, Sucursal("new-business", "Lavado Sol", "Centro", true));
            await Vincular(b, Sucursal("new-branch", a.Nube.State().Branch.BusinessId, "Norte", true));
            a.Reabrir(); b.Reabrir();
            int enA = a.Producto("CERA", 10), enB = b.Producto("CERA", 0);

            string id = a.Traspasos.Enviar(b.Nube.State().Branch.Id, new Dictionary<int, decimal> { [enA] = 5 });
            Assert.Equal(5m, a.Existencia(enA));
            await Hasta(() => b.Estado(id) == "en_transito", a, b);

            b.Traspasos.Recibir(id, new Dictionary<string, decimal> { ["CERA"] = 2 });
            Assert.Equal(2m, b.Existencia(enB));
            await Hasta(() => a.Estado(id) == "recibido_parcial", b, a);

            b.Traspasos.Recibir(id);
            await Hasta(() => a.Estado(id) == "recibido", b, a);
            Assert.Equal(5m, b.Existencia(enB));
            Assert.Equal(5m, a.Existencia(enA));
            Assert.Equal("recibido", b.Estado(id));
        }

        [Fact]
        public void Recibo_ConSuContenidoAlterado_SeRechazaAlLeerlo()
        {
            var t = Caja();
            t.Producto("CERA", 0);
            var repo = new TransferRepository(t.Db.Factory);
            repo.Habilitar(new TransferContext { BusinessId = "n", BranchId = "norte" });
            repo.Sincronizar(new List<TransferDocument> { new TransferDocument { Id = "t1", BusinessId = "n",
                FromBranchId = "centro", ToBranchId = "norte", Status = "en_transito", Sequence = 1,
                Lines = new List<TransferLine> { new TransferLine { ProductCode = "CERA", ProductName = "Cera", Quantity = 3 } } } });
            t.Traspasos.Recibir("t1", new Dictionary<string, decimal> { ["CERA"] = 2 });
            using (var c = t.Db.Factory.CreateOpenConnection())
            {
                Assert.Equal(2m, c.QuerySingle<TransferLocalReceipt>("SELECT * FROM transfer_receipts").Request.Lines[0].ReceivedQuantity);
                c.Execute("UPDATE transfer_receipts SET payload = replace(payload, '\"ReceivedQuantity\":2', '\"ReceivedQuantity\":20')");
                var alterado = c.QuerySingle<TransferLocalReceipt>("SELECT * FROM transfer_receipts");
                Assert.Contains(":20", alterado.Payload);
                Assert.Throws<InvalidDataException>(() => alterado.Request);
            }
        }
    }
}
