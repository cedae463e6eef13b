/*
 * Vehicle storage contract: list by search term with an active-only switch, fetch by id or placa,
 * and create, update or delete.
 */
using System.Collections.Generic;
using AllaLia.Core.Models;

namespace AllaLia.Core.Interfaces
{
    public interface IVehiculoRepository
    {
        List<Vehiculo> Listar(string termino, bool soloActivos);
        Vehiculo ObtenerPorId(int id);
        Vehiculo ObtenerPorPlaca(string placa);
        int Crear(Vehiculo vehiculo);
        void Actualizar(Vehiculo vehiculo);
        void Eliminar(int id);
    }
}
