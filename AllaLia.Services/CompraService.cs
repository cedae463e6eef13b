/*
 * Checks a purchase and works out its amounts before ICompraRepository stores it. actualizarCosto
 * is passed through untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AllaLia.Core.Interfaces;
using AllaLia.Core.Models;

namespace AllaLia.Services
{
    public class CompraService
    {
        private readonly ICompraRepository _repo;
        public CompraService(ICompraRepository repo) { _repo = repo; }

        /// <summary>Valida las partidas, calcula subtotales y total, y registra la entrada de mercancía.</summary>
        public Compra Registrar(Compra compra, bool actualizarCosto)
        {
            if (compra == null) throw new ArgumentNullException("compra");
            // A null or empty list is refused before any line is looked at.
            if (compra.Detalles == null || compra.Detalles.Count == 0) throw new ArgumentException("Agregue al menos un producto a la compra.");
            foreach (DetalleCompra d in compra.Detalles)
            {
                // Each line must have a quantity above zero and a cost of zero or more. A cost of
                // zero is allowed.
                if (d.Cantidad <= 0) throw new ArgumentException("La cantidad de cada producto debe ser mayor a cero.");
                if (d.CostoUnitario < 0) throw new ArgumentException("El costo no puede ser negativo.");
                // Subtotals are always recomputed, never taken from the caller: 3 units at 12.50
                // give 37.50.
                d.Subtotal = d.Cantidad * d.CostoUnitario;
            }
            // The total is summed from the subtotals just computed, so it matches the lines.
            compra.Total = compra.Detalles.Sum(d => d.Subtotal);
            return _repo.Registrar(compra, actualizarCosto);
        }

        public Compra ObtenerPorId(int id) => _repo.ObtenerPorId(id);

        // Los selectores entregan medianoche: el último día cuenta completo.
        public List<Compra> Listar(DateTime desde, DateTime hasta, int? proveedorId) => _repo.Listar(desde.Date, hasta.Date.AddDays(1).AddTicks(-1), proveedorId);
    }
}
