/*
 * Reads and writes the product catalog in productos, joined to categorias for the category name.
 * Every query starts from SelectBase, and each method appends its own WHERE and ORDER BY. Deleting
 * a product is a soft delete that sets activo to 0, and most lookups return active products only.
 * Writes store an empty unit as "pieza" and booleans as 0/1. Only ActualizarIncluyendoExistencia
 * changes existencia and logs the change in inventario_movimientos; Actualizar leaves stock
 * untouched.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dapper;
using AllaLia.Core.Interfaces;
using AllaLia.Core.Models;

namespace AllaLia.Data.Repositories
{
    public class ProductoRepository : RepositoryBase, IProductoRepository
    {
        /// <summary>
        /// Ends with a space so the appended WHERE or ORDER BY forms valid SQL. The LEFT JOIN keeps
        /// products that have no category, whose CategoriaNombre is then null.
        /// </summary>
        private const string SelectBase =
            @"SELECT p.id, p.codigo_barras, p.clave, p.nombre, p.categoria_id, p.costo, p.precio_venta, p.precio_mayoreo,
                p.existencia, p.stock_minimo, p.unidad, p.imagen_path, p.es_vendible, p.es_insumo, p.activo,
                p.fecha_creacion, p.fecha_modificacion, c.nombre AS CategoriaNombre
              FROM productos p LEFT JOIN categorias c ON c.id = p.categoria_id ";

        public ProductoRepository(IDbConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// No activo filter, so soft-deleted products are still returned by id; null when the id
        /// does not exist.
        /// </summary>
        public Producto ObtenerPorId(int id)
        {
            using (var c = Open())
                return c.QueryFirstOrDefault<Producto>(SelectBase + "WHERE p.id = @id", new { id });
        }

        /// <summary>
        /// Only active products match; returns null when none does.
        /// </summary>
        public Producto ObtenerPorCodigo(string codigoBarras)
        {
            using (var c = Open())
                return c.QueryFirstOrDefault<Producto>(SelectBase + "WHERE p.codigo_barras = @codigoBarras AND p.activo = 1",
                    new { codigoBarras });
        }

        /// <summary>
        /// A null or blank code returns null without querying, and inactive products match as well.
        /// </summary>
        public Producto ObtenerPorCodigoIncluyendoInactivos(string codigoBarras)
        {
            if (string.IsNullOrWhiteSpace(codigoBarras)) return null;
            using (var c = Open())
                return c.QueryFirstOrDefault<Producto>(
                    SelectBase + "WHERE p.codigo_barras = @codigoBarras",
                    new { codigoBarras });
        }

        /// <summary>
        /// Same rule as the barcode lookup: active products only, null when nothing matches.
        /// </summary>
        public Producto ObtenerPorClave(string clave)
        {
            using (var c = Open())
                return c.QueryFirstOrDefault<Producto>(SelectBase + "WHERE p.clave = @clave AND p.activo = 1",
                    new { clave });
        }

        /// <summary>
        /// Active products match either exactly on barcode or clave, or by substring on name,
        /// barcode or clave, sorted by name and capped at limite. Example: termino "cafe" gives the
        /// LIKE pattern "%cafe%".
        /// </summary>
        public List<Producto> Buscar(string termino, int limite)
        {
            string q = "%" + termino + "%";
            using (var c = Open())
                return c.Query<Producto>(
                    SelectBase + @"WHERE p.activo = 1 AND (p.codigo_barras = @exacto OR p.clave = @exacto OR p.nombre LIKE @like OR p.codigo_barras LIKE @like OR p.clave LIKE @like)
                          ORDER BY p.nombre LIMIT @limite",
                    new { exacto = termino, like = q, limite }).AsList();
        }

        public List<Producto> Listar(bool soloActivos)
        {
            // An empty string adds no filter, leaving just the ORDER BY after SelectBase.
            string where = soloActivos ? "WHERE p.activo = 1 " : "";
            using (var c = Open())
                return c.Query<Producto>(SelectBase + where + "ORDER BY p.nombre").AsList();
        }

        /// <summary>
        /// All active products are loaded and then filtered in memory; existencia equal to
        /// stock_minimo counts as low, so 5 against a minimum of 5 is included.
        /// </summary>
        public List<Producto> ListarBajoStock()
        {
            using (var c = Open())
                return c.Query<Producto>(
                    SelectBase + "WHERE p.activo = 1 ORDER BY p.nombre").AsList()
                 .FindAll(p => p.Existencia <= p.StockMinimo);
        }

        /// <summary>
        /// Inactive products count too, so their codes stay taken. idExcluir lets a product keep
        /// its own code while being edited, and an id that matches no row excludes nothing. A blank
        /// code returns false without querying.
        /// </summary>
        public bool ExisteCodigo(string codigoBarras, int idExcluir)
        {
            if (string.IsNullOrWhiteSpace(codigoBarras)) return false;
            using (var c = Open())
                return c.ExecuteScalar<int>(
                    "SELECT COUNT(1) FROM productos WHERE codigo_barras = @codigoBarras AND id <> @idExcluir",
                    new { codigoBarras, idExcluir }) > 0;
        }

        /// <summary>
        /// Opens its own connection and delegates with no transaction.
        /// </summary>
        public int Crear(Producto p)
        {
            using (var c = Open())
                return Crear(c, null, p);
        }

        /// <summary>
        /// Static so callers can create a product on their own connection and transaction. The
        /// creation and modification dates get the same timestamp, and the new row id is returned.
        /// </summary>
        internal static int Crear(IDbConnection c, IDbTransaction tx, Producto p) =>
            c.ExecuteScalar<int>(
            @"INSERT INTO productos (codigo_barras, clave, nombre, categoria_id, costo, precio_venta, precio_mayoreo,
                existencia, stock_minimo, unidad, imagen_path, es_vendible, es_insumo, activo, fecha_creacion, fecha_modificacion)
              VALUES (@CodigoBarras, @Clave, @Nombre, @CategoriaId, @Costo, @PrecioVenta, @PrecioMayoreo,
                @Existencia, @StockMinimo, @Unidad, @ImagenPath, @EsVendible, @EsInsumo, @Activo, @Fecha, @Fecha);
              SELECT last_insert_rowid();",
            new {
                p.CodigoBarras, p.Clave, p.Nombre, p.CategoriaId, p.Costo, p.PrecioVenta, p.PrecioMayoreo,
                p.Existencia, p.StockMinimo, Unidad = string.IsNullOrEmpty(p.Unidad) ? "pieza" : p.Unidad,
                p.ImagenPath, EsVendible = p.EsVendible ? 1 : 0, EsInsumo = p.EsInsumo ? 1 : 0,
                Activo = p.Activo ? 1 : 0, Fecha = DateTime.Now
            }, tx);

        /// <summary>
        /// existencia is not in the SET list, so stock is never changed here. No affected-row check
        /// is made, and an unknown Id updates nothing.
        /// </summary>
        public void Actualizar(Producto p)
        {
            using (var c = Open())
                c.Execute(
                @"UPDATE productos SET codigo_barras=@CodigoBarras, clave=@Clave, nombre=@Nombre, categoria_id=@CategoriaId,
                    costo=@Costo, precio_venta=@PrecioVenta, precio_mayoreo=@PrecioMayoreo, stock_minimo=@StockMinimo,
                    unidad=@Unidad, imagen_path=@ImagenPath, es_vendible=@EsVendible, es_insumo=@EsInsumo,
                    activo=@Activo, fecha_modificacion=@Fecha WHERE id=@Id",
                new {
                    p.CodigoBarras, p.Clave, p.Nombre, p.CategoriaId, p.Costo, p.PrecioVenta, p.PrecioMayoreo,
                    p.StockMinimo, Unidad = string.IsNullOrEmpty(p.Unidad) ? "pieza" : p.Unidad, p.ImagenPath,
                    EsVendible = p.EsVendible ? 1 : 0, EsInsumo = p.EsInsumo ? 1 : 0,
                    Activo = p.Activo ? 1 : 0, Fecha = DateTime.Now, p.Id
                });
        }

        public void ActualizarIncluyendoExistencia(Producto p, int? usuarioId, string motivo, string referencia)
        {
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                // Read inside the transaction, before the UPDATE, so the delta below is measured
                // against the value being replaced.
                var anterior = c.ExecuteScalar<decimal>("SELECT existencia FROM productos WHERE id = @Id", new { p.Id }, tx);
                c.Execute(
                    @"UPDATE productos SET codigo_barras=@CodigoBarras, clave=@Clave, nombre=@Nombre, categoria_id=@CategoriaId,
                        costo=@Costo, precio_venta=@PrecioVenta, precio_mayoreo=@PrecioMayoreo, existencia=@Existencia, stock_minimo=@StockMinimo,
                        unidad=@Unidad, imagen_path=@ImagenPath, es_vendible=@EsVendible, es_insumo=@EsInsumo,
                        activo=@Activo, fecha_modificacion=@Fecha WHERE id=@Id",
                    new {
                        p.CodigoBarras, p.Clave, p.Nombre, p.CategoriaId, p.Costo, p.PrecioVenta, p.PrecioMayoreo,
                        p.Existencia, p.StockMinimo, Unidad = string.IsNullOrEmpty(p.Unidad) ? "pieza" : p.Unidad, p.ImagenPath,
                        EsVendible = p.EsVendible ? 1 : 0, EsInsumo = p.EsInsumo ? 1 : 0,
                        Activo = p.Activo ? 1 : 0, Fecha = DateTime.Now, p.Id
                    }, tx);
                // Example: a previous stock of 12 and a new one of 9 give a delta of -3, logged as
                // an 'ajuste' with cantidad -3 and existencia_resultante 9. With a delta of 0 no
                // movement is written.
                var delta = p.Existencia - anterior;
                if (delta != 0)
                {
                    c.Execute(
                        @"INSERT INTO inventario_movimientos (producto_id, tipo, cantidad, existencia_resultante, motivo, referencia, usuario_id, fecha)
                          VALUES (@ProductoId, 'ajuste', @Cantidad, @Existencia, @Motivo, @Referencia, @UsuarioId, @Fecha)",
                        new
                        {
                            ProductoId = p.Id, Cantidad = delta, Existencia = p.Existencia,
                            Motivo = string.IsNullOrWhiteSpace(motivo) ? "Actualización de producto" : motivo.Trim(),
                            Referencia = referencia, UsuarioId = usuarioId, Fecha = DateTime.Now
                        }, tx);
                }
                // The product update and its movement are committed together or not at all.
                tx.Commit();
            }
        }

        /// <summary>
        /// Soft delete: the row stays in place, so ObtenerPorId and ExisteCodigo still see it.
        /// </summary>
        public void Eliminar(int id)
        {
            using (var c = Open())
                c.Execute("UPDATE productos SET activo = 0, fecha_modificacion = @f WHERE id = @id",
                    new { id, f = DateTime.Now });
        }
    }
}
