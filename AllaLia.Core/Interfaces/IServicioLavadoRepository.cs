/*
 * Wash-service catalog contract: list all or only active services, fetch by id, create, update,
 * delete, and Contar returning an int count.
 */
using System.Collections.Generic;
using AllaLia.Core.Models;

namespace AllaLia.Core.Interfaces
{
    public interface IServicioLavadoRepository
    {
        List<ServicioLavado> Listar(bool soloActivos);
        ServicioLavado ObtenerPorId(int id);
        int Crear(ServicioLavado servicio);
        void Actualizar(ServicioLavado servicio);
        void Eliminar(int id);
        int Contar();
    }
}
