/*
 * Keeps held sales through the injected repository: listing, lookup and deletion pass straight
 * through, while saving first checks the ticket and numbers it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AllaLia.Core.Interfaces;
using AllaLia.Core.Models;

namespace AllaLia.Services
{
    /// <summary>Ventas en espera, guardadas para retomarlas después.</summary>
    public class PendienteService
    {
        private readonly IPendienteRepository _repo;
        public PendienteService(IPendienteRepository repo) { _repo = repo; }

        public List<Pendiente> Listar() => _repo.Listar();
        public Pendiente ObtenerPorId(int id) => _repo.ObtenerPorId(id);
        public void Eliminar(int id) => _repo.Eliminar(id);

        public int Guardar(Pendiente p)
        {
            // Null tickets and tickets without lines are rejected before numbering, so the
            // repository never receives an empty held sale.
            if (p == null) throw new ArgumentNullException("p");
            if (p.Lineas == null || p.Lineas.Count == 0) throw new ArgumentException("El ticket no tiene partidas.");
            // Un ticket nuevo toma el siguiente número; uno retomado conserva el suyo.
            if (p.Id <= 0) p.Numero = _repo.Listar().Select(x => x.Numero).DefaultIfEmpty(0).Max() + 1;
            // When nothing is stored yet, DefaultIfEmpty(0) yields 0 and the first new ticket gets
            // number 1. Whatever the repository returns from saving is handed back unchanged.
            return _repo.Guardar(p);
        }
    }
}
