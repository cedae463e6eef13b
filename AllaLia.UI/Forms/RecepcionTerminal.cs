/*
 * Keeps one reception request at a time in a JSON file named after the equipment and user, so a
 * request that was not confirmed survives a restart. The constructor reloads that file into
 * Pendiente. Registrar saves a new request before sending it. Recuperar sends the pending request
 * and erases it once the server answers or rejects the operation.
 */
using System;
using AllaLia.UI.RecepcionRed;

namespace AllaLia.UI.Forms;

internal sealed class RecepcionTerminal
{
    private readonly Client cliente;
    private readonly string archivo;

    internal RecepcionTerminal(Client cliente, int usuarioId, string equipo)
    {
        this.cliente = cliente;
        // The file name combines equipo and usuarioId, so each user on each machine has its own
        // pending slot.
        archivo = "recepcion-" + equipo + "-" + usuarioId + ".json";
        Pendiente = EstadoRecepcion.Read<Request>(archivo);
    }

    internal Request Pendiente { get; private set; }

    internal int Registrar(string accion, RecepcionSolicitud datos)
    {
        // Only one request may be pending, so an unsent one must go through Recuperar first.
        if (Pendiente != null) throw new InvalidOperationException("Recupera primero el registro pendiente.");
        var pendiente = new Request { Action = accion, Recepcion = datos, Operation = Guid.NewGuid().ToString("N") };
        // The request is written to disk before it is sent, so a crash or network failure leaves
        // it to be retried with the same Operation id.
        EstadoRecepcion.Save(archivo, pendiente); Pendiente = pendiente; return Recuperar();
    }

    internal int Recuperar()
    {
        // The request that is sent is rebuilt by encoding and then decoding Pendiente with Wire.
        var pendiente = Wire.Decode<Request>(Wire.Encode(Pendiente));
        try
        {
            var id = cliente.Send(pendiente).OperationResult;
            Limpiar();
            return id;
        }
        catch (ServerRejectedException ex) when (ex.OperationRejected)
        {
            Limpiar();
            throw;
        }
    }

    private void Limpiar()
    {
        EstadoRecepcion.Save<Request>(archivo, null);
        Pendiente = null;
    }
}
