/*
 * Stores car-wash orders and moves them through their states. Crear inserts the order with a
 * placeholder folio, then sets the final folio from the generated id and inserts the service lines
 * before committing, all in one transaction. Reads share SqlBase, which adds vehicle, client and
 * user names. CambiarEstado and Cancelar are conditional updates that succeed only while the order
 * is still in the expected state and has no venta_id; otherwise they throw so the screen can
 * reload.
 */
using System;
using System.Collections.Generic;
using Dapper;
using AllaLia.Core.Interfaces;
using AllaLia.Core.Models;

namespace AllaLia.Data.Repositories
{
    public class OrdenLavadoRepository : RepositoryBase, IOrdenLavadoRepository
    {
        /// <summary>
        /// Inner joins to vehiculos and usuarios hide orders whose vehicle or user row is missing;
        /// the client is a LEFT JOIN, so orders without a client appear with a null name. The
        /// description joins marca and modelo and trims, so a null marca with modelo "X" gives "X".
        /// </summary>
        const string SqlBase =
            "SELECT o.id, o.folio, o.vehiculo_id, o.cliente_id, o.usuario_id, o.caja_sesion_id, o.venta_id, " +
            "o.fecha_ingreso, o.fecha_inicio, o.fecha_lista, o.fecha_entrega, o.estado, o.empleado, o.observaciones, " +
            "o.subtotal, o.impuesto, o.total, v.placa AS vehiculo_placa, TRIM(COALESCE(v.marca,'') || ' ' || COALESCE(v.modelo,'')) AS vehiculo_descripcion, " +
            "c.nombre AS cliente_nombre, u.nombre AS usuario_nombre " +
            "FROM ordenes_lavado o JOIN vehiculos v ON v.id=o.vehiculo_id LEFT JOIN clientes c ON c.id=o.cliente_id " +
            "JOIN usuarios u ON u.id=o.usuario_id";

        public OrdenLavadoRepository(IDbConnectionFactory factory) : base(factory) { }

        public int Crear(OrdenLavado orden)
        {
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                // The folio depends on the id the insert itself generates, so each new row first
                // gets a distinct GUID placeholder.
                var temporal = "TMP-" + Guid.NewGuid().ToString("N");
                var ahora = DateTime.Now;
                var id = c.ExecuteScalar<int>(@"INSERT INTO ordenes_lavado
                (folio, vehiculo_id, cliente_id, usuario_id, fecha_ingreso, estado, empleado, observaciones, subtotal, impuesto, total)
                VALUES (@temporal, @VehiculoId, @ClienteId, @UsuarioId, @ahora, 'espera', @Empleado, @Observaciones, @Subtotal, @Impuesto, @Total);
                SELECT last_insert_rowid();",
                    new { temporal, orden.VehiculoId, orden.ClienteId, orden.UsuarioId, ahora, orden.Empleado, orden.Observaciones, orden.Subtotal, orden.Impuesto, orden.Total }, tx);
                // Id 42 becomes "LAV-000042"; D6 pads to at least six digits, and larger ids keep
                // all their digits.
                var folio = "LAV-" + id.ToString("D6");
                c.Execute("UPDATE ordenes_lavado SET folio=@folio WHERE id=@id", new { folio, id }, tx);
                foreach (var d in orden.Detalles)
                    c.Execute(@"INSERT INTO detalle_ordenes_lavado (orden_id, servicio_id, servicio_nombre, precio, cantidad)
                    VALUES (@id, @ServicioId, @ServicioNombre, @Precio, @Cantidad)",
                        new { id, d.ServicioId, d.ServicioNombre, d.Precio, d.Cantidad }, tx);
                // The order object is updated only after a successful commit.
                tx.Commit(); orden.Id=id; orden.Folio=folio; orden.FechaIngreso=ahora; orden.Estado="espera";
                return id;
            }
        }

        public OrdenLavado ObtenerPorId(int id)
        {
            using (var c = Open())
            {
                var orden = c.QueryFirstOrDefault<OrdenLavado>(SqlBase + " WHERE o.id=@id", new { id });
                if (orden == null) return null;
                orden.Detalles = c.Query<DetalleOrdenLavado>(
                    "SELECT id, orden_id, servicio_id, servicio_nombre, precio, cantidad FROM detalle_ordenes_lavado WHERE orden_id=@id ORDER BY id", new { id }).AsList();
                return orden;
            }
        }

        public List<OrdenLavado> Listar(string estado, DateTime desde, DateTime hasta)
        {
            // A null or empty estado matches every state. Results sort 'lista', 'en_proceso',
            // 'espera', then others, newest ingreso first within each, capped at 500 rows.
            using (var c = Open())
                return c.Query<OrdenLavado>(
                    SqlBase + " WHERE o.fecha_ingreso>=@desde AND o.fecha_ingreso<=@hasta AND (@estado='' OR o.estado=@estado) " +
                    "ORDER BY CASE o.estado WHEN 'lista' THEN 1 WHEN 'en_proceso' THEN 2 WHEN 'espera' THEN 3 ELSE 4 END, o.fecha_ingreso DESC LIMIT 500",
                    new { estado = estado ?? "", desde, hasta }).AsList();
        }

        public void CambiarEstado(int id, string estadoEsperado, string estadoNuevo, DateTime fecha)
        {
            using (var c = Open())
            {
                // fecha goes to fecha_inicio when the new state is 'en_proceso' and to fecha_lista
                // when it is 'lista'; other timestamps are kept.
                var filas = c.Execute(@"UPDATE ordenes_lavado SET estado=@estadoNuevo,
                fecha_inicio=CASE WHEN @estadoNuevo='en_proceso' THEN @fecha ELSE fecha_inicio END,
                fecha_lista=CASE WHEN @estadoNuevo='lista' THEN @fecha ELSE fecha_lista END
                WHERE id=@id AND estado=@estadoEsperado AND venta_id IS NULL",
                    new { id, estadoEsperado, estadoNuevo, fecha });
                // Zero rows means the id is unknown, the state no longer matches, or a sale is
                // already linked.
                if (filas != 1) throw new InvalidOperationException("La orden cambió en otra ventana. Actualice la lista e inténtelo de nuevo.");
            }
        }

        public void Cancelar(int id, string estadoEsperado, DateTime fecha)
        {
            using (var c = Open())
            {
                // A cancelled order keeps its cancellation time in fecha_entrega, under the same
                // state and unlinked-sale conditions as CambiarEstado.
                var filas = c.Execute("UPDATE ordenes_lavado SET estado='cancelada', fecha_entrega=@fecha WHERE id=@id AND estado=@estadoEsperado AND venta_id IS NULL",
                    new { id, estadoEsperado, fecha });
                if (filas != 1) throw new InvalidOperationException("La orden ya fue cobrada, cancelada o cambió de estado.");
            }
        }
    }
}
