using AllaLia.Core.Interfaces;

namespace AllaLia.Services
{
    public class MantenimientoService
    {
        private readonly IMantenimientoRepository _repo;
        public MantenimientoService(IMantenimientoRepository repo) { _repo = repo; }

        /// <summary>
        /// Borra los datos del negocio y reinicia el folio; conserva usuarios y roles. La pantalla
        /// debe pedir confirmación (y conviene respaldar antes).
        /// </summary>
        public void RestablecerAlPuntoInicial() => _repo.RestablecerAlPuntoInicial();
    }
}
