using Dapper;
using AllaLia.Core.Interfaces;

namespace AllaLia.Data.Repositories
{
    public class MantenimientoRepository : RepositoryBase, IMantenimientoRepository
    {
        public MantenimientoRepository(IDbConnectionFactory factory) : base(factory) { }

        // Limpia TODOS los datos del negocio (catálogos, operaciones, caja, red
        // y auditoría) y reinicia el folio a 1. NO toca roles ni usuarios: el
        // administrador que realiza la operación sigue pudiendo entrar.
        // La lista es explícita (nunca se deriva del esquema) y se ejecuta en
        // orden de dependencia dentro de una sola transacción, para no dejar
        // datos a medias si algo falla a mitad de camino.
        public void RestablecerAlPuntoInicial()
        {
            // Order matters. Tables that reference others are emptied first, so foreign keys never
            // block a delete. A new table must go after everything that references it.
            var tablas = new[]
            {
                // Operaciones dependientes (FK) antes que las tablas base.
                "detalle_ordenes_lavado",
                "ordenes_lavado",
                "vehiculos",
                "detalle_ventas",
                "pagos_venta",
                "ventas",
                "inventario_movimientos",
                "movimientos_caja",
                "cortes_caja",
                "caja_sesiones",
                "recepciones_partidas",
                "recepciones_compartidas",
                "red_operaciones",
                "detalle_compras",
                "compras",
                "pendientes_detalle",
                "pendientes",
                "promociones",
                // Catálogos y datos base.
                "productos",
                "categorias",
                "clientes",
                "proveedores",
                // Auditoría al final (puede haberse escrito antes de limpiar).
                "auditoria",
            };
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                // Table names are concatenated into the SQL, and they come only from the fixed
                // array above. After the deletes, the folio row is updated but never created if it
                // is missing.
                foreach (var tabla in tablas)
                    c.Execute("DELETE FROM " + tabla, null, tx);

                // Reinicia el folio a 1: la siguiente venta será la 1.
                c.Execute("UPDATE configuracion SET valor = '1' WHERE clave = 'folio.consecutivo'", null, tx);
                tx.Commit();
            }

            // VACUUM no puede ejecutarse dentro de una transacción: va después
            // del COMMIT y usa una conexión independiente. Recupera el espacio
            // en disco y deja la BD en un estado limpio.
            using (var c = Open())
                c.Execute("VACUUM");
        }
    }
}
