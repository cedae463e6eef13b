/*
 * Checks the SQLite database that BaseTemporal builds. A product created first must survive a
 * further DbInitializer.Inicializar run, which must leave the schema version, the folio counter,
 * the product triggers and the role permissions in place. A second test checks that a product key
 * equal to another product's barcode is refused while a repeated barcode is accepted.
 */
using System;
using System.Linq;
using AllaLia.Core.Models;
using AllaLia.Data.Database;
using AllaLia.Data.Repositories;
using Dapper;
using Xunit;

namespace AllaLia.Tests
{
    public class DataTests
    {
        [Fact]
        public void BaseNueva_SeCreaYSeAbreOtraVezConSusDatos()
        {
            using (var db = new BaseTemporal())
            {
                var productos = new ProductoRepository(db.Factory);
                int id = productos.Crear(new Producto { Nombre = "Shampoo", CodigoBarras = "111", Clave = "SHA", Unidad = "pieza", Activo = true, Existencia = 3 });

                // Runs the initializer over a database that already holds data; the Existencia
                // read below must still give 3, showing the row was neither dropped nor reset.
                DbInitializer.Inicializar(db.Factory);

                using (var c = db.Factory.CreateOpenConnection())
                {
                    Assert.Equal(DbInitializer.VersionEsquemaActual, c.ExecuteScalar<int>("PRAGMA user_version"));
                    Assert.Equal("1", c.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave='folio.consecutivo'"));
                    Assert.Equal(2, c.ExecuteScalar<int>("SELECT COUNT(*) FROM sqlite_master WHERE type='trigger' AND name LIKE 'trg_productos_%'"));
                }
                Assert.Equal(3m, productos.ObtenerPorId(id).Existencia);

                // El administrador (rol 1) tiene cada permiso de Permisos.cs; el cajero (rol 3) no hace cortes.
                var usuarios = new UsuarioRepository(db.Factory);
                // Every public field of Permisos is read as a static string. Role 1 must hold
                // exactly that sorted set, so a new permission constant that isn't granted to the
                // administrator fails here.
                var claves = typeof(Permisos).GetFields().Select(f => (string)f.GetValue(null)).ToList();
                Assert.Equal(claves.OrderBy(x => x), usuarios.ObtenerPermisosDeRol(1).OrderBy(x => x));
                Assert.DoesNotContain(Permisos.CajaCorte, usuarios.ObtenerPermisosDeRol(3));
            }
        }

        [Fact]
        public void Producto_ClaveIgualAlCodigoDeOtroSeRechaza()
        {
            using (var db = new BaseTemporal())
            {
                var productos = new ProductoRepository(db.Factory);
                productos.Crear(new Producto { Nombre = "Cera", CodigoBarras = "750100", Clave = "CERA", Unidad = "pieza", Activo = true });

                // ThrowsAny passes on any exception type, so only the rejection is proven, not
                // which check raised it.
                Assert.ThrowsAny<Exception>(() => productos.Crear(new Producto { Nombre = "Otra", Clave = "750100", Unidad = "pieza", Activo = true }));
                // Un código de barras repetido sí se permite.
                productos.Crear(new Producto { Nombre = "Cera 2", CodigoBarras = "750100", Unidad = "pieza", Activo = true });
            }
        }
    }
}
