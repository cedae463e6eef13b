using System;
using System.Collections.Generic;
using AllaLia.Core.Interfaces;
using AllaLia.Core.Models;

namespace AllaLia.Services
{
    /// <summary>Promociones por artículo (precio promo en una fecha dada):
    /// UN precio promo por artículo, con inicio y fin.</summary>
    public class PromocionService
    {
        private readonly IPromocionRepository _repo;
        public PromocionService(IPromocionRepository repo) { _repo = repo; }

        public List<Promocion> Listar(bool soloActivas = false) => _repo.Listar(soloActivas);

        /// <summary>Precio promo vigente para el artículo en la fecha actual (null si no hay promo).</summary>
        public decimal? PrecioVigente(int productoId)
        {
            // Returns null when there is no promotion for the article, so callers keep the regular
            // price.
            var p = _repo.ObtenerVigentePorProducto(productoId);
            return p == null ? (decimal?)null : p.PrecioPromo;
        }

        public int Crear(Promocion x) { Validar(x); return _repo.Crear(x); }
        public void Actualizar(Promocion x) { Validar(x); _repo.Actualizar(x); }
        public void Eliminar(int id) => _repo.Eliminar(id);

        /// <summary>
        /// A promo price of zero is allowed. The date order is checked only when both ends are set,
        /// and only by calendar day, so the same day for start and end passes.
        /// </summary>
        private static void Validar(Promocion x)
        {
            if (x == null) throw new ArgumentNullException("x");
            if (string.IsNullOrWhiteSpace(x.Nombre)) throw new ArgumentException("El nombre de la promoción es obligatorio.");
            if (x.ProductoId <= 0) throw new ArgumentException("Debe seleccionar un producto.");
            if (x.PrecioPromo < 0) throw new ArgumentException("El precio de promoción no puede ser negativo.");
            if (x.Desde.HasValue && x.Hasta.HasValue && x.Desde.Value.Date > x.Hasta.Value.Date)
                throw new ArgumentException("La fecha de inicio no puede ser posterior a la fecha final.");
        }
    }
}
