/*
 * Supplier storage contract: list all or only active suppliers, fetch by id, and create (returning
 * an int id), update or delete.
 */
using System.Collections.Generic;
using AllaLia.Core.Models;

namespace AllaLia.Core.Interfaces
{
    public interface IProveedorRepository
    {
        List<Proveedor> Listar(bool soloActivos);
        Proveedor ObtenerPorId(int id);
        int Crear(Proveedor proveedor);
        void Actualizar(Proveedor proveedor);
        void Eliminar(int id);
    }
}
