namespace AllaLia.Core.Enums
{
    /// <summary>Se guarda en pagos_venta.metodo en minúsculas ('efectivo', 'tarjeta', 'transferencia').</summary>
    public enum MetodoPago
    {
        Efectivo,
        Tarjeta,
        Transferencia
    }
}
