/*
 * Storage contract for wash orders: create returning an int id, fetch by id, list by state and
 * date range, and dated state changes or cancellation.
 */
using System;
using System.Collections.Generic;
using AllaLia.Core.Models;

namespace AllaLia.Core.Interfaces
{
    public interface IOrdenLavadoRepository
    {
        int Crear(OrdenLavado orden);
        OrdenLavado ObtenerPorId(int id);
        List<OrdenLavado> Listar(string estado, DateTime desde, DateTime hasta);
        void CambiarEstado(int id, string estadoEsperado, string estadoNuevo, DateTime fecha);
        void Cancelar(int id, string estadoEsperado, DateTime fecha);
    }
}
