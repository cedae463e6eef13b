/*
 * Reads and writes the categorias table with Dapper, opening a new connection for each call and
 * storing the Activo flag as 1 or 0. Eliminar only clears that flag, and
 * ObtenerPorNombreIncluyendoInactivas looks past it, so a name that was removed can still be found
 * and reused.
 */
using System.Collections.Generic;
using Dapper;
using AllaLia.Core.Interfaces;
using AllaLia.Core.Models;

namespace AllaLia.Data.Repositories
{
    /// <summary>
    /// Categories are soft-deleted, so products that still point at one keep their reference.
    /// </summary>
    public class CategoriaRepository : RepositoryBase, ICategoriaRepository
    {
        public CategoriaRepository(IDbConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// When soloActivas is false, inactive rows are returned too; in both cases the rows come
        /// ordered by nombre.
        /// </summary>
        public List<Categoria> Listar(bool soloActivas)
        {
            string where = soloActivas ? "WHERE activo = 1 " : "";
            using (var c = Open())
                return c.Query<Categoria>("SELECT id, nombre, activo FROM categorias " + where + "ORDER BY nombre").AsList();
        }

        /// <summary>
        /// Ignores case, so the import can reuse (and the service reactivate) an existing row.
        /// </summary>
        public Categoria ObtenerPorNombreIncluyendoInactivas(string nombre)
        {
            // When several rows share the name, ORDER BY activo DESC, id picks an active one first
            // and then the lowest id; the result is null when nothing matches.
            using (var c = Open())
                return c.QueryFirstOrDefault<Categoria>(
                    "SELECT id, nombre, activo FROM categorias WHERE nombre = @nombre COLLATE NOCASE ORDER BY activo DESC, id", new { nombre });
        }

        /// <summary>
        /// Returns the new id from last_insert_rowid(), read on the same connection that ran the
        /// insert.
        /// </summary>
        public int Crear(Categoria x)
        {
            using (var c = Open())
                return c.ExecuteScalar<int>(
                    @"INSERT INTO categorias (nombre, activo) VALUES (@Nombre, @Activo);
                      SELECT last_insert_rowid();",
                    new { x.Nombre, Activo = x.Activo ? 1 : 0 });
        }

        public void Actualizar(Categoria x)
        {
            using (var c = Open())
                c.Execute("UPDATE categorias SET nombre=@Nombre, activo=@Activo WHERE id=@Id",
                    new { x.Nombre, Activo = x.Activo ? 1 : 0, x.Id });
        }

        /// <summary>
        /// Only sets activo to 0; repeating the call, or passing an id that does not exist, changes
        /// nothing and raises no error.
        /// </summary>
        public void Eliminar(int id)
        {
            using (var c = Open())
                c.Execute("UPDATE categorias SET activo = 0 WHERE id = @id", new { id });
        }
    }
}
