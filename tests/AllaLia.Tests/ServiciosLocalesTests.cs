/*
 * Tests the local services of a car-wash point of sale: session start and end, login lockout,
 * supervisor PIN authorization, sales with tax and mixed payment, held sales, wash orders,
 * purchases, vehicles, cancellations and the cash cut. Each test opens a BaseTemporal in a using
 * block so it is disposed at the end. Tests that need a user or register chain Entrar and ConCaja
 * first. The test then drives the services exposed through db.S. Results are checked both through
 * service reads and through raw SQL via Escalar, which also proves that rejected operations left
 * no rows behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AllaLia.Core.Dtos;
using AllaLia.Core.Enums;
using AllaLia.Core.Models;
using AllaLia.Data.Repositories;
using AllaLia.Services;
using AllaLia.UI.Forms;
using Xunit;

namespace AllaLia.Tests
{
    public class ServiciosLocalesTests
    {
        /// <summary>
        /// Shorthand for a cash or card payment of amount m, so each call reads as a plain list of
        /// payments.
        /// </summary>
        static PagoInput Efectivo(decimal m) => new PagoInput(MetodoPago.Efectivo, m);
        static PagoInput Tarjeta(decimal m) => new PagoInput(MetodoPago.Tarjeta, m);

        [Fact]
        public void PrimerUso_LuegoEntrarYCerrarSesion_LaSesionLlevaUsuarioYPermisosYSeLimpia()
        {
            using (var db = new BaseTemporal())
            {
                var s = db.S;
                // The assertions show that Entrar is what clears the first-run state: before it
                // Pendiente is true, and after it the business name and user "ana" exist.
                Assert.True(new FirstRunService(s.Factory).Pendiente);
                // Only inequality is checked, so the test proves that logging in and Cerrar each
                // change Revision, not any particular value.
                long antes = s.Session.Revision;
                db.Entrar().ConCaja();
                Assert.False(new FirstRunService(s.Factory).Pendiente);
                Assert.Equal("Lavado Sol", s.Config.NegocioNombre);
                Assert.Equal("ana", s.Session.UsuarioActual.NombreUsuario);
                Assert.True(s.Session.TienePermiso(Permisos.CajaCorte));
                // Exactly one login audit row for user 1, so a single login writes a single entry.
                Assert.Equal(1, db.Escalar<int>("SELECT COUNT(*) FROM auditoria WHERE accion = 'login' AND usuario_id = 1"));
                long dentro = s.Session.Revision;
                Assert.NotEqual(antes, dentro);

                // Program.Main, al cerrar LavadoForm con "Cerrar sesión", antes de volver a LoginForm.
                s.Session.Cerrar();
                // Cerrar clears both the user and the register, and with no user every permission
                // check fails.
                Assert.True(s.Session.UsuarioActual == null && s.Session.CajaActual == null);
                Assert.False(s.Session.TienePermiso(Permisos.CajaCorte));
                Assert.NotEqual(dentro, s.Session.Revision);
            }
        }

        [Fact]
        public void Login_CincoFallosBloqueanAunConLaClaveCorrecta_YAlVencerUnAciertoLimpiaLosIntentos()
        {
            using (var db = new BaseTemporal().Entrar())
            {
                var auth = db.S.Auth;
                // Runs MaxIntentos − 1 wrong attempts, each returning null. The next wrong one
                // throws instead, which is the lock.
                for (int i = 1; i < AuthService.MaxIntentos; i++) Assert.Null(auth.Login("ana", "mala"));
                Assert.Throws<InvalidOperationException>(() => auth.Login("ana", "mala"));
                // While the lock is active even the correct password throws, so the lock is
                // checked before the password.
                Assert.Throws<InvalidOperationException>(() => auth.Login("ana", "secreta1"));

                // Vencido el bloqueo, la clave correcta entra y deja los intentos en cero.
                var repo = new UsuarioRepository(db.Factory);
                // Simulates an expired lock by writing BloqueadoHasta one minute in the past with
                // the counter still at the maximum. The login with " ana " then succeeds, showing
                // the user name is trimmed.
                repo.RegistrarIntentoLogin(1, AuthService.MaxIntentos, DateTime.Now.AddMinutes(-1));
                Assert.NotNull(auth.Login(" ana ", "secreta1"));
                var u = repo.ObtenerPorNombreUsuario("ana");
                // A successful login resets both the failure counter and the lock time.
                Assert.True(u.IntentosFallidos == 0 && u.BloqueadoHasta == null);
            }
        }

        [Fact]
        public void PinDeSupervisor_AutorizaAlCajeroSinPermiso_YQuedaASuNombre_ConOtroPinNo()
        {
            using (var db = new BaseTemporal().Entrar())
            {
                var s = db.S;
                // Beto gets a password and a PIN. His role lacks CajaCorte, as the next assertion
                // confirms.
                int beto = s.Usuarios.Crear(new Usuario { Nombre = "Beto", NombreUsuario = "beto", RolId = 3 }, "cajero1", "2468");
                // Replaces the session user with beto, the same way the login window does.
                LoginForm.IniciarSesion(s, s.Auth.Login("beto", "cajero1"));
                Assert.False(s.Session.TienePermiso(Permisos.CajaCorte));

                // An unknown PIN is refused. Beto's own PIN is also refused because its owner
                // lacks the permission. Only 1357 is accepted.
                Assert.False(PermisoHelper.AutorizarConPin(s, "9999", Permisos.CajaCorte, "Corte de caja"));
                Assert.False(PermisoHelper.AutorizarConPin(s, "2468", Permisos.CajaCorte, "Corte de caja"));
                Assert.True(PermisoHelper.AutorizarConPin(s, "1357", Permisos.CajaCorte, "Corte de caja"));
                // The authorization is recorded under the authorizing user (id 1), not the cashier
                // in session. The detail is the permission key, a colon and the reason.
                Assert.Equal(1, db.Escalar<int>("SELECT usuario_id FROM auditoria WHERE accion = 'autorizacion' AND detalle = 'caja.corte: Corte de caja'"));
                // The two refused PINs wrote no authorization row.
                Assert.Equal(1, db.Escalar<int>("SELECT COUNT(*) FROM auditoria WHERE accion = 'autorizacion'"));
            }
        }

        [Fact]
        public void Venta_ConImpuestoYPagoMixto_DaCambio_DescuentaExistencia_YAvanzaElFolio()
        {
            using (var db = new BaseTemporal().Entrar().ConCaja())
            {
                var s = db.S;
                s.Config.Guardar(ConfigKeys.ImpuestoActivo, "1");
                s.Config.Guardar(ConfigKeys.ImpuestoTasa, "0.16");
                s.Config.Guardar(ConfigKeys.ImpuestoIncluido, "0");
                // Price 100, quantity 2, starting stock 5. The sale later leaves 5 − 2 = 3.
                var linea = db.Linea("Aromatizante", 100m, 2m, 5m);

                // 200 + 16 % = 232; la tarjeta cubre 100 y de 200 en efectivo se regresan 68.
                var venta = s.Ventas.RegistrarVenta(new[] { linea }, new[] { Tarjeta(100m), Efectivo(200m) }, 0m, 1, db.CajaId, out decimal cambio);
                // With ImpuestoIncluido at "0" the tax is added on top of the price: 200 × 0.16 =
                // 32. Change comes from the cash part: 100 + 200 − 232 = 68.
                Assert.Equal(new[] { 32m, 232m, 68m }, new[] { venta.Impuesto, venta.Total, cambio });
                Assert.Equal("Folio 000000001", venta.Folio);
                Assert.Equal(3m, s.Productos.ObtenerPorId(linea.ProductoId).Existencia);
                // Sales are recorded as negative inventory movements.
                Assert.Equal(-2m, db.Escalar<decimal>("SELECT cantidad FROM inventario_movimientos WHERE tipo='venta'"));

                // A card payment above the total is rejected rather than giving change.
                Assert.Throws<InvalidOperationException>(() => s.Ventas.RegistrarVenta(new[] { linea }, new[] { Tarjeta(300m) }, 0m, 1, db.CajaId, out _));
                // The rejected sale did not use up a folio, so the next one is 2.
                Assert.Equal("Folio 000000002", db.Vender(linea, Efectivo(232m)).Folio);
            }
        }

        [Fact]
        public void VentaEnEspera_DesdeLaVentaRapida_SeRetomaConSusPartidas_YAlCobrarlaDesaparece()
        {
            using (var db = new BaseTemporal().Entrar().ConCaja())
            using (var venta = new VentaForm(db.S))
            {
                var s = db.S;
                var cera = db.Linea("Cera", 100m, 2m);
                venta.Lineas.Add(cera);
                venta.Lineas.Add(new VentaLinea { Nombre = "Lavado exterior", Unidad = "servicio", PrecioUnitario = 50m, Cantidad = 1m });
                // Suspender returns the held sale's id and empties the window.
                int id = venta.Suspender();
                Assert.Empty(venta.Lineas);

                var listado = Assert.Single(s.Pendientes.Listar());
                // Total 250 = 2 × 100 for the wax plus 50 for the service.
                Assert.Equal(new[] { 1m, 2m, 250m }, new[] { listado.Numero, listado.Partidas, listado.Total });
                venta.Retomar(s.Pendientes.ObtenerPorId(id));
                Assert.Equal(new[] { "Cera", "Lavado exterior" }, venta.Lineas.Select(l => l.Nombre));
                // The service line has ProductoId 0, so it is carried back without a product.
                Assert.Equal(new[] { cera.ProductoId, 0 }, venta.Lineas.Select(l => l.ProductoId));

                venta.Registrar(new[] { Efectivo(300m) }, out decimal cambio);
                Assert.Equal(50m, cambio);
                Assert.Empty(s.Pendientes.Listar());
                // After selling 2 the stock reads 8, so the three-argument Linea starts the
                // product at 10. Completing the held sale also removed it from the pending list.
                Assert.Equal(8m, s.Productos.ObtenerPorId(cera.ProductoId).Existencia);
            }
        }

        [Fact]
        public void OrdenDeLavado_SeCobraUnaVez_YLaBaseRechazaUnSegundoCobro()
        {
            using (var db = new BaseTemporal().Entrar().ConCaja())
            {
                var s = db.S;
                var completo = s.ServiciosLavado.Listar().Single(x => x.Nombre == "Lavado completo");
                int orden = s.OrdenesLavado.Crear(s.Vehiculos.Crear(new Vehiculo { Placa = "abc 123", Tipo = "auto" }), new[] { completo.Id }, "Luis", "", 1);

                // Charging is refused until the order has gone through Iniciar and MarcarLista.
                Assert.Throws<InvalidOperationException>(() => s.OrdenesLavado.Cobrar(orden, new[] { Efectivo(200m) }, 1, db.CajaId));
                s.OrdenesLavado.Iniciar(orden);
                s.OrdenesLavado.MarcarLista(orden);
                var cobro = s.OrdenesLavado.Cobrar(orden, new[] { Efectivo(200m) }, 1, db.CajaId);
                // 200 − 30 shows the full wash is charged at 170, the price the next block reuses.
                Assert.Equal(30m, cobro.Cambio);
                Assert.Equal("entregada", s.OrdenesLavado.ObtenerPorId(orden).Estado);
                // After delivery the service itself refuses a second charge.
                Assert.Throws<InvalidOperationException>(() => s.OrdenesLavado.Cobrar(orden, new[] { Efectivo(200m) }, 1, db.CajaId));

                // Otra ventana que leyó la orden antes del cobro llega hasta el repositorio: la base la rechaza.
                var lineas = new List<VentaLinea> { new VentaLinea { Nombre = "Lavado completo", Unidad = "servicio", PrecioUnitario = 170m, Cantidad = 1m } };
                // Passing the already charged order id straight to the sales repository is refused
                // too. The ventas count stays at 1.
                Assert.Throws<InvalidOperationException>(() => s.Ventas.RegistrarVentaConTotales(lineas, new[] { Efectivo(170m) }, 0m,
                    new TotalesVenta { Subtotal = 170m, Total = 170m }, 1, db.CajaId, orden, out _));
                Assert.Equal(1, db.Escalar<int>("SELECT COUNT(*) FROM ventas"));
            }
        }

        [Fact]
        public void Compra_DeDosProductos_SubeSusExistenciasYActualizaElCosto_SinPartidasSeRechaza()
        {
            using (var db = new BaseTemporal().Entrar())
            {
                var s = db.S;
                // The surrounding spaces are trimmed, as the purchase listing below shows.
                int proveedor = s.Proveedores.Crear(new Proveedor { Nombre = " Químicos del Norte " });
                int cera = s.Productos.Crear(new Producto { Nombre = "Cera", Costo = 40m, Existencia = 2m });
                int shampoo = s.Productos.Crear(new Producto { Nombre = "Shampoo", Costo = 20m, Existencia = 0m });

                // Como NuevaCompraForm, con "Actualizar costo" marcado.
                var compra = s.Compras.Registrar(new Compra { ProveedorId = proveedor, UsuarioId = 1, Detalles = new List<DetalleCompra> {
                    new DetalleCompra { ProductoId = cera, Cantidad = 3m, CostoUnitario = 45m },
                    new DetalleCompra { ProductoId = shampoo, Cantidad = 10m, CostoUnitario = 18m } } }, true);
                // 3 × 45 + 10 × 18 = 135 + 180 = 315.
                Assert.Equal(315m, compra.Total);
                // Wax 2 + 3 = 5 and shampoo 0 + 10 = 10. Each cost becomes the purchase cost
                // because the last Registrar argument is true.
                Assert.Equal(new[] { 5m, 45m, 10m, 18m }, new[] { s.Productos.ObtenerPorId(cera).Existencia, s.Productos.ObtenerPorId(cera).Costo,
                    s.Productos.ObtenerPorId(shampoo).Existencia, s.Productos.ObtenerPorId(shampoo).Costo });
                Assert.Equal("Químicos del Norte", Assert.Single(s.Compras.Listar(DateTime.Today, DateTime.Today, proveedor)).ProveedorNombre);

                // A purchase with no detail lines raises ArgumentException and stores nothing.
                Assert.Throws<ArgumentException>(() => s.Compras.Registrar(new Compra { ProveedorId = proveedor, UsuarioId = 1 }, true));
                Assert.Equal(1, db.Escalar<int>("SELECT COUNT(*) FROM compras"));
            }
        }

        [Fact]
        public void Vehiculo_ConPlacaYaRegistradaEscritaDeOtraForma_SeRechaza_YSeEncuentraPorElNombreDeSuCliente()
        {
            using (var db = new BaseTemporal().Entrar())
            {
                var s = db.S;
                int cliente = s.Clientes.Crear(new Cliente { Nombre = "Rosa Martínez", Telefono = "5551234" });
                int id = s.Vehiculos.Crear(new Vehiculo { Placa = "abc 123", Marca = "Nissan", Tipo = "auto", ClienteId = cliente });

                // "ABC123" clashes with the stored "abc 123", so plates are compared uppercase and
                // without spaces.
                Assert.Throws<ArgumentException>(() => s.Vehiculos.Crear(new Vehiculo { Placa = "ABC123", Tipo = "suv_pickup" }));
                // The search matches the owner's name regardless of case, and the plate comes back
                // normalized.
                var hallado = Assert.Single(s.Vehiculos.Listar("martínez"));
                Assert.Equal(new object[] { id, "ABC123", "Rosa Martínez" }, new object[] { hallado.Id, hallado.Placa, hallado.ClienteNombre });
            }
        }

        [Fact]
        public void Cancelacion_DevuelveEfectivoNetoYTarjeta_ReintegraExistencia_YNoSeRepite()
        {
            using (var db = new BaseTemporal().Entrar().ConCaja())
            {
                var s = db.S;
                var linea = db.Linea("Cera", 100m, 1m, 5m);
                // Price 100 paid with 40 by card and 100 in cash, so 40 in cash change.
                var venta = db.Vender(linea, Tarjeta(40m), Efectivo(100m));

                var r = s.Ventas.Cancelar(venta.Id, 1, "Cliente se arrepintió", true, db.CajaId);
                // Cash refunded is the net cash kept: 100 − 40 = 60. The card part is refunded as
                // paid.
                Assert.Equal(new[] { 60m, 40m, 0m }, new[] { r.Efectivo, r.Tarjeta, r.Transferencia });
                // Stock returns to 5: 5 − 1 sold + 1 restored.
                Assert.Equal(5m, s.Productos.ObtenerPorId(linea.ProductoId).Existencia);
                Assert.Equal(60m, db.Escalar<decimal>("SELECT monto FROM movimientos_caja WHERE tipo='devolucion'"));
                // A second cancellation throws and does not restore stock again.
                Assert.Throws<InvalidOperationException>(() => s.Ventas.Cancelar(venta.Id, 1, "Otra vez", true, db.CajaId));
                Assert.Equal(5m, s.Productos.ObtenerPorId(linea.ProductoId).Existencia);
            }
        }

        [Fact]
        public void Corte_EsperaFondoMasEfectivoNetoMasEntradasMenosSalidasYDevoluciones()
        {
            using (var db = new BaseTemporal().Entrar().ConCaja())
            {
                var s = db.S; int caja = db.CajaId;
                // Paid 150 for 100, so 50 change and 100 net cash.
                db.Vender(db.Linea("Cera", 100m, 1m), Efectivo(150m));
                var devuelta = db.Vender(db.Linea("Franela", 50m, 1m), Efectivo(50m));
                s.Caja.RegistrarEntrada(caja, 1, 30m, "Cambio");
                s.Caja.RegistrarSalida(caja, 1, 20m, "Garrafón");
                s.Ventas.Cancelar(devuelta.Id, 1, "Defecto", true, caja);

                // 500 + (150 − 50 + 50) + 30 − 20 − 50 = 610; se cuentan 600.
                var corte = s.Caja.RealizarCorte(caja, 1, 600m, "");
                // TotalVentas counts only the sale still standing (100). Diferencia is counted
                // minus expected: 600 − 610 = −10.
                Assert.Equal(new[] { 610m, -10m, 100m }, new[] { corte.EfectivoEsperado, corte.Diferencia, corte.TotalVentas });
                // The cut closes the register, so user 1 has none open and a second cut throws.
                Assert.Null(s.Caja.ObtenerAbiertaDeUsuario(1));
                Assert.Throws<InvalidOperationException>(() => s.Caja.RealizarCorte(caja, 1, 600m, ""));
                var guardado = Assert.Single(s.Caja.ListarCortes(DateTime.Today, DateTime.Today));
                Assert.Equal(-10m, guardado.Diferencia);
            }
        }
    }
}
