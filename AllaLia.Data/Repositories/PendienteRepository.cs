/*
 * Keeps suspended sales tickets as one header row in pendientes plus one row per line in
 * pendientes_detalle, using Dapper on connections from Open(). Guardar either updates an existing
 * header and replaces all of its lines, or inserts a new header, and then writes every line inside
 * one transaction. Listar computes each ticket's total in memory from the detail rows.
 * ObtenerPorId rebuilds the ticket with its VentaLinea list, mapping back the NULL product ids
 * that Guardar writes. Eliminar removes the lines before the header.
 */
using System;
using System.Collections.Generic;
using Dapper;
using AllaLia.Core.Dtos;
using AllaLia.Core.Interfaces;
using AllaLia.Core.Models;

namespace AllaLia.Data.Repositories
{
    /// <summary>
    /// Tickets en pausa (carritos suspendidos).
    /// </summary>
    public class PendienteRepository : RepositoryBase, IPendienteRepository
    {
        public PendienteRepository(IDbConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// Returns the id of the saved ticket; p.Id &gt; 0 selects update, anything else inserts.
        /// Every statement runs on tx, so if one throws before Commit, disposing the uncommitted
        /// transaction leaves neither header nor lines changed.
        /// </summary>
        public int Guardar(Pendiente p)
        {
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                int pendienteId;
                // Read once so header and update share one timestamp; fecha is reset to the save
                // time on every save, updates included.
                var ahora = DateTime.Now;
                if (p.Id > 0)
                {
                    // Update in-place por el id; las partidas se reemplazan completas. Si no afectó
                    // filas, el ticket ya no existe — error específico para que la UI muestre algo
                    // distinto a un bug genérico.
                    var afectadas = c.Execute(
                        "UPDATE pendientes SET numero = @Numero, usuario_id = @UsuarioId, fecha = @ahora, etiqueta = @Etiqueta, descuento_general = @DescuentoGeneral WHERE id = @Id",
                        new { p.Numero, p.UsuarioId, ahora, p.Etiqueta, p.DescuentoGeneral, p.Id }, tx);
                    if (afectadas != 1) throw new InvalidOperationException("El ticket pendiente ya no existe.");
                    pendienteId = p.Id;
                    // Old lines are deleted here and the loop below reinserts p.Lineas, so after
                    // an update the ticket holds exactly the lines passed in, and an empty list
                    // leaves a header with no lines.
                    c.Execute("DELETE FROM pendientes_detalle WHERE pendiente_id = @id", new { id = pendienteId }, tx);
                }
                else
                {
                    // last_insert_rowid() runs in the same command and on the same connection as
                    // the INSERT, so it yields the new header's id.
                    pendienteId = c.ExecuteScalar<int>(
                        "INSERT INTO pendientes (numero, usuario_id, fecha, etiqueta, descuento_general) " +
                        "VALUES (@Numero, @UsuarioId, @ahora, @Etiqueta, @DescuentoGeneral); SELECT last_insert_rowid();",
                        new { p.Numero, p.UsuarioId, ahora, p.Etiqueta, p.DescuentoGeneral }, tx);
                }

                // A ProductoId of 0 or less is stored as NULL, booleans as 0/1, and a default
                // ProductoFechaModificacion as NULL. ObtenerPorId turns a NULL product id back
                // into 0.
                foreach (var l in p.Lineas)
                    c.Execute(
                        "INSERT INTO pendientes_detalle (pendiente_id, producto_id, codigo_barras, descripcion, cantidad, precio_unitario, precio_normal, precio_mayoreo, mayoreo, es_promocion, descuento, unidad, imagen_path, producto_fecha_modificacion) " +
                        "VALUES (@id, @ProductoId, @CodigoBarras, @Nombre, @Cantidad, @PrecioUnitario, @PrecioNormal, @PrecioMayoreo, @Mayoreo, @EsPromocion, @Descuento, @Unidad, @ImagenPath, @ProductoFechaModificacion)",
                        new
                        {
                            id = pendienteId,
                            ProductoId = l.ProductoId > 0 ? (object)l.ProductoId : null,
                            l.CodigoBarras,
                            l.Nombre,
                            l.Cantidad,
                            l.PrecioUnitario,
                            l.PrecioNormal,
                            l.PrecioMayoreo,
                            Mayoreo = l.Mayoreo ? 1 : 0,
                            EsPromocion = l.EsPromocion ? 1 : 0,
                            l.Descuento,
                            l.Unidad,
                            l.ImagenPath,
                            ProductoFechaModificacion = l.ProductoFechaModificacion == default ? (object)null : l.ProductoFechaModificacion
                        }, tx);

                // Committed only after the header and all lines are written.
                tx.Commit();
                return pendienteId;
            }
        }

        /// <summary>
        /// Newest tickets come first. The inner JOIN on usuarios means a ticket whose usuario_id
        /// has no user row is left out, and Partidas counts its detail rows.
        /// </summary>
        public List<Pendiente> Listar()
        {
            using (var c = Open())
            {
                var lista = c.Query<Pendiente>(
                    @"SELECT p.id, p.numero, p.usuario_id, p.fecha, p.etiqueta, p.descuento_general,
                        u.nombre AS UsuarioNombre,
                        (SELECT COUNT(*) FROM pendientes_detalle d WHERE d.pendiente_id = p.id) AS Partidas
                      FROM pendientes p JOIN usuarios u ON u.id = p.usuario_id
                      ORDER BY p.id DESC").AsList();

                // Total por pendiente: suma de (precio*cantidad - descuento) de sus partidas.
                var totales = new Dictionary<int, Pendiente>();
                // Indexed by id so every detail row can be added to its ticket in a single pass.
                foreach (var p in lista) totales[p.Id] = p;
                // One query reads the detail rows of all tickets; rows of tickets not in the list
                // are skipped by TryGetValue. Example: price 10, quantity 3, discount 5 adds 25 to
                // that ticket.
                foreach (var d in c.Query<PendienteTotalFila>("SELECT pendiente_id, precio_unitario, cantidad, descuento FROM pendientes_detalle"))
                    if (totales.TryGetValue(d.PendienteId, out var pen))
                        pen.Total += d.PrecioUnitario * d.Cantidad - d.Descuento;

                // The general discount is taken off the summed lines, floored at zero: lines
                // summing to 25 with a general discount of 30 give 0.
                foreach (var p in lista) p.Total = Math.Max(0m, p.Total - p.DescuentoGeneral);
                return lista;
            }
        }

        /// <summary>
        /// Returns null when no ticket has this id or its user row is missing (inner JOIN). The
        /// aliases map columns onto VentaLinea, with descripcion becoming Nombre.
        /// </summary>
        public Pendiente ObtenerPorId(int id)
        {
            using (var c = Open())
            {
                var p = c.QueryFirstOrDefault<Pendiente>(
                    @"SELECT p.id, p.numero, p.usuario_id, p.fecha, p.etiqueta, p.descuento_general, u.nombre AS UsuarioNombre
                      FROM pendientes p JOIN usuarios u ON u.id = p.usuario_id WHERE p.id = @id", new { id });
                if (p == null) return null;

                // There is no ORDER BY, so the line order is whatever the database returns.
                p.Lineas = c.Query<VentaLinea>(
                    @"SELECT COALESCE(producto_id,0) AS ProductoId, codigo_barras AS CodigoBarras,
                        descripcion AS Nombre, unidad AS Unidad, precio_unitario AS PrecioUnitario,
                        precio_normal AS PrecioNormal, precio_mayoreo AS PrecioMayoreo,
                        mayoreo AS Mayoreo, es_promocion AS EsPromocion, descuento AS Descuento,
                        cantidad AS Cantidad, imagen_path AS ImagenPath, producto_fecha_modificacion AS ProductoFechaModificacion
                      FROM pendientes_detalle WHERE pendiente_id = @id", new { id }).AsList();
                return p;
            }
        }

        /// <summary>
        /// Lines are removed before the header inside one transaction; an id that matches nothing
        /// deletes nothing and raises no error.
        /// </summary>
        public void Eliminar(int id)
        {
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                c.Execute("DELETE FROM pendientes_detalle WHERE pendiente_id = @id", new { id }, tx);
                c.Execute("DELETE FROM pendientes WHERE id = @id", new { id }, tx);
                tx.Commit();
            }
        }

        /// <summary>
        /// Holds just the four detail columns that Listar needs to add up totals.
        /// </summary>
        private class PendienteTotalFila
        {
            public int PendienteId { get; set; }
            public decimal PrecioUnitario { get; set; }
            public decimal Cantidad { get; set; }
            public decimal Descuento { get; set; }
        }
    }
}
