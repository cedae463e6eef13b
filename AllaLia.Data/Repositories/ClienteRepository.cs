/*
 * Lists, inserts and updates rows of the clientes table with Dapper, opening a new connection for
 * each call and storing Activo as 1 or 0. Deactivating a client is done by saving it through
 * Actualizar with Activo false.
 */
using System;
using System.Collections.Generic;
using Dapper;
using AllaLia.Core.Interfaces;
using AllaLia.Core.Models;

namespace AllaLia.Data.Repositories
{
    public class ClienteRepository : RepositoryBase, IClienteRepository
    {
        public ClienteRepository(IDbConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// When soloActivos is false, inactive clients are included; the rows come ordered by
        /// nombre.
        /// </summary>
        public List<Cliente> Listar(bool soloActivos)
        {
            string where = soloActivos ? "WHERE activo = 1 " : "";
            using (var c = Open())
                return c.Query<Cliente>(
                    "SELECT id, nombre, telefono, correo, notas, activo FROM clientes " + where + "ORDER BY nombre").AsList();
        }

        /// <summary>
        /// fecha_registro is stamped here with the local DateTime.Now, not taken from x, and the
        /// new id comes from last_insert_rowid() on the same connection.
        /// </summary>
        public int Crear(Cliente x)
        {
            using (var c = Open())
                return c.ExecuteScalar<int>(
                    @"INSERT INTO clientes (nombre, telefono, correo, notas, activo, fecha_registro)
                      VALUES (@Nombre, @Telefono, @Correo, @Notas, @Activo, @fecha);
                      SELECT last_insert_rowid();",
                    new { x.Nombre, x.Telefono, x.Correo, x.Notas, Activo = x.Activo ? 1 : 0, fecha = DateTime.Now });
        }

        /// <summary>
        /// Writes every editable column, so a null field in x clears the stored value;
        /// fecha_registro is left untouched.
        /// </summary>
        public void Actualizar(Cliente x)
        {
            using (var c = Open())
                c.Execute(
                    @"UPDATE clientes SET nombre=@Nombre, telefono=@Telefono, correo=@Correo, notas=@Notas, activo=@Activo
                      WHERE id=@Id",
                    new { x.Nombre, x.Telefono, x.Correo, x.Notas, Activo = x.Activo ? 1 : 0, x.Id });
        }
    }
}
