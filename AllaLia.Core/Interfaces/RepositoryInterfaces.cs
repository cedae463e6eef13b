/*
 * Contracts for the data-access layer, with one interface for each area: categories, purchases,
 * key/value settings, inventory movements, a maintenance reset, customers, the audit log and cash
 * register sessions. Callers depend on these interfaces; CajaRepository in this document
 * implements ICajaRepository. Of all these members, only the cash and inventory members carry
 * notes that describe their results.
 */
using System;
using System.Collections.Generic;
using AllaLia.Core.Models;

namespace AllaLia.Core.Interfaces
{
    public interface ICategoriaRepository
    {
        List<Categoria> Listar(bool soloActivas);
        Categoria ObtenerPorNombreIncluyendoInactivas(string nombre);
        int Crear(Categoria categoria);
        void Actualizar(Categoria categoria);
        void Eliminar(int id);
    }

    public interface ICompraRepository
    {
        Compra Registrar(Compra compra, bool actualizarCosto);
        Compra ObtenerPorId(int id);
        List<Compra> Listar(DateTime desde, DateTime hasta, int? proveedorId);
    }

    public interface IConfiguracionRepository
    {
        /// <summary>
        /// Settings are plain string pairs; GuardarVarios takes several pairs in one call.
        /// </summary>
        string Obtener(string clave);
        void Guardar(string clave, string valor);
        void GuardarVarios(IDictionary<string, string> valores);
    }

    public interface IInventarioRepository
    {
        /// <summary>Aplica el movimiento y devuelve la existencia resultante.</summary>
        decimal AplicarMovimiento(InventarioMovimiento movimiento);
        List<InventarioMovimiento> ListarPorProducto(int productoId, int limite);
    }

    public interface IMantenimientoRepository
    {
        void RestablecerAlPuntoInicial();
    }

    public interface IClienteRepository
    {
        List<Cliente> Listar(bool soloActivos);
        int Crear(Cliente cliente);
        void Actualizar(Cliente cliente);
    }

    public interface IAuditoriaRepository
    {
        /// <summary>
        /// entidadId is a string, so any kind of key can be logged.
        /// </summary>
        void Registrar(int? usuarioId, string accion, string entidad, string entidadId, string detalle);
    }

    /// <summary>
    /// Cash session lifecycle: Abrir starts a session, movements attach to its Id, CalcularCorte
    /// reads the totals and Cerrar stores the corte. In CajaRepository, Cerrar throws if the
    /// session is no longer open.
    /// </summary>
    public interface ICajaRepository
    {
        CajaSesion Abrir(int usuarioId, decimal montoInicial);
        CajaSesion ObtenerAbiertaDeUsuario(int usuarioId);
        List<CajaSesion> ListarAbiertas();
        /// <summary>
        /// In CajaRepository, returns the Id of the new movement row.
        /// </summary>
        int RegistrarMovimiento(MovimientoCaja movimiento);
        /// <summary>Totales de la sesión abierta, sin efectivo contado ni diferencia; null si no está abierta.</summary>
        CorteCaja CalcularCorte(int cajaSesionId);
        /// <summary>Guarda el corte y cierra la sesión en una transacción; devuelve el Id del corte.</summary>
        int Cerrar(CorteCaja corte);
        List<CorteCaja> ListarCortes(DateTime desde, DateTime hasta);
    }
}
