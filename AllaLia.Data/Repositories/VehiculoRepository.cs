/*
 * Stores and searches vehicles by plate, each optionally linked to a client. Every method opens
 * and disposes its own connection. Listing and lookup by id left-join clients to fill
 * cliente_nombre, so vehicles without a client still appear. Deletion is soft: it sets activo to
 * 0, and the row stays reachable by id and plate.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dapper;
using AllaLia.Core.Interfaces;
using AllaLia.Core.Models;

namespace AllaLia.Data.Repositories;

/// <summary>
/// Repositorio de vehículos (placas). Un vehículo puede pertenecer o no a un cliente registrado.
/// </summary>
public class VehiculoRepository : RepositoryBase, IVehiculoRepository
{
    public VehiculoRepository(IDbConnectionFactory factory) : base(factory)
    {
    }

    public List<Vehiculo> Listar(string termino, bool soloActivos)
    {
        // A null term becomes empty and surrounding spaces are dropped, so " abc " searches for
        // "abc".
        string q = (termino ?? "").Trim();
        using IDbConnection cn = Open();
        // An empty @q turns off the text filter. Otherwise the term matches anywhere in plate,
        // brand, model or client name. At most 300 rows are returned, ordered by plate.
        const string sql = @"SELECT v.id, v.cliente_id, v.placa, v.marca, v.modelo, v.color, v.tipo, v.notas,
                 v.activo, v.fecha_registro, c.nombre AS cliente_nombre
            FROM vehiculos v
            LEFT JOIN clientes c ON c.id=v.cliente_id
            WHERE (@solo=0 OR v.activo=1)
              AND (@q='' OR v.placa LIKE @like OR v.marca LIKE @like OR v.modelo LIKE @like OR c.nombre LIKE @like)
            ORDER BY v.placa LIMIT 300";
        // solo = 1 keeps only active vehicles. The like value wraps the term, for example "abc"
        // becomes "%abc%".
        return cn.Query<Vehiculo>(sql, new { solo = soloActivos ? 1 : 0, q = q, like = "%" + q + "%" }).AsList();
    }

    public Vehiculo? ObtenerPorId(int id)
    {
        using IDbConnection cn = Open();
        return cn.QueryFirstOrDefault<Vehiculo>(
            @"SELECT v.id, v.cliente_id, v.placa, v.marca, v.modelo, v.color, v.tipo, v.notas,
                     v.activo, v.fecha_registro, c.nombre AS cliente_nombre
              FROM vehiculos v LEFT JOIN clientes c ON c.id=v.cliente_id
              WHERE v.id=@id", new { id });
    }

    /// <summary>
    /// There is no client join, so cliente_nombre stays unset. The plate match ignores ASCII case
    /// and also returns inactive vehicles.
    /// </summary>
    public Vehiculo? ObtenerPorPlaca(string placa)
    {
        using IDbConnection cn = Open();
        return cn.QueryFirstOrDefault<Vehiculo>(
            @"SELECT id, cliente_id, placa, marca, modelo, color, tipo, notas, activo, fecha_registro
              FROM vehiculos WHERE placa=@placa COLLATE NOCASE", new { placa });
    }

    public int Crear(Vehiculo x)
    {
        using IDbConnection cn = Open();
        const string sql = @"INSERT INTO vehiculos (cliente_id, placa, marca, modelo, color, tipo, notas, activo, fecha_registro)
            VALUES (@ClienteId, @Placa, @Marca, @Modelo, @Color, @Tipo, @Notas, @Activo, @Fecha);
            SELECT last_insert_rowid();";
        // fecha_registro is always the current local time, and any date already on x is ignored.
        return cn.ExecuteScalar<int>(sql, new { x.ClienteId, x.Placa, x.Marca, x.Modelo, x.Color, x.Tipo, x.Notas, Activo = x.Activo ? 1 : 0, Fecha = DateTime.Now });
    }

    public void Actualizar(Vehiculo x)
    {
        using IDbConnection cn = Open();
        cn.Execute(
            @"UPDATE vehiculos SET cliente_id=@ClienteId, placa=@Placa, marca=@Marca, modelo=@Modelo, color=@Color,
                    tipo=@Tipo, notas=@Notas, activo=@Activo WHERE id=@Id",
            new { x.ClienteId, x.Placa, x.Marca, x.Modelo, x.Color, x.Tipo, x.Notas, Activo = x.Activo ? 1 : 0, x.Id });
    }

    /// <summary>
    /// The row is kept and only marked inactive. Listar with soloActivos hides it.
    /// </summary>
    public void Eliminar(int id)
    {
        using IDbConnection cn = Open();
        cn.Execute("UPDATE vehiculos SET activo=0 WHERE id=@id", new { id });
    }
}
