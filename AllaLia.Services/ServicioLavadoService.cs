/*
 * Maintains the catalog of wash services through the repository and validates each service before
 * it is saved. Creation trims the name and forces the service active. Updates trim the name but
 * keep the active flag the caller set. AsegurarCatalogoInicial seeds five default services when
 * the repository is empty. It seeds through Crear, so the defaults pass the same validation.
 */
using System;
using System.Collections.Generic;
using AllaLia.Core.Models;
using AllaLia.Core.Dtos;
using AllaLia.Core.Interfaces;

namespace AllaLia.Services
{
    public class ServicioLavadoService
    {
        private readonly IServicioLavadoRepository _repo;

        public ServicioLavadoService(IServicioLavadoRepository repo)
        {
            _repo = repo;
        }

        public List<ServicioLavado> Listar(bool soloActivos = true)
        {
            return _repo.Listar(soloActivos);
        }

        public ServicioLavado ObtenerPorId(int id)
        {
            return _repo.ObtenerPorId(id);
        }

        public int Crear(ServicioLavado x)
        {
            Validar(x);
            x.Nombre = x.Nombre.Trim();
            // A new service always starts active, whatever the caller passed.
            x.Activo = true;
            return _repo.Crear(x);
        }

        public void Actualizar(ServicioLavado x)
        {
            Validar(x);
            x.Nombre = x.Nombre.Trim();
            _repo.Actualizar(x);
        }

        public void Eliminar(int id)
        {
            _repo.Eliminar(id);
        }

        public void AsegurarCatalogoInicial()
        {
            // Seeding happens only when the repository count is zero, so once any service exists
            // the defaults are not added again.
            if (_repo.Contar() > 0) return;
            Crear(new ServicioLavado(){ Nombre = "Lavado exterior", Descripcion = "Carrocería, rines y secado", PrecioAuto = 100M, PrecioSuvPickup = 130M, PrecioMoto = 60M, DuracionMinutos = 25 });
            Crear(new ServicioLavado(){ Nombre = "Lavado completo", Descripcion = "Exterior, aspirado y limpieza interior", PrecioAuto = 170M, PrecioSuvPickup = 220M, PrecioMoto = 90M, DuracionMinutos = 45 });
            // A moto price of 0 passes Validar here, but OrdenLavadoService.Crear rejects a zero
            // price, so this service cannot be ordered for motorcycles.
            Crear(new ServicioLavado(){ Nombre = "Aspirado interior", Descripcion = "Asientos, tapetes y cajuela", PrecioAuto = 70M, PrecioSuvPickup = 90M, PrecioMoto = 0M, DuracionMinutos = 20 });
            Crear(new ServicioLavado(){ Nombre = "Encerado", Descripcion = "Aplicación de cera y abrillantado", PrecioAuto = 140M, PrecioSuvPickup = 180M, PrecioMoto = 80M, DuracionMinutos = 30 });
            Crear(new ServicioLavado(){ Nombre = "Lavado de motor", Descripcion = "Limpieza cuidadosa del compartimiento del motor", PrecioAuto = 180M, PrecioSuvPickup = 220M, PrecioMoto = 100M, DuracionMinutos = 35 });
        }

        private static void Validar(ServicioLavado x)
        {
            if (x == null) throw new ArgumentNullException("x");
            if (string.IsNullOrWhiteSpace(x.Nombre)) throw new ArgumentException("El nombre del servicio es obligatorio.");
            // Zero is an allowed price. Only negative prices are rejected.
            if (x.PrecioAuto < 0 || x.PrecioSuvPickup < 0 || x.PrecioMoto < 0) throw new ArgumentException("Los precios no pueden ser negativos.");
            // The duration must be between 0 and 1440 minutes, which is one day.
            if (x.DuracionMinutos < 0 || x.DuracionMinutos > 1440) throw new ArgumentException("La duración estimada no es válida.");
        }
    }
}
