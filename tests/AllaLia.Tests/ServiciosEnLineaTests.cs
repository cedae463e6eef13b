/*
 * Runs the application against ServidorSimulado on loopback, with one server shared by the whole
 * class through the NubeSimulada fixture. Each test builds one or more BaseTemporal tills, each
 * with its own data folder, and they are disposed after that test. Vincular drives the account
 * screen: it requests a verification mail, confirms the link read from the server's mail folder,
 * then enables the chosen services. The tests cover linking and audit, password recovery, the
 * daily report, backup by the primary only, stock search across branches and a two-step transfer
 * receipt. The last test edits a stored local receipt directly in SQLite.
 */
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
using AllaLia.UI.Forms;
using AllaLia.UI.Transfers;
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
        /// <summary>
        /// The earlier values are kept so Dispose can put them back; a variable that was unset
        /// becomes unset again, since setting null removes it.
        /// </summary>
        readonly string url = Environment.GetEnvironmentVariable(Url), clave = Environment.GetEnvironmentVariable(Clave);

        public NubeSimulada()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 makes the OS choose a free loopback port. The listener stops at once so that
            // ServidorSimulado can bind that same number.
            l.Start(); int puerto = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            Servidor = new ServidorSimulado(puerto, Path.Combine(carpeta, "correo"));
            Servidor.Iniciar();
            Environment.SetEnvironmentVariable(Url, Servidor.Url);
            Environment.SetEnvironmentVariable(Clave, Servidor.Modulo);
        }

        /// <summary>Los correos "enviados", del más viejo al más nuevo.</summary>
        public string[] Correos() => Directory.GetFiles(Servidor.CarpetaCorreo, "*.eml").OrderBy(f => f).Select(File.ReadAllText).ToArray();

        /// <summary>El último enlace renveren-acceso://confirmar que llegó, tal como viene en el correo.</summary>
        public string Enlace() => Regex.Match(Correos().Last(c => c.Contains("renveren-acceso://")), @"renveren-acceso://confirmar\?\S+").Value;

        public void Dispose()
        {
            Servidor.Dispose();
            Environment.SetEnvironmentVariable(Url, url);
            Environment.SetEnvironmentVariable(Clave, clave);
            // A folder that can't be deleted is left behind rather than failing the fixture's
            // teardown.
            try { Directory.Delete(carpeta, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// xUnit creates one NubeSimulada for the class but a new instance of this class for each test,
    /// so cajas only ever holds the current test's tills.
    /// </summary>
    public class ServiciosEnLineaTests : IClassFixture<NubeSimulada>, IDisposable
    {
        readonly NubeSimulada n;
        readonly List<BaseTemporal> cajas = new List<BaseTemporal>();
        public ServiciosEnLineaTests(NubeSimulada nube) { n = nube; }
        /// <summary>
        /// Runs after each test and removes every till that Caja created in it.
        /// </summary>
        public void Dispose() => cajas.ForEach(c => c.Dispose());

        /// <summary>Una caja más: su propia carpeta de datos, AppServices.Crear con el servidor simulado y "ana" en sesión.</summary>
        BaseTemporal Caja() { var c = new BaseTemporal(); cajas.Add(c); return c.Entrar(); }

        /// <summary>
        /// Como la pantalla Cuenta y servicios: pide el enlace, lo confirma tal como llegó al correo y activa lo
        /// elegido (Elecciones); con "otra", su sucursal es la elegida en la lista de sucursales de la cuenta.
        /// </summary>
        async Task Vincular(BaseTemporal c, string modo, string sucursal, BaseTemporal otra = null,
            bool nube = true, bool traspasos = false, bool recuperacion = false, bool informes = false)
        {
            IAccountServicesFlow flujo = c.S.CuentaCompartida;
            // Every test uses the same owner address on the shared server, so older mails stay in
            // the folder; that is why Enlace takes the last link.
            await flujo.StartVerificationAsync("dueno@lavado.mx");
            await AccountServicesForm.ConfirmarEnlaceAsync(flujo, n.Enlace());
            // The other till's linked branch id picks its branch from the account's list; Single
            // throws if the server doesn't list it.
            var elegida = otra == null ? null : (await flujo.BranchesAsync()).Single(b => b.Id == otra.S.Nube.State().Branch.Id);
            await flujo.EnableAsync(AccountServicesForm.Elecciones(flujo.State().Choices, recuperacion, informes, nube, traspasos, modo, elegida, "Lavado Sol", sucursal));
        }

        static int Producto(BaseTemporal c, string clave, decimal existencia) =>
            c.S.Productos.Crear(new Producto { Nombre = "Cera " + clave, Clave = clave, Unidad = "pieza", Activo = true, Existencia = existencia });

        static decimal Existencia(BaseTemporal c, int id) => c.S.Productos.ObtenerPorId(id).Existencia;

        /// <summary>Actualiza Mis sucursales de "otra" y de "donde" hasta que el traspaso cumple en "donde" (máximo 10 s).</summary>
        static async Task Hasta(TransferWorkspaceAdapter donde, TransferWorkspaceAdapter otra, string id, Func<TransferDocument, bool> cumple)
        {
            // 100 rounds with a 100 ms pause give the roughly 10 seconds named in the failure
            // message, plus the time of the calls.
            for (int i = 0; i < 100; i++)
            {
                await otra.DocumentosAsync();
                var d = (await donde.DocumentosAsync()).FirstOrDefault(x => x.Id == id);
                if (d != null && cumple(d)) return;
                await Task.Delay(100);
            }
            Assert.Fail("El traspaso no llegó al estado esperado en 10 segundos.");
        }

        [Fact]
        public async Task Correo_VerificadoPorEnlace_VinculaLaSucursalYQuedaEnAuditoria()
        {
            var a = Caja();
            await Vincular(a, "new-business", "Centro");

            var estado = a.S.Nube.State();
            Assert.Equal("Centro", estado.Branch.Name);
            Assert.Equal("Lavado Sol", estado.Branch.Business);
            Assert.True(a.S.Nube.IsPrimary);
            // Exactly one authorization audit row must describe the Centro branch being linked.
            Assert.Equal(1, a.Escalar<int>("SELECT COUNT(*) FROM auditoria WHERE accion = 'autorizacion' AND detalle LIKE 'Sucursal Centro vinculada%'"));
        }

        [Fact]
        public async Task Recuperacion_CambiaLaContrasenaUnaVez_YElMismoEnlaceSeRechaza()
        {
            var a = Caja();
            await Vincular(a, "new-business", "Centro", nube: false, recuperacion: true);
            a.S.Session.Cerrar();

            // "¿Olvidaste tu contraseña?" en el inicio de sesión.
            await a.S.Recuperacion.SolicitarAsync("Dueno@Lavado.mx");
            string enlace = n.Enlace();
            Assert.Equal("ana", await RecuperarAccesoForm.Restablecer(a.S.Recuperacion, enlace, "nueva123", "nueva123"));
            Assert.NotNull(a.S.Auth.Login("ana", "nueva123"));

            // Reusing the same link throws, and the password set by the first use still works.
            await Assert.ThrowsAsync<InvalidOperationException>(() => RecuperarAccesoForm.Restablecer(a.S.Recuperacion, enlace, "otra1234", "otra1234"));
            Assert.NotNull(a.S.Auth.Login("ana", "nueva123"));
        }

        [Fact]
        public async Task InformeDiario_DosVueltasALaHora_SeEnviaUnaSolaVez()
        {
            var a = Caja();
            await Vincular(a, "new-business", "Centro", nube: false, informes: true);
            var hora = DateTime.Today.AddHours(8);

            // Two ticks at 8:00 and 8:00:30 today must produce a single summary of yesterday, both
            // in the mail folder and in email_report_history.
            a.S.Informes.Tick(hora);
            a.S.Informes.Tick(hora.AddSeconds(30));

            string ayer = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd");
            // Correos returns mail from every test on the shared server; the subject filter
            // isolates this test's report.
            Assert.Single(n.Correos(), c => c.Contains("Subject: Resumen del " + ayer + " · Centro"));
            Assert.Equal(1, a.Escalar<int>("SELECT COUNT(*) FROM email_report_history WHERE kind = 'diario' AND state = 'sent'"));
        }

        [Fact]
        public async Task Respaldo_DosCajasEnUnaSucursal_SoloLaPrincipalLoSubeYUnaVezAlDia()
        {
            BaseTemporal a = Caja(), b = Caja();
            await Vincular(a, "new-business", "Centro");
            await Vincular(b, "existing", null, a);

            // B ticks before A, yet only A, the primary, uploads, and A's second tick on the same
            // day adds no second file under its branch id.
            b.S.Nube.Tick();
            a.S.Nube.Tick();
            a.S.Nube.Tick();

            Assert.False(b.S.Nube.IsPrimary);
            Assert.Single(Directory.GetFiles(Path.Combine(n.Servidor.CarpetaRespaldos, a.S.Nube.State().Branch.Id)));
        }

        [Fact]
        public async Task Existencias_PublicadasPorUnaSucursal_SeEncuentranDesdeOtra()
        {
            BaseTemporal a = Caja(), b = Caja();
            // Como al iniciar el programa, antes de vincular; la principal publica al quedar vinculada.
            a.S.IniciarFuncionesRecepcion();
            b.S.IniciarFuncionesRecepcion();
            Producto(a, "CERA", 7);
            await Vincular(a, "new-business", "Centro");
            await Vincular(b, "new-branch", "Norte", a);

            StockSearchReply r = null;
            // Polls up to 200 times, 100 ms apart, about 20 seconds, until B's search returns any
            // row. The null-aware comparison keeps the loop going while r or Rows is still null.
            for (int i = 0; i < 200 && !(r?.Rows?.Count > 0); i++) { await Task.Delay(100); r = await b.S.BuscarStockSucursales(new StockQuery { Text = "cera" }, CancellationToken.None); }
            var fila = Assert.Single(r.Rows);
            Assert.Equal("Centro", fila.BranchName);
            Assert.Equal("CERA", fila.Code);
            Assert.Equal(7m, fila.Quantity);
        }

        [Fact]
        public async Task Traspaso_EnviadoRecibidoEnParteYLuegoCompleto_MueveLasExistencias()
        {
            BaseTemporal a = Caja(), b = Caja();
            await Vincular(a, "new-business", "Centro", traspasos: true);
            await Vincular(b, "new-branch", "Norte", a, traspasos: true);
            TransferWorkspaceAdapter centro = new TransferWorkspaceAdapter(a.S), norte = new TransferWorkspaceAdapter(b.S);
            // Each till has its own product with key CERA; transfer lines carry ProductCode, so
            // Norte finds its product by that key.
            int enA = Producto(a, "CERA", 10), enB = Producto(b, "CERA", 0);
            string aNorte = norte.Estado().BranchId;

            // Enviar mercancía: la sucursal de la lista y el producto escaneado dos veces.
            var cantidades = new Dictionary<int, decimal>();
            // Two scans of the same product add up in the dictionary: 3 + 2 gives 5.
            MisSucursalesForm.Sumar(cantidades, centro.BuscarProducto("CERA").Id, 3);
            MisSucursalesForm.Sumar(cantidades, centro.BuscarProducto("CERA").Id, 2);
            string id = centro.Enviar((await centro.SucursalesAsync()).Single(x => x.BranchId == aNorte).BranchId, cantidades);
            // Centro's stock drops from 10 to 5 as soon as Enviar returns, before Norte has seen
            // the document.
            Assert.Equal(5m, Existencia(a, enA));
            await Hasta(norte, centro, id, d => MisSucursalesForm.PorRecibir(d, aNorte));

            norte.Recibir(id, MisSucursalesForm.Capturadas(new Dictionary<string, string> { ["CERA"] = "2" }));
            // Norte's stock rises by 2 as soon as the receipt is recorded locally.
            Assert.Equal(2m, Existencia(b, enB));
            await Hasta(centro, norte, id, d => d.Status == "recibido_parcial");

            Assert.True(MisSucursalesForm.PorRecibir((await norte.DocumentosAsync()).Single(d => d.Id == id), aNorte));
            // Recibir with null lines takes the remaining 3, so Norte goes from 2 to 5 while
            // Centro stays at 5.
            norte.Recibir(id, null);
            await Hasta(centro, norte, id, d => d.Status == "recibido");
            Assert.Equal(5m, Existencia(b, enB));
            Assert.Equal(5m, Existencia(a, enA));
            Assert.Equal("recibido", (await norte.DocumentosAsync()).Single(d => d.Id == id).Status);
        }

        [Fact]
        public void Recibo_ConSuContenidoAlterado_SeRechazaAlLeerlo()
        {
            var t = Caja();
            Producto(t, "CERA", 0);
            var repo = new TransferRepository(t.Factory);
            // Habilitar and Sincronizar set up the local branch and store a document addressed to
            // it straight in the repository, with no server involved.
            repo.Habilitar(new TransferContext { BusinessId = "n", BranchId = "norte" });
            repo.Sincronizar(new List<TransferDocument> { new TransferDocument { Id = "t1", BusinessId = "n",
                FromBranchId = "centro", ToBranchId = "norte", Status = "en_transito", Sequence = 1,
                Lines = new List<TransferLine> { new TransferLine { ProductCode = "CERA", ProductName = "Cera", Quantity = 3 } } } });
            t.S.Traspasos.Recibir("t1", new Dictionary<string, decimal> { ["CERA"] = 2 });
            using (var c = t.Factory.CreateOpenConnection())
            {
                Assert.Equal(2m, c.QuerySingle<TransferLocalReceipt>("SELECT * FROM transfer_receipts").Request.Lines[0].ReceivedQuantity);
                // Only the stored JSON is changed, from 2 to 20; the other columns of the row stay
                // as written. Payload still shows the change, but reading Request throws
                // InvalidDataException.
                c.Execute("UPDATE transfer_receipts SET payload = replace(payload, '\"ReceivedQuantity\":2', '\"ReceivedQuantity\":20')");
                var alterado = c.QuerySingle<TransferLocalReceipt>("SELECT * FROM transfer_receipts");
                Assert.Contains(":20", alterado.Payload);
                Assert.Throws<InvalidDataException>(() => alterado.Request);
            }
        }
    }
}
