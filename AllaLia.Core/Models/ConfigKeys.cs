/*
 * Gives every setting one shared constant so that code reading and writing the Configuracion table
 * uses the same spelling. The values are dotted names grouped by prefix: negocio, ticket, moneda,
 * impuesto, respaldo, ui, seguridad and folio.
 */
namespace AllaLia.Core.Models
{
    /// <summary>Claves conocidas de la tabla Configuracion.</summary>
    public static class ConfigKeys
    {
        public const string NegocioNombre = "negocio.nombre";
        public const string NegocioDireccion = "negocio.direccion";
        public const string NegocioTelefono = "negocio.telefono";
        public const string NegocioRfc = "negocio.rfc";
        public const string NegocioLogoPath = "negocio.logo_path";
        public const string NegocioSucursal = "negocio.sucursal";
        public const string TicketMensaje = "ticket.mensaje";
        public const string TicketAncho = "ticket.ancho";
        public const string TicketImpresora = "ticket.impresora";
        public const string TicketAbrirCajon = "ticket.abrir_cajon";
        /// <summary>
        /// The C# name Moneda differs from its key, moneda.simbolo, so search for the key string
        /// rather than the constant name when tracing stored data.
        /// </summary>
        public const string Moneda = "moneda.simbolo";
        public const string ImpuestoActivo = "impuesto.activo";
        public const string ImpuestoTasa = "impuesto.tasa";
        public const string ImpuestoIncluido = "impuesto.incluido";
        public const string RespaldoCarpeta = "respaldo.carpeta";
        public const string RespaldoAutomatico = "respaldo.automatico";
        public const string RespaldoUltimo = "respaldo.ultimo";
        public const string RespaldoConservar = "respaldo.conservar";
        public const string UiTema = "ui.tema";
        /// <summary>
        /// The two recovery keys share the seguridad.recuperacion prefix and differ only in their
        /// last segment.
        /// </summary>
        public const string RecuperacionSolicitud = "seguridad.recuperacion.solicitud";
        public const string RecuperacionConsumida = "seguridad.recuperacion.consumida";
        /// <summary>Prefijo del folio de los tickets, p. ej. "Folio"; al imprimir queda "Folio 000000001".</summary>
        public const string FolioPrefijo = "folio.prefijo";
        public const string FolioConsecutivo = "folio.consecutivo";
    }
}
