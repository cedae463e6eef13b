using System.Collections.Generic;
using AllaLia.Core.Models;

namespace AllaLia.Core.Interfaces
{
    /// <summary>Ventas pendientes (tickets "en espera"), guardadas en la BD para retomarlas en cualquier app/sucursal.</summary>
    public interface IPendienteRepository
    {
        int Guardar(Pendiente pendiente);
        List<Pendiente> Listar();
        Pendiente ObtenerPorId(int id);
        /// <summary>
        /// Held sales live in the database, so deleting one removes it for every app and branch.
        /// </summary>
        void Eliminar(int id);
    }
}
