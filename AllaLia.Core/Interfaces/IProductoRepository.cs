/*
 * Storage contract for products: lookups by id, barcode or clave, bounded text search, listings, a
 * duplicate-barcode check, and create, update and delete.
 */
using System.Collections.Generic;
using AllaLia.Core.Models;

namespace AllaLia.Core.Interfaces
{
    public interface IProductoRepository
    {
        Producto ObtenerPorId(int id);
        Producto ObtenerPorCodigo(string codigoBarras);
        Producto ObtenerPorCodigoIncluyendoInactivos(string codigoBarras);
        Producto ObtenerPorClave(string clave);
        List<Producto> Buscar(string termino, int limite);
        List<Producto> Listar(bool soloActivos);
        List<Producto> ListarBajoStock();
        bool ExisteCodigo(string codigoBarras, int idExcluir);
        int Crear(Producto producto);
        void Actualizar(Producto producto);
        /// <summary>
        /// Unlike Actualizar, this also receives a nullable user id, a reason and a reference along
        /// with the product.
        /// </summary>
        void ActualizarIncluyendoExistencia(Producto producto, int? usuarioId, string motivo, string referencia);
        void Eliminar(int id);
    }
}
