using AllaLia.Core.Interfaces;

namespace AllaLia.Services
{
    public class AuditoriaService
    {
        private readonly IAuditoriaRepository _repo;
        public AuditoriaService(IAuditoriaRepository repo) { _repo = repo; }

        /// <summary>
        /// Escribe una entrada con la fecha actual. Un fallo de escritura se propaga: cada pantalla
        /// decide si lo muestra o lo ignora, después de que la operación ya quedó hecha.
        /// </summary>
        public void Registrar(int? usuarioId, string accion, string entidad, string entidadId, string detalle)
            => _repo.Registrar(usuarioId, accion, entidad, entidadId, detalle);
    }
}
