using System;
using System.Collections.Generic;
using System.Linq;
using AllaLia.Core.Dtos;
using AllaLia.Core.Enums;
using AllaLia.Core.Models;
using AllaLia.Data.Repositories;
using AllaLia.Printing;
using AllaLia.Services;
using Dapper;
using Xunit;

namespace AllaLia.Tests
{
    /// <summary>Los servicios locales unidos como en AppServices.Crear, con el primer usuario (id 1) y su caja abierta.</summary>
    internal sealed class Tienda : IDisposable
    {
        public readonly BaseTemporal Db = new BaseTemporal();
        public readonly ConfiguracionService Config;
        public readonly ProductoService Productos;
        public readonly VentaService Ventas;
        public readonly CajaService Caja;
        public readonly int CajaId;

        public Tienda()
        {
            var f = Db.Factory;
            new FirstRunService(f).Completar("Ana", "ana", "secreta1", "Lavado Sol", "", "");
            Config = new ConfiguracionService(new ConfiguracionRepository(f));
            Productos = new ProductoService(new ProductoRepository(f), new CategoriaRepository(f), new InventarioRepository(f));
            Ventas = new VentaService(new VentaRepository(f), new ProductoRepository(f), Config, new ThermalTicketPrinter());
            Caja = new CajaService(new CajaRepository(f));
            CajaId = Caja.AbrirCaja(1, 500m).Id;
        }

        public VentaLinea Linea(string nombre, decimal precio, decimal cantidad, decimal existencia = 10m)
        {
            int id = Productos.Crear(new Producto { Nombre = nombre, PrecioVenta = precio, Existencia = existencia });
            return new VentaLinea { ProductoId = id, Nombre = nombre, Unidad = "pieza", PrecioUnitario = precio, Cantidad = cantidad };
        }

        public Venta Vender(VentaLinea linea, params PagoInput[] pagos) => Ventas.RegistrarVenta(new[] { linea }, pagos, 0m, 1, CajaId, out _);

        public T Escalar<T>(string sql) { using (var c = Db.Factory.CreateOpenConnection()) return c.ExecuteScalar<T>(sql); }

        public void Dispose() => Db.Dispose();
    }

    public class ServiciosLocalesTests
    {
        static PagoInput Efectivo(decimal m) => new PagoInput(MetodoPago.Efectivo, m);
        static PagoInput Tarjeta(decimal m) => new PagoInput(MetodoPago.Tarjeta, m);

        [Fact]
        public void Login_CincoFallosBloqueanAunConLaClaveCorrecta_YAlVencerUnAciertoLimpiaLosIntentos()
        {
            using (var t = new Tienda())
            {
                var repo = new UsuarioRepository(t.Db.Factory);
                var auth = new AuthService(repo);
                for (int i = 1; i < AuthService.MaxIntentos; i++) Assert.Null(auth.Login("ana", "mala"));
                Assert.Throws<InvalidOperationException>(() => auth.Login("ana", "mala"));
                Assert.Throws<InvalidOperationException>(() => auth.Login("ana", "secreta1"));

                // Vencido el bloqueo, la clave correcta entra y deja los intentos en cero.
                repo.RegistrarIntentoLogin(1, AuthService.MaxIntentos, DateTime.Now.AddMinutes(-1));
                Assert.NotNull(auth.Login(" ana ", "secreta1"));
                var u = repo.ObtenerPorNombreUsuario("ana");
                Assert.True(u.IntentosFallidos == 0 && u.BloqueadoHasta == null);
            }
        }

        [Fact]
        public void Venta_ConImpuestoYPagoMixto_DaCambio_DescuentaExistencia_YAvanzaElFolio()
        {
            using (var t = new Tienda())
            {
                t.Config.Guardar(ConfigKeys.ImpuestoActivo, "1");
                t.Config.Guardar(ConfigKeys.ImpuestoTasa, "0.16");
                t.Config.Guardar(ConfigKeys.ImpuestoIncluido, "0");
                var linea = t.Linea("Aromatizante", 100m, 2m, 5m);

                // 200 + 16 % = 232; la tarjeta cubre 100 y de 200 en efectivo se regresan 68.
                var venta = t.Ventas.RegistrarVenta(new[] { linea }, new[] { Tarjeta(100m), Efectivo(200m) }, 0m, 1, t.CajaId, out decimal cambio);
                Assert.Equal(new[] { 32m, 232m, 68m }, new[] { venta.Impuesto, venta.Total, cambio });
                Assert.Equal("Folio 000000001", venta.Folio);
                Assert.Equal(3m, t.Productos.ObtenerPorId(linea.ProductoId).Existencia);
                Assert.Equal(-2m, t.Escalar<decimal>("SELECT cantidad FROM inventario_movimientos WHERE tipo='venta'"));

                Assert.Throws<InvalidOperationException>(() => t.Ventas.RegistrarVenta(new[] { linea }, new[] { Tarjeta(300m) }, 0m, 1, t.CajaId, out _));
                Assert.Equal("Folio 000000002", t.Vender(linea, Efectivo(232m)).Folio);
            }
        }

        [Fact]
        public void OrdenDeLavado_SeCobraUnaVez_YLaBaseRechazaUnSegundoCobro()
        {
            using (var t = new Tienda())
            {
                var f = t.Db.Factory;
                var servicios = new ServicioLavadoService(new ServicioLavadoRepository(f));
                var vehiculos = new VehiculoService(new VehiculoRepository(f));
                var ordenes = new OrdenLavadoService(new OrdenLavadoRepository(f), new VehiculoRepository(f), new ServicioLavadoRepository(f), t.Ventas);
                servicios.AsegurarCatalogoInicial();
                var completo = servicios.Listar().Single(s => s.Nombre == "Lavado completo");
                int orden = ordenes.Crear(vehiculos.Crear(new Vehiculo { Placa = "abc 123", Tipo = "auto" }), new[] { completo.Id }, "Luis", "", 1);

                Assert.Throws<InvalidOperationException>(() => ordenes.Cobrar(orden, new[] { Efectivo(200m) }, 1, t.CajaId));
                ordenes.Iniciar(orden);
                ordenes.MarcarLista(orden);
                var cobro = ordenes.Cobrar(orden, new[] { Efectivo(200m) }, 1, t.CajaId);
                Assert.Equal(30m, cobro.Cambio);
                Assert.Equal("entregada", ordenes.ObtenerPorId(orden).Estado);
                Assert.Throws<InvalidOperationException>(() => ordenes.Cobrar(orden, new[] { Efectivo(200m) }, 1, t.CajaId));

                // Otra ventana que leyó la orden antes del cobro llega hasta el repositorio: la base la rechaza.
                var lineas = new List<VentaLinea> { new VentaLinea { Nombre = "Lavado completo", Unidad = "servicio", PrecioUnitario = 170m, Cantidad = 1m } };
                Assert.Throws<InvalidOperationException>(() => t.Ventas.RegistrarVentaConTotales(lineas, new[] { Efectivo(170m) }, 0m,
                    new TotalesVenta { Subtotal = 170m, Total = 170m }, 1, t.CajaId, orden, out _));
                Assert.Equal(1, t.Escalar<int>("SELECT COUNT(*) FROM ventas"));
            }
        }

        [Fact]
        public void Cancelacion_DevuelveEfectivoNetoYTarjeta_ReintegraExistencia_YNoSeRepite()
        {
            using (var t = new Tienda())
            {
                var linea = t.Linea("Cera", 100m, 1m, 5m);
                var venta = t.Vender(linea, Tarjeta(40m), Efectivo(100m));

                var r = t.Ventas.Cancelar(venta.Id, 1, "Cliente se arrepintió", true, t.CajaId);
                Assert.Equal(new[] { 60m, 40m, 0m }, new[] { r.Efectivo, r.Tarjeta, r.Transferencia });
                Assert.Equal(5m, t.Productos.ObtenerPorId(linea.ProductoId).Existencia);
                Assert.Equal(60m, t.Escalar<decimal>("SELECT monto FROM movimientos_caja WHERE tipo='devolucion'"));
                Assert.Throws<InvalidOperationException>(() => t.Ventas.Cancelar(venta.Id, 1, "Otra vez", true, t.CajaId));
                Assert.Equal(5m, t.Productos.ObtenerPorId(linea.ProductoId).Existencia);
            }
        }

        [Fact]
        public void Corte_EsperaFondoMasEfectivoNetoMasEntradasMenosSalidasYDevoluciones()
        {
            using (var t = new Tienda())
            {
                t.Vender(t.Linea("Cera", 100m, 1m), Efectivo(150m));
                var devuelta = t.Vender(t.Linea("Franela", 50m, 1m), Efectivo(50m));
                t.Caja.RegistrarEntrada(t.CajaId, 1, 30m, "Cambio");
                t.Caja.RegistrarSalida(t.CajaId, 1, 20m, "Garrafón");
                t.Ventas.Cancelar(devuelta.Id, 1, "Defecto", true, t.CajaId);

                // 500 + (150 − 50 + 50) + 30 − 20 − 50 = 610; se cuentan 600.
                var corte = t.Caja.RealizarCorte(t.CajaId, 1, 600m, "");
                Assert.Equal(new[] { 610m, -10m, 100m }, new[] { corte.EfectivoEsperado, corte.Diferencia, corte.TotalVentas });
                Assert.Null(t.Caja.ObtenerAbiertaDeUsuario(1));
                Assert.Throws<InvalidOperationException>(() => t.Caja.RealizarCorte(t.CajaId, 1, 600m, ""));
                var guardado = Assert.Single(t.Caja.ListarCortes(DateTime.Today, DateTime.Today));
                Assert.Equal(-10m, guardado.Diferencia);
            }
        }

        [Fact]
        public void VentaEnEspera_SeGuardaConSuTotal_SeRetomaConSusPartidas_YSeElimina()
        {
            using (var t = new Tienda())
            {
                var pendientes = new PendienteService(new PendienteRepository(t.Db.Factory));
                var p = new Pendiente { UsuarioId = 1, Etiqueta = "Sr. Pérez", DescuentoGeneral = 10m };
                p.Lineas.Add(t.Linea("Cera", 100m, 2m));
                p.Lineas.Add(new VentaLinea { Nombre = "Lavado exterior", Unidad = "servicio", PrecioUnitario = 50m, Cantidad = 1m });
                int id = pendientes.Guardar(p);

                var listado = Assert.Single(pendientes.Listar());
                Assert.Equal(new[] { 1m, 2m, 240m }, new[] { listado.Numero, listado.Partidas, listado.Total });
                var retomado = pendientes.ObtenerPorId(id);
                Assert.Equal(new[] { "Cera", "Lavado exterior" }, retomado.Lineas.Select(l => l.Nombre));
                Assert.Equal(p.Lineas[0].ProductoId, retomado.Lineas[0].ProductoId);
                Assert.Equal(2m, retomado.Lineas[0].Cantidad);

                pendientes.Eliminar(id);
                Assert.Empty(pendientes.Listar());
            }
        }
    }
}
