using System;
using Dapper;
using AllaLia.Core.Interfaces;

namespace AllaLia.Data.Repositories
{
    /// <summary>
    /// usuarioId may be null or an online account user that has no local row.
    /// </summary>
    public class AuditoriaRepository : RepositoryBase, IAuditoriaRepository
    {
        public AuditoriaRepository(IDbConnectionFactory factory) : base(factory) { }

        public void Registrar(int? usuarioId, string accion, string entidad, string entidadId, string detalle)
        {
            using (var c = Open())
                c.Execute(@"INSERT INTO auditoria (usuario_id, accion, entidad, entidad_id, detalle, fecha)
                            VALUES (@usuarioId, @accion, @entidad, @entidadId, @detalle, @fecha)",
                    new { usuarioId, accion, entidad, entidadId, detalle, fecha = DateTime.Now });
        }
    }
}
