namespace AllaLia.Core.Models
{
    /// <summary>Claves de los permisos (coinciden con la tabla Permiso).</summary>
    public static class Permisos
    {
        /// <summary>
        /// Each value must equal a key in the Permiso table. Renaming one breaks existing role
        /// grants and user overrides that refer to it.
        /// </summary>
        public const string TraspasosVer = "traspasos.ver";
        public const string TraspasosDevolver = "traspasos.devolver";
        public const string TraspasosEnviar = "traspasos.enviar";
        public const string TraspasosRecibir = "traspasos.recibir";
        /// <summary>Alta, baja y edición de las sucursales participantes.</summary>
        public const string TraspasosConfigurar = "traspasos.configurar";
        public const string VentaCancelar = "venta.cancelar";
        public const string VentaDescuento = "venta.descuento";
        /// <summary>
        /// Administering products does not cover removing them. That is the separate
        /// ProductoEliminar key.
        /// </summary>
        public const string ProductosAdministrar = "productos.administrar";
        /// <summary>Dar de baja un producto (sacarlo del catálogo). Solo se otorga al administrador; los demás roles no lo ven.</summary>
        public const string ProductoEliminar = "producto.eliminar";
        public const string InventarioAjustar = "inventario.ajustar";
        /// <summary>
        /// Withdrawals only. Closing the register is CajaCorte, so a role can have this without
        /// being able to run the daily cut.
        /// </summary>
        public const string CajaSalida = "caja.salida";
        /// <summary>Hacer el corte de caja del día. Separado de <see cref="CajaSalida"/> (retiros): en lavado, el cajero
        /// registra retiros pero no cierra la caja; se concede a roles de administración (cajero no lo trae).</summary>
        public const string CajaCorte = "caja.corte";
        public const string UsuariosAdministrar = "usuarios.administrar";
        public const string ConfiguracionEditar = "configuracion.editar";
        public const string ReportesVer = "reportes.ver";
        public const string RespaldoAdministrar = "respaldo.administrar";
        /// <summary>
        /// This key lives under the sucursales prefix, not under traspasos, so granting the
        /// traspasos permissions does not include it.
        /// </summary>
        public const string StockSucursalesVer = "sucursales.stock.ver";
        /// <summary>Alta de productos nuevos en la recepción de mercancía. Roles que no lo traen capturan la existencia por clave, sin recostear.</summary>
        public const string ProductosCapturar = "compras.productos.capturar";
        /// <summary>Ver y anular recepciones ya registradas (Más → Compras / Más → Recibir mercancía). Independiente de capturar productos nuevos.</summary>
        public const string ComprasAdministrar = "compras.administrar";
        /// <summary>CRUD del catálogo de proveedores (Más → Proveedores). Separado de compras.administrar: un cajero puede recibir mercancía y elegir proveedor
        /// en el combo sin que eso signifique poder editar el catálogo completo.</summary>
        public const string ProveedoresAdministrar = "proveedores.administrar";
        /// <summary>Registrar y administrar órdenes de lavado (Más → Órdenes). Si un rol no tiene este permiso, el menú queda oculto;
        /// si lo tiene pero no <see cref="LavadoServicios"/>, verá la agenda pero no podrá gestionar el catálogo de servicios.</summary>
        public const string LavadoOrdenes = "lavado.ordenes";
        /// <summary>Catálogo de servicios de lavado: alta, edición y baja. Sin este permiso el menú Servicios no aparece.</summary>
        public const string LavadoServicios = "lavado.servicios";
        /// <summary>Catálogo de vehículos del cliente (placa, marca, tamaño): alta, edición y baja. Sin este permiso el menú Vehículos no aparece.</summary>
        public const string LavadoVehiculos = "lavado.vehiculos";
    }
}
