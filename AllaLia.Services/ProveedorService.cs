/*
 * Validates that a supplier has a name, trims it, and forces new suppliers active before handing
 * them to the repository. Listing, lookup and deletion pass straight through.
 */
using System;
using System.Collections.Generic;
using AllaLia.Core.Interfaces;
using AllaLia.Core.Models;

namespace AllaLia.Services
{
    public class ProveedorService
    {
        private readonly IProveedorRepository _repo;
        public ProveedorService(IProveedorRepository repo) { _repo = repo; }

        public List<Proveedor> Listar(bool soloActivos = true) => _repo.Listar(soloActivos);
        public Proveedor ObtenerPorId(int id) => _repo.ObtenerPorId(id);

        public int Crear(Proveedor p)
        {
            // Validar runs first, so Nombre is known to be non-null and not blank when Trim is
            // called.
            Validar(p);
            p.Nombre   = p.Nombre.Trim();
            p.Activo   = true;
            return _repo.Crear(p);
        }

        public void Actualizar(Proveedor p)
        {
            Validar(p);
            // Unlike Crear, this leaves Activo as the caller set it.
            p.Nombre = p.Nombre.Trim();
            _repo.Actualizar(p);
        }

        public void Eliminar(int id) => _repo.Eliminar(id);

        private static void Validar(Proveedor p)
        {
            if (p == null) throw new ArgumentNullException("p");
            if (string.IsNullOrWhiteSpace(p.Nombre)) throw new ArgumentException("El nombre del proveedor es obligatorio.");
        }
    }
}
