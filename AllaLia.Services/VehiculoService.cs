/*
 * Manages vehicles through the repository and uses the normalized plate as the identity. Plates
 * are normalized the same way for lookups, creation and updates. Creating a vehicle whose plate
 * belongs to an inactive record reactivates that record instead of inserting a duplicate. An
 * active duplicate, or an update that collides with another vehicle's plate, is rejected.
 */
using System;
using System.Collections.Generic;
using AllaLia.Core.Models;
using AllaLia.Core.Dtos;
using AllaLia.Core.Interfaces;

namespace AllaLia.Services
{
    public class VehiculoService
    {
        private readonly IVehiculoRepository _repo;

        public VehiculoService(IVehiculoRepository repo)
        {
            _repo = repo;
        }

        public List<Vehiculo> Listar(string termino = "", bool soloActivos = true)
        {
            return _repo.Listar(termino, soloActivos);
        }

        public Vehiculo ObtenerPorId(int id)
        {
            return _repo.ObtenerPorId(id);
        }

        public Vehiculo ObtenerPorPlaca(string placa)
        {
            // The plate is normalized before the lookup, so "abc 123" finds a vehicle stored as
            // "ABC123".
            return _repo.ObtenerPorPlaca(NormalizarPlaca(placa));
        }

        public int Crear(Vehiculo x)
        {
            Validar(x);
            x.Placa = NormalizarPlaca(x.Placa);
            Vehiculo existente = _repo.ObtenerPorPlaca(x.Placa);
            if (existente != null)
            {
                if (existente.Activo) throw new ArgumentException("Ya existe un vehículo con esa placa.");
                // The new data overwrites the inactive record with the same plate, and that
                // record's id is returned.
                x.Id = existente.Id;
                x.Activo = true;
                _repo.Actualizar(x);
                return existente.Id;
            }
            x.Activo = true;
            return _repo.Crear(x);
        }

        public void Actualizar(Vehiculo x)
        {
            Validar(x);
            x.Placa = NormalizarPlaca(x.Placa);
            Vehiculo existente = _repo.ObtenerPorPlaca(x.Placa);
            // A plate is only a conflict when another id holds it, so keeping a vehicle's own
            // plate passes.
            if (existente != null && existente.Id != x.Id) throw new ArgumentException("Ya existe otro vehículo con esa placa.");
            _repo.Actualizar(x);
        }

        public void Eliminar(int id)
        {
            _repo.Eliminar(id);
        }

        public static string NormalizarPlaca(string placa)
        {
            // Spaces are removed everywhere, not just at the ends, and the text is uppercased, so
            // " abc 123 " becomes "ABC123".
            return (placa ?? "").Trim().Replace(" ", "").ToUpperInvariant();
        }

        private static void Validar(Vehiculo x)
        {
            if (x == null) throw new ArgumentNullException("x");
            if (string.IsNullOrWhiteSpace(x.Placa)) throw new ArgumentException("La placa o identificador del vehículo es obligatorio.");
            // The length is checked before normalization, so internal spaces count toward the
            // 20-character limit.
            if (x.Placa.Trim().Length > 20) throw new ArgumentException("La placa no puede superar 20 caracteres.");
            // Only these three types are accepted, and the same strings select the matching price
            // in the wash services.
            if (x.Tipo != "auto" && x.Tipo != "suv_pickup" && x.Tipo != "moto") throw new ArgumentException("El tipo de vehículo no es válido.");
        }
    }
}
