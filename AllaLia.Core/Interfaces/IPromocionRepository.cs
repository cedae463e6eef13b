/*
 * Promotion storage contract: list all or only active promotions, get the current one for a
 * product id, and create, update or delete.
 */
using System.Collections.Generic;
using AllaLia.Core.Models;

namespace AllaLia.Core.Interfaces
{
    public interface IPromocionRepository
    {
        List<Promocion> Listar(bool soloActivas);
        Promocion ObtenerVigentePorProducto(int productoId);
        int Crear(Promocion promocion);
        void Actualizar(Promocion promocion);
        void Eliminar(int id);
    }
}
