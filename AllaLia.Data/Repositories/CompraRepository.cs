/*
 * Records purchases and reads them back through Dapper on a SQLite database. The public Registrar
 * opens a connection and transaction, takes one timestamp and delegates to the internal static
 * Registrar. That overload inserts the header, then handles each detail line in turn: it inserts
 * the line, adds its quantity to the product's stock (optionally overwriting the cost) and writes
 * an inventory movement that references the new purchase id. Because the static overload takes a
 * connection and transaction and never commits, a caller that already holds a transaction can
 * include a purchase in it. ObtenerPorId loads a header with names plus its lines, and Listar
 * filters by date range and optional supplier.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dapper;
using AllaLia.Core.Interfaces;
using AllaLia.Core.Models;

namespace AllaLia.Data.Repositories
{
    public class CompraRepository : RepositoryBase, ICompraRepository
    {
        public CompraRepository(IDbConnectionFactory factory) : base(factory) { }

        // ------------------------------------------------------------------
        // Registrar: encabezado + detalle + actualización de costo/stock.
        // Cantidades, costo unitario (nuevo) e inventario (compra) en una sola
        // transacción para no dejar datos a medias ante cualquier error.
        // ------------------------------------------------------------------
        public Compra Registrar(Compra compra, bool actualizarCosto)
        {
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                // One timestamp is used for the header, every product update and every movement,
                // and is copied into compra.Fecha so the returned object matches the stored rows.
                var ahora = DateTime.Now;
                var compraId = Registrar(c, tx, compra, actualizarCosto, ahora);
                tx.Commit();
                // Id and Fecha are set only after Commit; if any statement throws, the transaction
                // is disposed without commit and compra keeps its previous Id and Fecha.
                compra.Id = compraId;
                compra.Fecha = ahora;
                return compra;
            }
        }

        /// <summary>
        /// Runs every statement on the caller's connection and transaction and returns the new
        /// compras id; Total is stored as given, not recomputed from the line subtotals.
        /// </summary>
        internal static int Registrar(IDbConnection c, IDbTransaction tx, Compra compra, bool actualizarCosto, DateTime ahora)
        {
            // INSERT and SELECT last_insert_rowid() run as one batch on the same connection, so
            // the id read back is the row just inserted.
            var compraId = c.ExecuteScalar<int>(@"INSERT INTO compras (proveedor_id, fecha, total, usuario_id, nota)
                        VALUES (@ProveedorId, @ahora, @Total, @UsuarioId, @Nota);
                        SELECT last_insert_rowid();",
                new { compra.ProveedorId, ahora, compra.Total, compra.UsuarioId, compra.Nota }, tx);

            foreach (var d in compra.Detalles)
            {
                c.Execute(@"INSERT INTO detalle_compras (compra_id, producto_id, cantidad, costo_unitario, subtotal)
                            VALUES (@compraId, @ProductoId, @Cantidad, @CostoUnitario, @Subtotal)",
                    new { compraId, d.ProductoId, d.Cantidad, d.CostoUnitario, d.Subtotal }, tx);

                // Stock is read and written back per line inside the transaction, so repeated
                // products accumulate: existencia 10 with lines of 3 and 2 for the same product
                // ends at 15.
                var existencia = c.ExecuteScalar<decimal>(
                    "SELECT existencia FROM productos WHERE id = @id", new { id = d.ProductoId }, tx);
                var nueva = existencia + d.Cantidad;

                // With actualizarCosto the product's cost becomes this line's unit cost, so when a
                // product repeats the last line wins; otherwise only stock and modification date
                // change.
                if (actualizarCosto)
                {
                    c.Execute("UPDATE productos SET existencia = @nueva, costo = @costo, fecha_modificacion = @ahora WHERE id = @id",
                        new { nueva, costo = d.CostoUnitario, id = d.ProductoId, ahora }, tx);
                }
                else
                {
                    c.Execute("UPDATE productos SET existencia = @nueva, fecha_modificacion = @ahora WHERE id = @id",
                        new { nueva, id = d.ProductoId, ahora }, tx);
                }

                // Each line leaves a 'compra' movement with the resulting stock and a reference
                // such as "Compra #42" for purchase id 42.
                c.Execute(@"INSERT INTO inventario_movimientos (producto_id, tipo, cantidad, existencia_resultante, motivo, referencia, usuario_id, fecha)
                            VALUES (@id, 'compra', @cantidad, @nueva, 'Compra', @ref, @usuarioId, @ahora)",
                    new
                    {
                        id = d.ProductoId,
                        cantidad = d.Cantidad,
                        nueva,
                        @ref = "Compra #" + compraId,
                        usuarioId = compra.UsuarioId,
                        ahora
                    }, tx);
            }

            return compraId;
        }

        // -------------------------------------------------------------------
        // Consultas
        // -------------------------------------------------------------------
        public Compra ObtenerPorId(int id)
        {
            using (var c = Open())
            {
                // LEFT JOINs keep the purchase even when its supplier or user row is missing, with
                // null names; null is returned when no purchase has this id.
                var compra = c.QueryFirstOrDefault<Compra>(
                    @"SELECT co.id, co.proveedor_id, co.fecha, co.total, co.usuario_id, co.nota,
                             p.nombre AS ProveedorNombre, u.nombre AS UsuarioNombre
                      FROM compras co
                      LEFT JOIN proveedores p ON p.id = co.proveedor_id
                      LEFT JOIN usuarios u ON u.id = co.usuario_id
                      WHERE co.id = @id", new { id });
                if (compra == null) return null;

                // The inner JOIN with productos leaves out any detail row whose product row no
                // longer exists.
                compra.Detalles = c.Query<DetalleCompra>(
                    @"SELECT dc.id, dc.compra_id, dc.producto_id, dc.cantidad, dc.costo_unitario, dc.subtotal,
                             pr.nombre AS ProductoNombre
                      FROM detalle_compras dc
                      JOIN productos pr ON pr.id = dc.producto_id
                      WHERE dc.compra_id = @id", new { id }).AsList();
                return compra;
            }
        }

        public List<Compra> Listar(DateTime desde, DateTime hasta, int? proveedorId)
        {
            // The supplier condition is appended only when proveedorId has a value; the parameter
            // is passed either way. BETWEEN includes both ends, so hasta must carry the time meant
            // as the end of the range; newest ids come first.
            var w = proveedorId.HasValue ? "AND co.proveedor_id = @proveedorId " : "";
            var sql = "SELECT co.id, co.proveedor_id, co.fecha, co.total, co.usuario_id, co.nota, " +
                      "p.nombre AS ProveedorNombre, u.nombre AS UsuarioNombre " +
                      "FROM compras co LEFT JOIN proveedores p ON p.id = co.proveedor_id LEFT JOIN usuarios u ON u.id = co.usuario_id " +
                      "WHERE co.fecha BETWEEN @desde AND @hasta " + w + "ORDER BY co.id DESC";
            using (var c = Open())
                return c.Query<Compra>(sql, new { desde, hasta, proveedorId }).AsList();
        }
    }
}
