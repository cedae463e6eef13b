using System;
using System.Linq;
using AllaLia.Core.Models;
using AllaLia.UI.Forms;
using AllaLia.UI.RecepcionRed;
using Xunit;

namespace AllaLia.Tests
{
    /// <summary>
    /// Dos cajas en un proceso, como las une ConexionRecepcionForm: la principal (A) con la red activa en el
    /// puerto fijo y una segunda caja (B) vinculada por 127.0.0.1 y con "ana" de la principal en sesión.
    /// EstadoRecepcion lee ALLALIA_DATA_DIR en cada uso: el certificado se lee con la carpeta de A, y el
    /// vínculo y los pendientes de la terminal con la de B (BaseTemporal la deja puesta al crearse).
    /// </summary>
    internal sealed class DosCajas : IDisposable
    {
        public const string Codigo = "7501000000017";
        public BaseTemporal A, B;
        public Client Cliente;
        public Response Sesion;
        public VinculoRecepcion Vinculo;
        public int ProductoId, ProveedorId;

        public DosCajas()
        {
            try
            {
                A = new BaseTemporal().Entrar();
                ProveedorId = A.S.Proveedores.Crear(new Proveedor { Nombre = "Distribuidora Norte" });
                ProductoId = A.S.Productos.Crear(new Producto { Nombre = "Shampoo 1 L", CodigoBarras = Codigo, Unidad = "pieza", Costo = 40m, PrecioVenta = 70m, Existencia = 5m });
                // "Activar red" y "Copiar vínculo" en la principal (ALLALIA_DATA_DIR = A: crea y lee su certificado).
                A.S.ConfigurarRecepcionEnRed(true);
                var copiado = A.S.ServidorRecepcion.Vinculo("127.0.0.1");

                B = new BaseTemporal().Entrar();
                // "Vincular caja" en B: el vínculo pegado, un equipo nuevo, "pair" y conexion.json (carpeta de B).
                var nuevo = Wire.Decode<VinculoRecepcion>(Convert.FromBase64String(copiado));
                nuevo.Equipo = Guid.NewGuid().ToString("N");
                var par = new Client(nuevo).Send(new Request { Action = "pair", Code = nuevo.Codigo, Name = Environment.MachineName });
                nuevo.Token = par.Token; nuevo.Sucursal = par.Name; nuevo.Codigo = null;
                EstadoRecepcion.Save("conexion.json", nuevo);
                // "Entrar a la sucursal" con el vínculo guardado y un usuario de la principal.
                Vinculo = EstadoRecepcion.Read<VinculoRecepcion>("conexion.json");
                Cliente = new Client(Vinculo);
                Sesion = Cliente.Send(new Request { Action = "login", Name = "ana", Password = "secreta1" });
            }
            catch { Dispose(); throw; }
        }

        public RecepcionCompartida Abrir(string folio) =>
            Cliente.Send(new Request { Action = "reception-open", Recepcion = new RecepcionSolicitud { ProveedorId = ProveedorId, Folio = folio } }).Recepcion;

        public RecepcionCompartida Obtener(int id) =>
            Cliente.Send(new Request { Action = "reception-get", Recepcion = new RecepcionSolicitud { Id = id } }).Recepcion;

        /// <summary>B antes que A: la principal cierra su servidor (CerrarFuncionesRecepcion) y libera el puerto.</summary>
        public void Dispose() { B?.Dispose(); A?.Dispose(); }
    }

    public class LanTests
    {
        [Fact]
        public void CajaVinculada_EscaneaYConfirmaLaFactura_LaPrincipalRegistraLaCompraYSubeLaExistencia()
        {
            using (var d = new DosCajas())
            {
                Assert.True(d.Sesion.CanUseReception);
                Assert.Equal("Lavado Sol", d.Vinculo.Sucursal);
                // Lo que pide RecepcionCompartidaForm al abrir y con "Abrir factura".
                Assert.Equal(d.ProveedorId, d.Cliente.Send(new Request { Action = "reception-suppliers" }).ReceptionSuppliers.Single().Id);
                var r = d.Abrir("F-1001");
                // Las escrituras pasan por la terminal de B (guarda cada una en la carpeta de B hasta la respuesta).
                var terminal = new RecepcionTerminal(d.Cliente, d.Sesion.UserId, d.Vinculo.Equipo);
                for (int i = 0; i < 3; i++)
                    Assert.Equal(d.ProductoId, terminal.Registrar("reception-scan", new RecepcionSolicitud { Id = r.Id, Codigo = DosCajas.Codigo }));
                r = d.Obtener(r.Id);
                Assert.Equal(3m, r.Lineas.Single().Cantidad);

                int compraId = terminal.Registrar("reception-confirm", new RecepcionSolicitud { Id = r.Id, Revision = r.Revision, ActualizarCosto = true });
                Assert.Null(terminal.Pendiente);
                Assert.Equal(compraId, d.Obtener(r.Id).CompraId);
                var compra = d.A.S.Compras.Listar(DateTime.Today.AddDays(-1), DateTime.Today, null).Single();
                Assert.Equal(compraId, compra.Id);
                Assert.Equal(120m, compra.Total);
                Assert.Equal(3m, d.A.S.Compras.ObtenerPorId(compraId).Detalles.Single().Cantidad);
                Assert.Equal(8m, d.A.S.Productos.ObtenerPorId(d.ProductoId).Existencia);
            }
        }

        [Fact]
        public void EscrituraRepetida_ConElMismoIdentificador_SeAplicaUnaVez_YConOtrosDatosSeRechaza()
        {
            using (var d = new DosCajas())
            {
                var r = d.Abrir("F-2002");
                // Una escritura cuya respuesta se perdió: la terminal la reenvía igual, con su misma operación (Recuperar).
                var escaneo = new Request { Action = "reception-scan", Operation = Guid.NewGuid().ToString("N"), Recepcion = new RecepcionSolicitud { Id = r.Id, Codigo = DosCajas.Codigo } };
                Assert.Equal(d.ProductoId, d.Cliente.Send(escaneo).OperationResult);
                Assert.Equal(d.ProductoId, d.Cliente.Send(escaneo).OperationResult);
                Assert.Equal(1m, d.Obtener(r.Id).Lineas.Single().Cantidad);

                escaneo.Recepcion.Codigo = "otro";
                Assert.True(Assert.Throws<ServerRejectedException>(() => d.Cliente.Send(escaneo)).OperationRejected);
                Assert.Equal(1m, d.Obtener(r.Id).Lineas.Single().Cantidad);
            }
        }
    }
}
