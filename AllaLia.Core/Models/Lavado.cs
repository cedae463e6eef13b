/*
 * Car-wash entities: vehicles, wash services with one price for each vehicle type, wash orders
 * with their service lines, and helpers that turn stored codes into display names. The vehicle
 * codes "auto", "suv_pickup" and "moto" are shared by PrecioPara and TiposVehiculo.Nombre. An
 * unknown code gets a price of 0 from PrecioPara and comes back unchanged from the name helpers.
 * Orders keep their totals as stored values and do not derive them from their lines.
 */
using System;
using System.Collections.Generic;

namespace AllaLia.Core.Models
{
    public class Vehiculo
    {
        public int Id { get; set; }
        public int? ClienteId { get; set; }
        public string ClienteNombre { get; set; }
        public string Placa { get; set; }
        public string Marca { get; set; }
        public string Modelo { get; set; }
        public string Color { get; set; }
        public string Tipo { get; set; }
        public string Notas { get; set; }
        public bool Activo { get; set; }
        public DateTime FechaRegistro { get; set; }
    }

    public class ServicioLavado
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public string Descripcion { get; set; }
        public decimal PrecioAuto { get; set; }
        public decimal PrecioSuvPickup { get; set; }
        public decimal PrecioMoto { get; set; }
        public int DuracionMinutos { get; set; }
        public bool Activo { get; set; }

        /// <summary>Precio para el tipo de vehículo; 0 significa que el servicio no se ofrece para él.</summary>
        public decimal PrecioPara(string tipo)
        {
            // Matching is exact and case-sensitive, so "Moto" or null falls to the default and
            // returns 0, the same result as a service that is not offered for that type.
            switch (tipo)
            {
                case "suv_pickup": return PrecioSuvPickup;
                case "moto": return PrecioMoto;
                case "auto": return PrecioAuto;
                default: return 0m;
            }
        }
    }

    /// <summary>
    /// Wash order. FechaIngreso is always present, while the later stage dates are nullable.
    /// VentaId links the sale that charges the order, which is the side the note on
    /// Venta.OrdenLavadoId says records the link.
    /// </summary>
    public class OrdenLavado
    {
        public int Id { get; set; }
        public string Folio { get; set; }
        public int VehiculoId { get; set; }
        public int? ClienteId { get; set; }
        public int UsuarioId { get; set; }
        public int? CajaSesionId { get; set; }
        public int? VentaId { get; set; }
        public DateTime FechaIngreso { get; set; }
        public DateTime? FechaInicio { get; set; }
        public DateTime? FechaLista { get; set; }
        public DateTime? FechaEntrega { get; set; }
        /// <summary>
        /// Display text for this code comes from EstadosOrdenLavado.Nombre.
        /// </summary>
        public string Estado { get; set; }
        public string Empleado { get; set; }
        public string Observaciones { get; set; }
        /// <summary>
        /// Subtotal, Impuesto and Total are stored and are not computed from Detalles here.
        /// </summary>
        public decimal Subtotal { get; set; }
        public decimal Impuesto { get; set; }
        public decimal Total { get; set; }
        public string VehiculoPlaca { get; set; }
        public string VehiculoDescripcion { get; set; }
        public string ClienteNombre { get; set; }
        public string UsuarioNombre { get; set; }
        public List<DetalleOrdenLavado> Detalles { get; set; } = new List<DetalleOrdenLavado>();
    }

    public class DetalleOrdenLavado
    {
        public int Id { get; set; }
        public int OrdenId { get; set; }
        public int ServicioId { get; set; }
        public string ServicioNombre { get; set; }
        public decimal Precio { get; set; }
        public decimal Cantidad { get; set; }
        /// <summary>
        /// No discount term, unlike VentaLinea: a price of 150 × 2 gives 300.
        /// </summary>
        public decimal Importe => Precio * Cantidad;
    }

    public static class TiposVehiculo
    {
        public static string Nombre(string tipo)
        {
            switch (tipo)
            {
                case "auto": return "Automóvil";
                case "suv_pickup": return "SUV / Pickup";
                case "moto": return "Motocicleta";
                // Any other value, null included, is returned unchanged.
                default: return tipo;
            }
        }
    }

    public static class EstadosOrdenLavado
    {
        public static string Nombre(string estado)
        {
            switch (estado)
            {
                case "espera": return "En espera";
                case "en_proceso": return "En proceso";
                case "lista": return "Lista";
                case "entregada": return "Entregada";
                case "cancelada": return "Cancelada";
                // Unknown states, null included, are returned unchanged.
                default: return estado;
            }
        }
    }
}
