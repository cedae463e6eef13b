/*
 * Checks clients before passing them to IClienteRepository. Validar trims Nombre on the caller's
 * own object, so the change stays even if saving then fails. Crear always marks a new client
 * active.
 */
using System;
using System.Collections.Generic;
using AllaLia.Core.Interfaces;
using AllaLia.Core.Models;

namespace AllaLia.Services
{
    public class ClienteService
    {
        private readonly IClienteRepository _repo;
        public ClienteService(IClienteRepository repo) { _repo = repo; }

        public List<Cliente> Listar(bool soloActivos) => _repo.Listar(soloActivos);

        public int Crear(Cliente c)
        {
            Validar(c);
            c.Activo = true;
            return _repo.Crear(c);
        }

        public void Actualizar(Cliente c)
        {
            Validar(c);
            _repo.Actualizar(c);
        }

        private static void Validar(Cliente c)
        {
            // A blank name is refused, not stored empty.
            if (c == null) throw new ArgumentNullException("c");
            if (string.IsNullOrWhiteSpace(c.Nombre)) throw new ArgumentException("El nombre del cliente es obligatorio.");
            c.Nombre = c.Nombre.Trim();
        }
    }
}
