/*
 * Reads and writes user accounts, roles and per-user permission overrides in a SQLite database
 * through Dapper. Each method gets its own connection from Open, runs its statements and disposes
 * the connection on return, so calls share no state except the SelectBase query prefix. User reads
 * build on SelectBase, whose aliases map columns onto Usuario properties. A user's effective
 * permissions are the role's grants, minus explicit denials, plus explicit grants. Overrides are
 * rows with permitido 0 or 1 and are removed by passing null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dapper;
using AllaLia.Core.Interfaces;
using AllaLia.Core.Models;

namespace AllaLia.Data.Repositories;

/// <summary>
/// Repositorio de usuarios, roles y permisos.
/// </summary>
public class UsuarioRepository : RepositoryBase, IUsuarioRepository
{
    /// <summary>
    /// SQL base para consultas SELECT, incluyendo joins necesarios para poblar RolNombre.
    /// </summary>
    private const string SelectBase =
        @"SELECT u.id, u.nombre, u.usuario AS NombreUsuario, u.password_hash,
                 u.salt, u.pin_hash, u.rol_id, u.activo, u.fecha_creacion,
                 u.intentos_fallidos, u.bloqueado_hasta, r.nombre AS RolNombre
          FROM usuarios u
          JOIN roles r ON r.id = u.rol_id ";

    public UsuarioRepository(IDbConnectionFactory factory) : base(factory)
    {
    }

    #region Lectura de usuarios

    public Usuario ObtenerPorId(int id)
    {
        using IDbConnection cn = Open();
        // Returns null when no row matches. Because of the inner JOIN to roles, a user whose
        // rol_id has no roles row is also not found.
        return cn.QueryFirstOrDefault<Usuario>(
            SelectBase + "WHERE u.id = @id",
            new { id });
    }

    public Usuario ObtenerPorNombreUsuario(string nombreUsuario)
    {
        using IDbConnection cn = Open();
        // NOCASE folds only ASCII letters, so "Admin" and "admin" find the same row, but accented
        // letters must match exactly.
        return cn.QueryFirstOrDefault<Usuario>(
            SelectBase + "WHERE u.usuario = @nombreUsuario COLLATE NOCASE",
            new { nombreUsuario });
    }

    public List<Usuario> Listar(bool incluirInactivos)
    {
        using IDbConnection cn = Open();
        // SelectBase ends in a space and the filter ends in one too, so the text stays valid both
        // with the filter and with the empty string.
        string filtro = incluirInactivos ? "" : "WHERE u.activo = 1 ";
        return cn.Query<Usuario>(SelectBase + filtro + "ORDER BY u.nombre").AsList();
    }

    #endregion

    #region Mutación de usuarios

    public int Crear(Usuario u)
    {
        using IDbConnection cn = Open();
        // The INSERT and last_insert_rowid() run as one batch on the same connection, so the
        // scalar is the new row's id. The lockout counters are left to their column defaults.
        const string sql = @"INSERT INTO usuarios (nombre, usuario, password_hash, salt,
                                  pin_hash, rol_id, activo, fecha_creacion)
            VALUES (@Nombre, @NombreUsuario, @PasswordHash, @Salt, @PinHash,
                    @RolId, @Activo, @FechaCreacion);
            SELECT last_insert_rowid();";
        // A FechaCreacion still at default(DateTime) is replaced with the local current time.
        // Booleans are stored as 1 or 0.
        return cn.ExecuteScalar<int>(sql, new
        {
            u.Nombre,
            NombreUsuario = u.NombreUsuario,
            u.PasswordHash,
            u.Salt,
            u.PinHash,
            u.RolId,
            Activo = u.Activo ? 1 : 0,
            FechaCreacion = u.FechaCreacion == default ? DateTime.Now : u.FechaCreacion
        });
    }

    public void Actualizar(Usuario u)
    {
        using IDbConnection cn = Open();
        // Only name, login, role and active flag change. Credentials and lockout columns are
        // changed only through their dedicated methods.
        cn.Execute(
            @"UPDATE usuarios SET nombre = @Nombre, usuario = @NombreUsuario,
                   rol_id = @RolId, activo = @Activo
              WHERE id = @Id",
            new { u.Nombre, NombreUsuario = u.NombreUsuario, u.RolId, Activo = u.Activo ? 1 : 0, u.Id });
    }

    public void CambiarPassword(int usuarioId, string passwordHash, string salt)
    {
        using IDbConnection cn = Open();
        cn.Execute(
            "UPDATE usuarios SET password_hash = @passwordHash, salt = @salt WHERE id = @usuarioId",
            new { usuarioId, passwordHash, salt });
    }

    public void CambiarPin(int usuarioId, string pinHash)
    {
        using IDbConnection cn = Open();
        cn.Execute(
            "UPDATE usuarios SET pin_hash = @pinHash WHERE id = @usuarioId",
            new { usuarioId, pinHash });
    }

    public void CambiarActivo(int usuarioId, bool activo)
    {
        using IDbConnection cn = Open();
        cn.Execute(
            "UPDATE usuarios SET activo = @activo WHERE id = @usuarioId",
            new { usuarioId, activo = activo ? 1 : 0 });
    }

    public void RegistrarIntentoLogin(int usuarioId, int intentosFallidos, DateTime? bloqueadoHasta)
    {
        using IDbConnection cn = Open();
        // The caller computes both values. Passing null for bloqueadoHasta clears the lock but
        // keeps the stored count.
        cn.Execute(
            @"UPDATE usuarios SET intentos_fallidos = @intentosFallidos,
                   bloqueado_hasta = @bloqueadoHasta
              WHERE id = @usuarioId",
            new { usuarioId, intentosFallidos, bloqueadoHasta });
    }

    public void LimpiarIntentosLogin(int usuarioId)
    {
        using IDbConnection cn = Open();
        // Resets the failure count to 0 and removes any lock in a single statement.
        cn.Execute(
            "UPDATE usuarios SET intentos_fallidos = 0, bloqueado_hasta = NULL WHERE id = @usuarioId",
            new { usuarioId });
    }

    #endregion

    #region Permisos

    public HashSet<string> ObtenerPermisos(int usuarioId)
    {
        using IDbConnection cn = Open();
        // The first branch takes role permissions that have no explicit deny for this user. The
        // second adds explicit grants whatever the role. UNION drops duplicates. For example, if
        // the role grants A and B, and the user has a deny on B and a grant on C, the result is
        // {A, C}.
        string sql = @"SELECT p.clave FROM permisos p
                 JOIN rol_permisos rp ON rp.permiso_id = p.id
                 JOIN usuarios u ON u.rol_id = rp.rol_id
                 WHERE u.id = @usuarioId
                   AND NOT EXISTS (SELECT 1 FROM usuario_permisos up
                                   WHERE up.usuario_id = u.id AND up.permiso_id = p.id AND up.permitido = 0)
                 UNION
                 SELECT p.clave FROM permisos p
                 JOIN usuario_permisos up ON up.permiso_id = p.id
                 WHERE up.usuario_id = @usuarioId AND up.permitido = 1";

        // The comparer makes later Contains checks case-insensitive, so "ventas.ver" matches
        // "VENTAS.VER".
        return new HashSet<string>(
            cn.Query<string>(sql, new { usuarioId }), StringComparer.OrdinalIgnoreCase);
    }

    #endregion

    #region Roles y configuración de permisos

    public List<Rol> ListarRoles()
    {
        using IDbConnection cn = Open();
        return cn.Query<Rol>("SELECT id, nombre, descripcion FROM roles ORDER BY id").AsList();
    }

    public List<Permiso> ListarPermisos()
    {
        using IDbConnection cn = Open();
        return cn.Query<Permiso>("SELECT id, clave, descripcion FROM permisos ORDER BY id").AsList();
    }

    public HashSet<string> ObtenerPermisosDeRol(int rolId)
    {
        using IDbConnection cn = Open();
        string sql = @"SELECT p.clave FROM permisos p
                 JOIN rol_permisos rp ON rp.permiso_id = p.id
                 WHERE rp.rol_id = @rolId";
        // Returns the role's grants only. User overrides are not applied here.
        return new HashSet<string>(cn.Query<string>(sql, new { rolId }), StringComparer.OrdinalIgnoreCase);
    }

    public Dictionary<int, bool> ObtenerOverrides(int usuarioId)
    {
        var resultado = new Dictionary<int, bool>();
        using IDbConnection cn = Open();
        // Rows come back as dynamic objects. Convert.ToInt32 accepts whatever integer type the
        // provider returns for these columns.
        foreach (var fila in cn.Query("SELECT permiso_id, permitido FROM usuario_permisos WHERE usuario_id = @usuarioId",
                     new { usuarioId }))
        {
            // true means grant and false means deny. A permission with no row is absent from the
            // dictionary, so the role decides it.
            resultado[Convert.ToInt32(fila.permiso_id)] = Convert.ToInt32(fila.permitido) == 1;
        }
        return resultado;
    }

    public void EstablecerOverride(int usuarioId, int permisoId, bool? permitido)
    {
        using IDbConnection cn = Open();
        // null means the user follows the role again, so the override row is deleted rather than
        // stored.
        if (permitido is null)
        {
            cn.Execute("DELETE FROM usuario_permisos WHERE usuario_id = @usuarioId AND permiso_id = @permisoId",
                new { usuarioId, permisoId });
        }
        else
        {
            // The upsert needs a unique key over (usuario_id, permiso_id). A second call for the
            // same pair overwrites permitido instead of adding a row.
            const string sql = @"INSERT INTO usuario_permisos (usuario_id, permiso_id, permitido)
                                 VALUES (@usuarioId, @permisoId, @valor)
                                 ON CONFLICT(usuario_id, permiso_id) DO UPDATE SET permitido = excluded.permitido";
            cn.Execute(sql, new { usuarioId, permisoId, valor = permitido.Value ? 1 : 0 });
        }
    }

    #endregion
}
