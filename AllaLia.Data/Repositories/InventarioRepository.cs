/*
 * Applies signed stock adjustments and lists a product's movement history. AplicarMovimiento reads
 * the current stock, adds the movement's quantity and writes the result back. It also inserts a
 * movement row holding that resulting stock. All three steps run in one transaction, and the new
 * stock is returned. ListarPorProducto returns the newest movements first, capped by limite.
 */
using System;
using System.Collections.Generic;
using Dapper;
using AllaLia.Core.Interfaces;
using AllaLia.Core.Models;

namespace AllaLia.Data.Repositories
{
    public class InventarioRepository : RepositoryBase, IInventarioRepository
    {
        public InventarioRepository(IDbConnectionFactory factory) : base(factory) { }

        public decimal AplicarMovimiento(InventarioMovimiento m)
        {
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                // Read and write share the transaction, so the stored movement's
                // existencia_resultante matches the stock written just before it.
                var existencia = c.ExecuteScalar<decimal>(
                    "SELECT existencia FROM productos WHERE id = @id", new { id = m.ProductoId }, tx);

                // Existencia 10 with Cantidad -3 gives 7; an entry of +5 gives 15.
                var resultante = existencia + m.Cantidad; // la cantidad ya lleva el signo (+/-)
                c.Execute("UPDATE productos SET existencia = @resultante, fecha_modificacion = @f WHERE id = @id",
                          new { resultante, f = DateTime.Now, id = m.ProductoId }, tx);

                c.Execute(@"INSERT INTO inventario_movimientos
                            (producto_id, tipo, cantidad, existencia_resultante, motivo, referencia, usuario_id, fecha)
                            VALUES (@ProductoId, @Tipo, @Cantidad, @resultante, @Motivo, @Referencia, @UsuarioId, @Fecha)",
                          new
                          {
                              m.ProductoId,
                              m.Tipo,
                              m.Cantidad,
                              resultante,
                              m.Motivo,
                              m.Referencia,
                              m.UsuarioId,
                              Fecha = m.Fecha == default(DateTime) ? DateTime.Now : m.Fecha
                          }, tx);

                tx.Commit();
                return resultante;
            }
        }

        public List<InventarioMovimiento> ListarPorProducto(int productoId, int limite)
        {
            // ORDER BY im.id DESC gives newest-first by insertion; the inner JOIN drops movements
            // whose product row is gone.
            using (var c = Open())
                return c.Query<InventarioMovimiento>(
                    @"SELECT im.id, im.producto_id, im.tipo, im.cantidad, im.existencia_resultante, im.motivo,
                             im.referencia, im.usuario_id, im.fecha, p.nombre AS ProductoNombre
                      FROM inventario_movimientos im
                      JOIN productos p ON p.id = im.producto_id
                      WHERE im.producto_id = @productoId
                      ORDER BY im.id DESC LIMIT @limite", new { productoId, limite }).AsList();
        }
    }
}
