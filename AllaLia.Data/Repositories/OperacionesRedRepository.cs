/*
 * Makes operations sent from another station repeatable without applying them twice. Buscar looks
 * up a prior record by station and operation id. When none exists it returns null, and the caller
 * performs the operation. When the user, action and content match, it returns the stored result;
 * differing data throws. Registrar stores the operation with its result plus an audit entry on the
 * caller's transaction, so both commit or roll back with the work itself.
 */
using System;
using System.Data;
using Dapper;
using AllaLia.Core.Models;

namespace AllaLia.Data.Repositories
{
    public sealed class OperacionesRedRepository : RepositoryBase
    {
        public OperacionesRedRepository(Core.Interfaces.IDbConnectionFactory factory) : base(factory) { }

        public decimal? Buscar(OperacionRed operacion)
        {
            using (var c = Open())
                return Buscar(c, null, operacion);
        }

        internal static decimal? Buscar(IDbConnection c, IDbTransaction tx, OperacionRed operacion)
        {
            // QuerySingleOrDefault throws if more than one row matches, so each equipo and
            // operacion pair is expected once.
            var previa = c.QuerySingleOrDefault<Recibo>(@"SELECT accion, contenido, usuario_id AS UsuarioId, resultado
                FROM red_operaciones WHERE equipo=@Equipo AND operacion=@Id", operacion, tx);
            if (previa == null) return null;
            // Strings are compared with exact, case-sensitive equality.
            if (previa.UsuarioId != operacion.UsuarioId || previa.Accion != operacion.Accion || previa.Contenido != operacion.Contenido)
                throw new InvalidOperationException("La operación ya fue registrada con otros datos.");
            return previa.Resultado;
        }

        internal static void Registrar(IDbConnection c, IDbTransaction tx, OperacionRed operacion, decimal resultado,
            string accion, string entidad, int entidadId, string detalle)
        {
            // A null operation records nothing: neither the operation row nor the audit entry.
            if (operacion == null) return;
            c.Execute(@"INSERT INTO red_operaciones (equipo, operacion, accion, contenido, usuario_id, resultado)
                        VALUES (@Equipo, @Id, @Accion, @Contenido, @UsuarioId, @resultado)",
                new { operacion.Equipo, operacion.Id, operacion.Accion, operacion.Contenido,
                      operacion.UsuarioId, resultado }, tx);
            // The audit date is the time of this insert, not the operation's time.
            c.Execute(@"INSERT INTO auditoria (usuario_id, accion, entidad, entidad_id, detalle, fecha)
                        VALUES (@UsuarioId, @accion, @entidad, @entidadId, @detalle, @fecha)",
                new { operacion.UsuarioId, accion, entidad, entidadId, detalle, fecha = DateTime.Now }, tx);
        }

        private sealed class Recibo
        {
            public string Accion { get; set; }
            public string Contenido { get; set; }
            public int UsuarioId { get; set; }
            public decimal Resultado { get; set; }
        }
    }
}
