/*
 * Catalogue entities: products, categories, suppliers, promotions, customers, inventory movements
 * and settings rows. They are plain property holders, and only Producto derives a value, its
 * low-stock flag. Name fields such as CategoriaNombre and ProductoNombre sit beside the matching
 * Id fields, so a display can show names without another lookup.
 */
using System;

namespace AllaLia.Core.Models
{
    public class Producto
    {
        public int Id { get; set; }
        public string CodigoBarras { get; set; }
        public string Clave { get; set; }
        public string Nombre { get; set; }
        public int? CategoriaId { get; set; }
        public string CategoriaNombre { get; set; }
        public decimal Costo { get; set; }
        public decimal PrecioVenta { get; set; }
        /// <summary>
        /// Optional wholesale price; null means there is none.
        /// </summary>
        public decimal? PrecioMayoreo { get; set; }
        /// <summary>
        /// Decimal, so stock can hold fractional amounts such as 1.5.
        /// </summary>
        public decimal Existencia { get; set; }
        public decimal StockMinimo { get; set; }
        public string Unidad { get; set; }
        public string ImagenPath { get; set; }
        /// <summary>Vendible salvo que se indique lo contrario (la importación CSV no lo asigna).</summary>
        public bool EsVendible { get; set; } = true;
        public bool EsInsumo { get; set; }
        public bool Activo { get; set; }
        public DateTime FechaCreacion { get; set; }
        public DateTime FechaModificacion { get; set; }
        /// <summary>
        /// Counts as low at equality as well: stock 5 with minimum 5 is low, and with StockMinimo 0
        /// a product at zero stock is also low.
        /// </summary>
        public bool BajoStock => Existencia <= StockMinimo;
    }

    public class Categoria
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public bool Activo { get; set; }
    }

    public class Proveedor
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public string Contacto { get; set; }
        public string Telefono { get; set; }
        public string Direccion { get; set; }
        public string Notas { get; set; }
        public bool Activo { get; set; }
    }

    public class Promocion
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public int ProductoId { get; set; }
        public string ProductoNombre { get; set; }
        public decimal PrecioPromo { get; set; }
        public bool Activa { get; set; }
        /// <summary>
        /// Either end of the promotion window may be null.
        /// </summary>
        public DateTime? Desde { get; set; }
        public DateTime? Hasta { get; set; }
    }

    public class Cliente
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public string Telefono { get; set; }
        public string Correo { get; set; }
        public string Notas { get; set; }
        public bool Activo { get; set; }
    }

    public class InventarioMovimiento
    {
        public int Id { get; set; }
        public int ProductoId { get; set; }
        public string ProductoNombre { get; set; }
        /// <summary>
        /// Free-form string; no enum constrains it.
        /// </summary>
        public string Tipo { get; set; }
        /// <summary>Con signo: positivo entra, negativo sale.</summary>
        public decimal Cantidad { get; set; }
        /// <summary>
        /// Stock level after this movement was applied.
        /// </summary>
        public decimal ExistenciaResultante { get; set; }
        public string Motivo { get; set; }
        public string Referencia { get; set; }
        public int? UsuarioId { get; set; }
        public DateTime Fecha { get; set; }
    }

    public class ConfiguracionItem
    {
        /// <summary>
        /// One setting, matching the string key and value used by IConfiguracionRepository.
        /// </summary>
        public string Clave { get; set; }
        public string Valor { get; set; }
    }
}
