using System;
using System.Data;
using System.IO;
using System.Reflection;
using Dapper;
using Microsoft.Data.Sqlite;

namespace AllaLia.Data.Database
{
    public static class DbInitializer
    {
        /// <summary>Versión actual del esquema. Se incrementará en cada migración.</summary>
        public const int VersionEsquemaActual = 7;

        /// <summary>
        /// Set by the first ConfigurarDapper call so later calls return immediately; it lives for
        /// the whole process, not per database.
        /// </summary>
        private static bool _dapperConfigured;

        /// <summary>Crea el esquema la primera vez y aplica migraciones pendientes existentes.</summary>
        public static void Inicializar(Core.Interfaces.IDbConnectionFactory factory)
        {
            // Runs before any connection opens, so repositories that map rows later already have
            // underscore matching enabled.
            ConfigurarDapper();
                        using (IDbConnection conn = factory.CreateOpenConnection())
            using (IDbCommand check = conn.CreateCommand())
            {
                // Counts user tables and skips SQLite's internal sqlite_ tables; zero means a
                // brand-new empty file, and the ownership check is skipped for it.
                check.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'";
                if (Convert.ToInt32(check.ExecuteScalar()) > 0)
                {
                    // A non-empty file must contain both tables. For example, a database holding
                    // only vehiculos yields 1 and is rejected before any backup or schema script
                    // touches it.
                    check.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('ordenes_lavado','vehiculos')";
                    if (Convert.ToInt32(check.ExecuteScalar()) != 2)
                        throw new InvalidOperationException("La base existente no pertenece a AllaLia. Recupera únicamente el respaldo de este sistema.");
                }
            }
// Uses its own connection before any DDL runs, so a failed backup stops startup with the schema
// untouched.
RespaldarSiHayActualizacion(factory);
            using (IDbConnection conn = factory.CreateOpenConnection())
            {
                // WAL mode is stored in the database file, while synchronous = NORMAL applies only
                // to this connection.
                Ejecutar(conn, "PRAGMA journal_mode = WAL;");
                Ejecutar(conn, "PRAGMA synchronous = NORMAL;");

                // The embedded script runs on every start, so it has to be re-runnable against an
                // already populated database.
                Ejecutar(conn, LeerSchema());

                // Migrations run after the base script, so the tables they alter already exist.
                AplicarMigraciones(conn);

                // Runs outside any transaction, so each CREATE INDEX takes effect on its own.
                AsegurarIndicesUnicos(conn);

                using (IDbTransaction tx = conn.BeginTransaction())
                {
        // The whole index and trigger batch shares one transaction; if any statement throws, the
        // transaction is disposed without Commit and none of the batch is kept.
        AsegurarCodigosProductos(conn, tx);
                    tx.Commit();
                }
            }
        }

        /// <summary>
        /// Copies the whole database into a respaldos-actualizacion folder beside the file, but
        /// only when user_version is below VersionEsquemaActual and a usuarios table exists.
        /// Up-to-date or newer versions, and databases without usuarios, return without a copy. Any
        /// failure, including a connection that is not a SqliteConnection, is rethrown wrapped in
        /// InvalidOperationException, so Inicializar stops before the schema changes.
        /// </summary>
        private static void RespaldarSiHayActualizacion(Core.Interfaces.IDbConnectionFactory factory)
        {
            try
            {
                using (IDbConnection conn = factory.CreateOpenConnection())
                {
                    int version;
                    using (IDbCommand c = conn.CreateCommand())
                    {
                        c.CommandText = "PRAGMA user_version;";
                        version = Convert.ToInt32(c.ExecuteScalar());
                    }
                    // Newer versions also return here; AplicarMigraciones rejects them later.
                    if (version >= VersionEsquemaActual) return;
                    var sqlite = conn as SqliteConnection
                        ?? throw new InvalidOperationException("El respaldo requiere una conexión SQLite local.");
                    int existe;
                    using (IDbCommand c = conn.CreateCommand())
                    {
                        c.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='usuarios'";
                        existe = Convert.ToInt32(c.ExecuteScalar());
                    }
                    if (existe == 0) return; // base nueva: no hay datos que respaldar

                    // DataSource is made absolute first, so a relative database path resolves
                    // against the current directory before its folder is taken.
                    string carpeta = Path.Combine(
                        Path.GetDirectoryName(Path.GetFullPath(sqlite.DataSource)),
                        "respaldos-actualizacion");
                    Directory.CreateDirectory(carpeta);
                    // Produces a name such as antes-de-actualizar-v5-<local timestamp>-<32 hex
                    // digits>.db; the GUID keeps two backups taken in the same second from
                    // colliding.
                    string ruta = Path.Combine(carpeta,
                        "antes-de-actualizar-v" + version +
                        "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") +
                        "-" + Guid.NewGuid().ToString("N") + ".db");
                    var builder = new SqliteConnectionStringBuilder { DataSource = ruta };
                    using (var destino = new SqliteConnection(builder.ToString()))
                    {
                        destino.Open();
                        // Uses SQLite's online backup to copy the source database into the freshly
                        // opened destination file.
                        sqlite.BackupDatabase(destino);
                        using (var check = destino.CreateCommand())
                        {
                            check.CommandText = "PRAGMA integrity_check";
                            // integrity_check returns the single text 'ok' for a sound copy; any
                            // other result fails the backup.
                            if (Convert.ToString(check.ExecuteScalar()) != "ok")
                                throw new IOException("El respaldo no superó la comprobación de integridad.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("No se pudo respaldar la base antes de actualizar. No se modificó el esquema.", ex);
            }
        }

        /// <summary>
        /// Reads user_version and applies each pending step in ascending order, and each step
        /// records its number so a later start resumes after it. For example, a file at version 3
        /// runs only steps 4 through 7.
        /// </summary>
        private static void AplicarMigraciones(IDbConnection conn)
        {
            int version;
            using (IDbCommand c = conn.CreateCommand())
            {
                c.CommandText = "PRAGMA user_version;";
                version = Convert.ToInt32(c.ExecuteScalar());
            }

            if (version > VersionEsquemaActual)
                throw new InvalidOperationException("La base de datos pertenece a una versión más nueva de AllaLia.");

            // Version 0 is only stamped as 1 here; the tables themselves come from the base schema
            // script.
            if (version < 1)
            {
                Ejecutar(conn, "PRAGMA user_version = 1;");
                version = 1;
            }
            if (version < 2)
            {
                // Because AgregarColumnaSiFalta checks first, these calls run again without error
                // if an earlier start stopped before the version was written.
                AgregarColumnaSiFalta(conn, "usuarios", "intentos_fallidos", "INTEGER NOT NULL DEFAULT 0");
                AgregarColumnaSiFalta(conn, "usuarios", "bloqueado_hasta", "TEXT");
                Ejecutar(conn, "PRAGMA user_version = 2;");
                version = 2;
            }
            if (version < 3)
            {
                AgregarColumnaSiFalta(conn, "pendientes", "descuento_general", "TEXT NOT NULL DEFAULT '0'");
                AgregarColumnaSiFalta(conn, "pendientes_detalle", "producto_fecha_modificacion", "TEXT");
                AgregarColumnaSiFalta(conn, "detalle_ventas", "costo_unitario", "TEXT NOT NULL DEFAULT '0'");
                // Backfills old sale lines with the product's current cost. Only rows still at the
                // '0' default change, and lines whose product is missing or has a NULL cost keep
                // '0'.
                Ejecutar(conn, "UPDATE detalle_ventas SET costo_unitario = COALESCE((SELECT costo FROM productos WHERE productos.id = detalle_ventas.producto_id), '0') WHERE costo_unitario = '0'");
                Ejecutar(conn, "PRAGMA user_version = 3;");
                version = 3;
            }
            if (version < 4)
            {
                // Limpieza idempotente de la configuración de la balanza.
                Ejecutar(conn, "DELETE FROM configuracion WHERE clave LIKE 'balanza.%';");
                Ejecutar(conn, "PRAGMA user_version = 4;");
                version = 4;
            }
            if (version < 5)
            {
                // Distingue productos vendibles de insumos; los insumos
                // conocidos se marcan como no vendibles.
                AgregarColumnaSiFalta(conn, "productos", "es_vendible", "INTEGER NOT NULL DEFAULT 1");
                AgregarColumnaSiFalta(conn, "productos", "es_insumo", "INTEGER NOT NULL DEFAULT 0");
                // These statements change only NULL values; the NOT NULL DEFAULT columns added
                // above already fill existing rows.
                Ejecutar(conn, "UPDATE productos SET es_vendible = 1 WHERE es_vendible IS NULL;");
                Ejecutar(conn, "UPDATE productos SET es_insumo = 0 WHERE es_insumo IS NULL;");
                // A row is reclassified only when its barcode and clave both match one of the
                // listed pairs; products whose values have since changed keep the defaults.
                Ejecutar(conn, "UPDATE productos SET es_vendible = 0, es_insumo = 1 WHERE (codigo_barras='750000000001' AND clave='SHA5') OR (codigo_barras='750000000002' AND clave='CERA') OR (codigo_barras='750000000003' AND clave='DESG') OR (codigo_barras='750000000004' AND clave='LLAN') OR (codigo_barras='750000000007' AND clave='GUAN') OR (codigo_barras='750000000008' AND clave='BOLS');");
                Ejecutar(conn, "PRAGMA user_version = 5;");
                version = 5;
            }
            if (version < 6)
            {
                // Marca de promoción en los pendientes; apagada por defecto.
                AgregarColumnaSiFalta(conn, "pendientes_detalle", "es_promocion", "INTEGER NOT NULL DEFAULT 0");
                Ejecutar(conn, "PRAGMA user_version = 6;");
            }

            if (version < 7)
            {
                // The three embedded scripts and the version bump share one transaction, so an
                // error in any of them rolls all of them back and leaves user_version at its
                // previous value.
                using (IDbTransaction tx=conn.BeginTransaction())
                {
                    EjecutarOnline(conn,tx,LeerOnline("online-schema.sql"));
                    EjecutarOnline(conn,tx,LeerOnline("transfers-schema.sql"));
                    EjecutarOnline(conn,tx,LeerOnline("transfer-returns-schema.sql"));
                    EjecutarOnline(conn,tx,"PRAGMA user_version=7;"); tx.Commit();
                }
            }
        }

        /// <summary>Añade una columna sólo si no existe (la comparación ignora mayúsculas).</summary>
        private static void AgregarColumnaSiFalta(IDbConnection conn, string tabla, string columna, string definicion)
        {
            bool existe = false;
            using (IDbCommand c = conn.CreateCommand())
            {
                // table_info returns one row per column with the column name at index 1; a table
                // that does not exist returns no rows, and the ALTER that follows then fails.
                c.CommandText = "PRAGMA table_info(" + tabla + ");";
                using (IDataReader r = c.ExecuteReader())
                    while (r.Read())
                        if (string.Equals(Convert.ToString(r[1]), columna, StringComparison.OrdinalIgnoreCase))
                        { existe = true; break; }
            }
            if (!existe)
                Ejecutar(conn, "ALTER TABLE " + tabla + " ADD COLUMN " + columna + " " + definicion + ";");
        }

        /// <summary>
        /// Both triggers compare values after TRIM and case-insensitively. On insert, a non-empty
        /// clave must match no existing clave or barcode, and a non-empty barcode must match no
        /// existing clave, so two products may repeat the same barcode. On update, the same checks
        /// exclude the row itself and fire only when the value changed. Example: inserting clave '
        /// cera ' aborts if another product has clave 'CERA'.
        /// </summary>
        private static void AsegurarCodigosProductos(IDbConnection conn, IDbTransaction tx)
        {
            // SQLite no permite agregar restricciones UNIQUE después de crear
            // una tabla. Los índices por expresión aceleran la búsqueda y los
            // triggers rechazan cualquier INSERT/UPDATE directo cuya clave o
            // código de barras choque con la clave de otro producto, sin
            // depender del repositorio. Los valores vacíos se excluyen para
            // permitir NULL y productos sin código.
            using (IDbCommand c = conn.CreateCommand())
            {
                // Microsoft.Data.Sqlite refuses to run a command on a connection with an open
                // transaction unless the command is bound to that transaction.
                c.Transaction = tx;
                c.CommandText = @"
CREATE INDEX IF NOT EXISTS idx_productos_sku_normalizado ON productos(TRIM(clave) COLLATE NOCASE);
CREATE INDEX IF NOT EXISTS idx_productos_barras_normalizado ON productos(TRIM(codigo_barras) COLLATE NOCASE);

CREATE TRIGGER IF NOT EXISTS trg_productos_identificadores_alta
BEFORE INSERT ON productos
BEGIN
    SELECT RAISE(ABORT, 'La clave / SKU coincide con un SKU o código de barras de otro producto.')
    WHERE NULLIF(TRIM(NEW.clave), '') IS NOT NULL AND EXISTS (
        SELECT 1 FROM productos
        WHERE TRIM(clave) COLLATE NOCASE = TRIM(NEW.clave)
           OR TRIM(codigo_barras) COLLATE NOCASE = TRIM(NEW.clave)
    );
    SELECT RAISE(ABORT, 'El código de barras coincide con la clave / SKU de otro producto.')
    WHERE NULLIF(TRIM(NEW.codigo_barras), '') IS NOT NULL AND EXISTS (
        SELECT 1 FROM productos WHERE TRIM(clave) COLLATE NOCASE = TRIM(NEW.codigo_barras)
    );
END;

CREATE TRIGGER IF NOT EXISTS trg_productos_identificadores_edicion
BEFORE UPDATE OF clave, codigo_barras ON productos
BEGIN
    SELECT RAISE(ABORT, 'La clave / SKU coincide con un SKU o código de barras de otro producto.')
    WHERE NULLIF(TRIM(NEW.clave), '') IS NOT NULL
      AND TRIM(NEW.clave) COLLATE NOCASE IS NOT TRIM(OLD.clave)
      AND EXISTS (
        SELECT 1 FROM productos WHERE id <> OLD.id
          AND (TRIM(clave) COLLATE NOCASE = TRIM(NEW.clave)
               OR TRIM(codigo_barras) COLLATE NOCASE = TRIM(NEW.clave))
    );
    SELECT RAISE(ABORT, 'El código de barras coincide con la clave / SKU de otro producto.')
    WHERE NULLIF(TRIM(NEW.codigo_barras), '') IS NOT NULL
      AND NEW.codigo_barras IS NOT OLD.codigo_barras
      AND EXISTS (
        SELECT 1 FROM productos
        WHERE id <> OLD.id AND TRIM(clave) COLLATE NOCASE = TRIM(NEW.codigo_barras)
    );
END;
";
                // Runs every statement in the batch. IF NOT EXISTS lets reruns pass, but a trigger
                // that already exists is not replaced by an edited definition.
                c.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Each index is created only when its duplicate query returns 0; otherwise startup
        /// continues without that index and the check repeats on the next start. Example: two
        /// 'abierta' sessions for one user give 1, so ux_caja_abierta_usuario is skipped.
        /// </summary>
        private static void AsegurarIndicesUnicos(IDbConnection conn)
        {
            // Los índices únicos sólo se crean cuando una consulta confirma
            // ausencia de duplicados reales; nunca se limpia dinero/corte
            // automáticamente.
            if (EscalarInt(conn, "SELECT COUNT(1) FROM (SELECT usuario_id FROM caja_sesiones WHERE estado='abierta' GROUP BY usuario_id HAVING COUNT(1) > 1)") == 0)
                Ejecutar(conn, "CREATE UNIQUE INDEX IF NOT EXISTS ux_caja_abierta_usuario ON caja_sesiones(usuario_id) WHERE estado='abierta';");
            if (EscalarInt(conn, "SELECT COUNT(1) FROM (SELECT caja_sesion_id FROM cortes_caja GROUP BY caja_sesion_id HAVING COUNT(1) > 1)") == 0)
                Ejecutar(conn, "CREATE UNIQUE INDEX IF NOT EXISTS ux_corte_por_caja ON cortes_caja(caja_sesion_id);");
        }

        private static int EscalarInt(IDbConnection conn, string sql)
        {
            using (IDbCommand c = conn.CreateCommand())
            {
                c.CommandText = sql;
                // SQLite returns COUNT as a boxed Int64, and Convert.ToInt32 narrows it to int.
                return Convert.ToInt32(c.ExecuteScalar());
            }
        }

        /// <summary>
        /// Can be called on its own as well as from Inicializar; after the first call, the static
        /// flag makes it return at once.
        /// </summary>
        public static void ConfigurarDapper()
        {
            if (_dapperConfigured) return;
            // Permite que Dapper mapee columnas snake_case SQLite -> Propiedades PascalCase C#
            // Ej: Unidad <- unidad, MarcaAuto <- marca_auto, Anio <- anio, CostoUnitario <- costo_unitario
            Dapper.DefaultTypeMap.MatchNamesWithUnderscores = true;
            _dapperConfigured = true;
        }

        private static void Ejecutar(IDbConnection conn, string sql)
        {
            using (IDbCommand c = conn.CreateCommand())
            {
                c.CommandText = sql;
                c.ExecuteNonQuery();
            }
        }

        private static string LeerSchema()
        {
            Assembly asm = typeof(DbInitializer).Assembly;
            // The resource name is the assembly name plus ".Database.schema.sql"; a missing
            // resource throws instead of yielding empty SQL.
            string resource = asm.GetName().Name + ".Database.schema.sql";
            using (Stream s = asm.GetManifestResourceStream(resource))
            {
                if (s == null)
                    throw new InvalidOperationException("No se encontró el recurso de esquema: " + resource);
                using (StreamReader r = new StreamReader(s))
                    return r.ReadToEnd();
            }
        }
        /// <summary>
        /// Uses the same naming scheme as LeerSchema for any file under Database, but its error
        /// message does not include the resource name.
        /// </summary>
        private static string LeerOnline(string name)
        { Assembly a=typeof(DbInitializer).Assembly;
          using(var s=a.GetManifestResourceStream(a.GetName().Name+".Database."+name))
          { if(s==null) throw new InvalidOperationException("No se encontró el esquema de servicios."); using(var r=new StreamReader(s)) return r.ReadToEnd(); }}
        /// <summary>
        /// Binding to tx is needed because AplicarMigraciones holds a transaction open while these
        /// scripts run.
        /// </summary>
        private static void EjecutarOnline(IDbConnection c,IDbTransaction tx,string sql)
        { using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText=sql;cmd.ExecuteNonQuery();}}
    }
}
