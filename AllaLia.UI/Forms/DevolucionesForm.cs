namespace AllaLia.UI.Forms
{
    /// <summary>
    /// Devoluciones: la consulta de tickets ya cancela un ticket con su reembolso por método de pago
    /// y reintegra las existencias, así que esta entrada del menú la abre con su propio título.
    /// </summary>
    public class DevolucionesForm : ConsultarTicketForm
    {
        public DevolucionesForm(AppServices s) : base(s) { Text = "Devoluciones"; }
    }
}
