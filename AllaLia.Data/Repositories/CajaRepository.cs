/*
 * Cash register persistence over SQL through Dapper: it opens sessions, looks up open ones,
 * records cash movements, computes the cut and closes a session. Each public method opens its own
 * connection, and only Cerrar uses a transaction. A session counts as open while its estado is
 * 'abierta', and every open-session lookup reuses SqlAbiertas with a condition appended. The
 * expected order is Abrir, then movements against the session Id, then CalcularCorte, then Cerrar
 * once the caller has filled in the counted cash. Cerrar fails if the session was already closed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dapper;
using AllaLia.Core.Interfaces;
using AllaLia.Core.Models;

namespace AllaLia.Data.Repositories
{
    public class CajaRepository : RepositoryBase, ICajaRepository
    {
        /// <summary>
        /// The trailing space lets callers append "AND ..." or "ORDER BY ..." directly. The inner
        /// join to usuarios leaves out any session whose user row is missing.
        /// </summary>
        private const string SqlAbiertas = "SELECT s.id, u.nombre AS UsuarioNombre, s.fecha_apertura, s.monto_inicial " +
                                           "FROM caja_sesiones s JOIN usuarios u ON u.id = s.usuario_id WHERE s.estado = 'abierta' ";

        public CajaRepository(IDbConnectionFactory factory) : base(factory) { }

        public CajaSesion Abrir(int usuarioId, decimal montoInicial)
        {
            using (var c = Open())
            {
                // The new row is read back through Abierta rather than by its inserted Id, so the
                // returned object carries the user's name from the join.
                c.Execute("INSERT INTO caja_sesiones (usuario_id, estado, fecha_apertura, monto_inicial) VALUES (@usuarioId, 'abierta', @ahora, @montoInicial)",
                    new { usuarioId, ahora = DateTime.Now, montoInicial });
                return Abierta(c, usuarioId);
            }
        }

        /// <summary>Null cuando el usuario no tiene caja abierta.</summary>
        public CajaSesion ObtenerAbiertaDeUsuario(int usuarioId)
        {
            using (var c = Open())
                return Abierta(c, usuarioId);
        }

        public List<CajaSesion> ListarAbiertas()
        {
            // Oldest first.
            using (var c = Open())
                return c.Query<CajaSesion>(SqlAbiertas + "ORDER BY s.fecha_apertura").AsList();
        }

        public int RegistrarMovimiento(MovimientoCaja movimiento)
        {
            // The insert and last_insert_rowid run on the same connection in one command, so the
            // returned Id is this row's. Parameters bind by the MovimientoCaja property names.
            using (var c = Open())
                return c.ExecuteScalar<int>(@"INSERT INTO movimientos_caja (caja_sesion_id, usuario_id, tipo, monto, motivo, fecha)
                        VALUES (@CajaSesionId, @UsuarioId, @Tipo, @Monto, @Motivo, @Fecha); SELECT last_insert_rowid();", movimiento);
        }

        // ------------------------------------------------------------------
        // Corte. El efectivo cuenta TODAS las ventas de la sesión (también las
        // canceladas después: ese dinero sí entró); lo devuelto se resta aparte
        // como movimiento 'devolucion', así una cancelación no se descuenta dos veces.
        // ------------------------------------------------------------------
        public CorteCaja CalcularCorte(int cajaSesionId)
        {
            using (var c = Open())
            {
                // Only an open session matches. A closed or unknown Id returns null before any
                // totals are read.
                var s = c.QueryFirstOrDefault<CajaSesion>(SqlAbiertas + "AND s.id = @cajaSesionId", new { cajaSesionId });
                if (s == null) return null;
                // Each column is its own sub-select, and COALESCE turns an empty set into 0. The
                // sale count, the sale total, card and transfer count only 'completada' sales.
                // Cash takes all of the session's cash payments minus all change given, and
                // movements are summed by type.
                var corte = c.QueryFirst<CorteCaja>(@"SELECT
                    (SELECT COUNT(*) FROM ventas WHERE caja_sesion_id = @id AND estado = 'completada') AS NumeroVentas,
                    (SELECT COALESCE(SUM(total), 0) FROM ventas WHERE caja_sesion_id = @id AND estado = 'completada') AS TotalVentas,
                    (SELECT COALESCE(SUM(p.monto), 0) FROM pagos_venta p JOIN ventas v ON v.id = p.venta_id
                      WHERE v.caja_sesion_id = @id AND p.metodo = 'efectivo')
                      - (SELECT COALESCE(SUM(cambio), 0) FROM ventas WHERE caja_sesion_id = @id) AS TotalEfectivo,
                    (SELECT COALESCE(SUM(p.monto), 0) FROM pagos_venta p JOIN ventas v ON v.id = p.venta_id
                      WHERE v.caja_sesion_id = @id AND v.estado = 'completada' AND p.metodo = 'tarjeta') AS TotalTarjeta,
                    (SELECT COALESCE(SUM(p.monto), 0) FROM pagos_venta p JOIN ventas v ON v.id = p.venta_id
                      WHERE v.caja_sesion_id = @id AND v.estado = 'completada' AND p.metodo = 'transferencia') AS TotalTransferencia,
                    (SELECT COALESCE(SUM(monto), 0) FROM movimientos_caja WHERE caja_sesion_id = @id AND tipo = 'entrada') AS TotalEntradas,
                    (SELECT COALESCE(SUM(monto), 0) FROM movimientos_caja WHERE caja_sesion_id = @id AND tipo = 'salida') AS TotalSalidas,
                    (SELECT COALESCE(SUM(monto), 0) FROM movimientos_caja WHERE caja_sesion_id = @id AND tipo = 'devolucion') AS TotalDevoluciones",
                    new { id = cajaSesionId });
                // The query does not return these fields, so they come from the session row.
                // UsuarioId, EfectivoReal, Diferencia and Notas stay at their defaults, and the
                // caller sets them before Cerrar.
                corte.CajaSesionId = s.Id;
                corte.FechaApertura = s.FechaApertura;
                corte.MontoInicial = s.MontoInicial;
                // Example: start 500, cash payments 1200 with change 200 (TotalEfectivo 1000),
                // entradas 100, salidas 50 and devoluciones 150 give 500 + 1000 + 100 − 50 − 150 =
                // 1400.
                corte.EfectivoEsperado = s.MontoInicial + corte.TotalEfectivo + corte.TotalEntradas - corte.TotalSalidas - corte.TotalDevoluciones;
                return corte;
            }
        }

        /// <summary>Guarda el corte y cierra la sesión en una transacción; sólo si la sesión sigue abierta.</summary>
        public int Cerrar(CorteCaja corte)
        {
            // Overwrites any Fecha the caller set. The same value becomes both the session's
            // fecha_cierre and the corte's fecha.
            corte.Fecha = DateTime.Now;
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                // The estado = 'abierta' condition makes the close happen only once. If another
                // close already ran, no row changes, the exception skips the commit and no second
                // corte row is written.
                if (c.Execute("UPDATE caja_sesiones SET estado = 'cerrada', fecha_cierre = @Fecha WHERE id = @CajaSesionId AND estado = 'abierta'", corte, tx) != 1)
                    throw new InvalidOperationException("La caja ya fue cerrada.");
                var id = c.ExecuteScalar<int>(@"INSERT INTO cortes_caja (caja_sesion_id, usuario_id, fecha, monto_inicial, numero_ventas, total_ventas,
                            total_efectivo, total_tarjeta, total_transferencia, total_entradas, total_salidas, total_devoluciones,
                            efectivo_esperado, efectivo_real, diferencia, notas)
                        VALUES (@CajaSesionId, @UsuarioId, @Fecha, @MontoInicial, @NumeroVentas, @TotalVentas,
                            @TotalEfectivo, @TotalTarjeta, @TotalTransferencia, @TotalEntradas, @TotalSalidas, @TotalDevoluciones,
                            @EfectivoEsperado, @EfectivoReal, @Diferencia, @Notas);
                        SELECT last_insert_rowid();", corte, tx);
                // Committed only after both the update and the insert succeed.
                tx.Commit();
                return id;
            }
        }

        /// <summary>FechaApertura queda en DateTime.MinValue si la sesión ya no existe.</summary>
        public List<CorteCaja> ListarCortes(DateTime desde, DateTime hasta)
        {
            // BETWEEN includes both ends, and rows are ordered newest first, with ties broken by
            // Id. The inner join to usuarios leaves out any corte whose user row is missing.
            using (var c = Open())
                return c.Query<CorteCaja>(@"SELECT k.*, u.nombre AS UsuarioNombre, s.fecha_apertura
                        FROM cortes_caja k JOIN usuarios u ON u.id = k.usuario_id LEFT JOIN caja_sesiones s ON s.id = k.caja_sesion_id
                        WHERE k.fecha BETWEEN @desde AND @hasta ORDER BY k.fecha DESC, k.id DESC",
                    new { desde, hasta }).AsList();
        }

        /// <summary>
        /// Shared by Abrir and ObtenerAbiertaDeUsuario, and it runs on the caller's open
        /// connection.
        /// </summary>
        private static CajaSesion Abierta(IDbConnection c, int usuarioId) =>
            c.QueryFirstOrDefault<CajaSesion>(SqlAbiertas + "AND s.usuario_id = @usuarioId", new { usuarioId });
    }
}
