/*
 * Reads and writes suppliers in the proveedores table. Eliminar only sets activo to 0, so deleted
 * suppliers stay readable through ObtenerPorId and Listar(false).
 */
using System.Collections.Generic;
using Dapper;
using AllaLia.Core.Interfaces;
using AllaLia.Core.Models;

namespace AllaLia.Data.Repositories
{
    public class ProveedorRepository : RepositoryBase, IProveedorRepository
    {
        public ProveedorRepository(IDbConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// When soloActivos is false the list includes inactive suppliers; either way it is sorted
        /// by name.
        /// </summary>
        public List<Proveedor> Listar(bool soloActivos)
        {
            string where = soloActivos ? "WHERE activo = 1 " : "";
            using (var c = Open())
                return c.Query<Proveedor>(
                    "SELECT id, nombre, contacto, telefono, direccion, notas, activo FROM proveedores " + where + "ORDER BY nombre")
                    .AsList();
        }

        public Proveedor ObtenerPorId(int id)
        {
            using (var c = Open())
                return c.QueryFirstOrDefault<Proveedor>(
                    "SELECT id, nombre, contacto, telefono, direccion, notas, activo FROM proveedores WHERE id = @id", new { id });
        }

        /// <summary>
        /// Stores activo as 0/1 and returns the new row id from last_insert_rowid().
        /// </summary>
        public int Crear(Proveedor p)
        {
            using (var c = Open())
                return c.ExecuteScalar<int>(
                    @"INSERT INTO proveedores (nombre, contacto, telefono, direccion, notas, activo)
                      VALUES (@Nombre, @Contacto, @Telefono, @Direccion, @Notas, @Activo);
                      SELECT last_insert_rowid();",
                    new { p.Nombre, p.Contacto, p.Telefono, p.Direccion, p.Notas, Activo = p.Activo ? 1 : 0 });
        }

        /// <summary>
        /// activo is written too, so a soft-deleted supplier can be reactivated here.
        /// </summary>
        public void Actualizar(Proveedor p)
        {
            using (var c = Open())
                c.Execute(
                    @"UPDATE proveedores SET nombre=@Nombre, contacto=@Contacto, telefono=@Telefono,
                        direccion=@Direccion, notas=@Notas, activo=@Activo WHERE id=@Id",
                    new { p.Nombre, p.Contacto, p.Telefono, p.Direccion, p.Notas, Activo = p.Activo ? 1 : 0, p.Id });
        }

        /// <summary>
        /// Soft delete: the row and its data are kept.
        /// </summary>
        public void Eliminar(int id)
        {
            using (var c = Open())
                c.Execute("UPDATE proveedores SET activo = 0 WHERE id = @id", new { id });
        }
    }
}
