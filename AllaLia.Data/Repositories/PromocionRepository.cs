/*
 * Stores a promotional price for each product in promociones, joined to productos to show the
 * product name. ObtenerVigentePorProducto picks the promotion that applies at the current moment.
 * Listar, Crear and Actualizar are plain reads and writes, and Eliminar removes the row for good.
 */
using System;
using System.Collections.Generic;
using Dapper;
using AllaLia.Core.Interfaces;
using AllaLia.Core.Models;

namespace AllaLia.Data.Repositories
{
    public class PromocionRepository : RepositoryBase, IPromocionRepository
    {
        /// <summary>
        /// The inner JOIN means a promotion whose product row is missing is not returned.
        /// </summary>
        private const string SelectBase =
            @"SELECT pr.id, pr.nombre, pr.producto_id, pr.precio_promo, pr.activa, pr.desde, pr.hasta,
                     p.nombre AS ProductoNombre
              FROM promociones pr JOIN productos p ON p.id = pr.producto_id ";

        public PromocionRepository(IDbConnectionFactory factory) : base(factory) { }

        public List<Promocion> Listar(bool soloActivas)
        {
            // An empty string adds no filter, leaving the rows sorted by promotion name.
            string where = soloActivas ? "WHERE pr.activa = 1 " : "";
            using (var c = Open())
                return c.Query<Promocion>(SelectBase + where + "ORDER BY pr.nombre").AsList();
        }

        /// <summary>
        /// A NULL desde or hasta leaves that side open, and both bounds are inclusive. When several
        /// active promotions overlap, the one with the highest id wins, and null is returned when
        /// none applies.
        /// </summary>
        public Promocion ObtenerVigentePorProducto(int productoId)
        {
            var ahora = DateTime.Now;
            using (var c = Open())
                return c.QueryFirstOrDefault<Promocion>(
                    SelectBase + @"WHERE pr.producto_id = @productoId AND pr.activa = 1
                      AND (pr.desde IS NULL OR pr.desde <= @ahora)
                      AND (pr.hasta IS NULL OR pr.hasta >= @ahora) ORDER BY pr.id DESC LIMIT 1",
                    new { productoId, ahora });
        }

        public int Crear(Promocion x)
        {
            using (var c = Open())
                return c.ExecuteScalar<int>(
                    @"INSERT INTO promociones (nombre, producto_id, precio_promo, activa, desde, hasta)
                      VALUES (@Nombre, @ProductoId, @PrecioPromo, @Activa, @Desde, @Hasta);
                      SELECT last_insert_rowid();",
                    new { x.Nombre, x.ProductoId, x.PrecioPromo, Activa = x.Activa ? 1 : 0, x.Desde, x.Hasta });
        }

        /// <summary>
        /// activa is rewritten as well, so this same call can switch a promotion on or off.
        /// </summary>
        public void Actualizar(Promocion x)
        {
            using (var c = Open())
                c.Execute(
                    @"UPDATE promociones SET nombre=@Nombre, producto_id=@ProductoId,
                        precio_promo=@PrecioPromo, activa=@Activa, desde=@Desde, hasta=@Hasta WHERE id=@Id",
                    new { x.Nombre, x.ProductoId, x.PrecioPromo, Activa = x.Activa ? 1 : 0, x.Desde, x.Hasta, x.Id });
        }

        /// <summary>
        /// Hard delete, unlike products and suppliers, which are only marked inactive.
        /// </summary>
        public void Eliminar(int id)
        {
            using (var c = Open())
                c.Execute("DELETE FROM promociones WHERE id = @id", new { id });
        }
    }
}
