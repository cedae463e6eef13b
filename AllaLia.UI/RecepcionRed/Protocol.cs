/*
 * Runs a small request/response protocol over TLS so that a paired secondary register can have the
 * principal machine carry out goods-reception actions and branch stock searches. Wire frames each
 * message as a 4-byte big-endian length followed by DataContract JSON, and caps every body at 512
 * KiB. ServidorRecepcion accepts connections on a fixed port and handles one request per
 * connection. A request passes through a version check, then pairing or a device-token check, then
 * an in-memory login session and a permission check, and is finally dispatched to
 * RecepcionesCompartidas. RecepcionesCompartidas maps each action string to a repository call and
 * is also reached locally through EjecutarLocal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using AllaLia.Core.Models;
using AllaLia.Data.Repositories;
using AllaLia.Services;
using Microsoft.Data.Sqlite;

namespace AllaLia.UI.RecepcionRed
{
    /// <summary>
    /// Request envelope. The server rejects it unless Version is 1 and Product equals
    /// Wire.Producto. Action picks the handler, and for reception writes Operation must parse as a
    /// Guid.
    /// </summary>
    public sealed class Request
    {
        public int Version { get; set; } = 1;
        public string Product { get; set; }
        public string Action { get; set; }
        public string Code { get; set; }
        public string Device { get; set; }
        public string DeviceToken { get; set; }
        public string Session { get; set; }
        public string Name { get; set; }
        public string Password { get; set; }
        public string Operation { get; set; }
        public RecepcionSolicitud Recepcion { get; set; }
        public Kodomo.Access.BranchStock.StockQuery StockQuery { get; set; }
    }

    /// <summary>
    /// When Ok is false, Error holds the message. OperationRejected is set only when
    /// RecepcionesCompartidas refused the action, not when the server refused the request before
    /// dispatch.
    /// </summary>
    public sealed class Response
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public string Token { get; set; }
        public string Name { get; set; }
        public int UserId { get; set; }
        public bool CanUseReception { get; set; }
        public bool CanUseBranchStock { get; set; }
        public bool ReceptionProductAllowed { get; set; }
        public bool OperationRejected { get; set; }
        public int OperationResult { get; set; }
        public List<Proveedor> ReceptionSuppliers { get; set; }
        public List<Producto> Products { get; set; }
        public List<RecepcionCompartida> Recepciones { get; set; }
        public RecepcionCompartida Recepcion { get; set; }
        public Kodomo.Access.BranchStock.StockSearchReply Stock { get; set; }
    }

    /// <summary>
    /// Content of the pairing link built by ServidorRecepcion.Vinculo, JSON-encoded and then
    /// Base64-encoded. Pin is the SHA-256 hex of the server certificate's raw bytes, and Codigo is
    /// the current one-time pairing code.
    /// </summary>
    public sealed class VinculoRecepcion
    {
        public string Producto { get; set; }
        public string Host { get; set; }
        public string Pin { get; set; }
        public string Codigo { get; set; }
        public string Equipo { get; set; }
        public string Token { get; set; }
        public string Sucursal { get; set; }
    }

    /// <summary>
    /// Row of recepcion_equipos. ToString returns Nombre, so anything that formats the object with
    /// ToString shows the device name.
    /// </summary>
    public sealed class EquipoRecepcion
    {
        public string Id { get; set; }
        public string Nombre { get; set; }
        public override string ToString() { return Nombre; }
    }

    /// <summary>
    /// Keeps the server's OperationRejected flag so callers can tell a refused reception action
    /// apart from other failures. It falls back to a fixed message when Error is null.
    /// </summary>
    public sealed class ServerRejectedException : InvalidOperationException
    {
        public bool OperationRejected { get; }
        public ServerRejectedException(Response response)
            : base(response.Error ?? "La sucursal rechazó la operación.")
        {
            OperationRejected = response.OperationRejected;
        }
    }

    public static class Wire
    {
        public const int Port = 47845;
        public const string Producto = "allalia-pos";
        /// <summary>
        /// 524,288 bytes. The same cap applies to outgoing bodies in Write and to incoming ones in
        /// Read and Decode.
        /// </summary>
        public const int Limit = 512 * 1024;

        public static byte[] Encode<T>(T value)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var ms = new MemoryStream()) { serializer.WriteObject(ms, value); return ms.ToArray(); }
        }
        public static T Decode<T>(byte[] bytes)
        {
            // Decode checks the size itself as well, so direct callers are capped even when they
            // bypass Read.
            if (bytes.Length > Limit) throw new InvalidDataException("Solicitud demasiado grande.");
            using (var ms = new MemoryStream(bytes)) return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
        }
        public static void Write<T>(Stream stream, T value)
        {
            var body = Encode(value);
            // The check comes before anything is written, so on failure the stream is still clean
            // and the caller can send a smaller error response instead, as Atender does.
            if (body.Length > Limit) throw new InvalidDataException("Respuesta demasiado grande. Acota la búsqueda.");
            // HostToNetworkOrder makes the prefix big-endian. For example, a 300-byte body (0x12C)
            // is preceded by 00 00 01 2C.
            var len = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(body.Length));
            stream.Write(len, 0, 4); stream.Write(body, 0, body.Length); stream.Flush();
        }
        public static T Read<T>(Stream stream)
        {
            var len = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(ReadBytes(stream, 4), 0));
            // Rejecting values below 1 catches zero and the negative numbers a corrupt prefix can
            // produce. Rejecting values above Limit happens before the buffer is allocated.
            if (len < 1 || len > Limit) throw new InvalidDataException("Tamaño de mensaje no válido.");
            return Decode<T>(ReadBytes(stream, len));
        }
        private static byte[] ReadBytes(Stream stream, int count)
        {
            var buffer = new byte[count]; int offset = 0;
            // Stream.Read may return fewer bytes than asked for, so the loop keeps going until
            // count bytes are in. A zero-byte read means the peer closed mid-message, and it
            // becomes an EndOfStreamException, which is an IOException.
            while (offset < count)
            {
                int read = stream.Read(buffer, offset, count - offset);
                if (read == 0) throw new EndOfStreamException();
                offset += read;
            }
            return buffer;
        }
        public static string Hash(byte[] value)
        {
            // Returns 64 uppercase hex characters, with no separators.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(value)).Replace("-", "");
        }
        public static string RandomToken()
        {
            // 32 random bytes encode to a 44-character Base64 string, which stays within the
            // 80-character cap in ValidarCaja.
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return Convert.ToBase64String(bytes);
        }
        public static bool EqualsSecret(string a, string b)
        {
            // A null on either side never matches, not even null against null.
            if (a == null || b == null) return false;
            var x = Encoding.UTF8.GetBytes(a); var y = Encoding.UTF8.GetBytes(b);
            // Inputs of different length return at once. Inputs of equal length have every byte
            // XOR-ed and OR-ed together, so the loop's running time does not depend on where the
            // first differing byte is.
            if (x.Length != y.Length) return false;
            int diff = 0;
            for (int i = 0; i < x.Length; i++) diff |= x[i] ^ y[i];
            return diff == 0;
        }
    }

    /// <summary>
    /// Arguments for reception actions. The whole object is hashed into OperacionRed.Contenido, so
    /// changing any field gives a different content hash.
    /// </summary>
    public sealed class RecepcionSolicitud
    {
        public int Id { get; set; }
        public int ProveedorId { get; set; }
        public string Folio { get; set; }
        public int Revision { get; set; }
        public int ProductoId { get; set; }
        public string Codigo { get; set; }
        public decimal Cantidad { get; set; }
        public decimal CostoUnitario { get; set; }
        public bool ActualizarCosto { get; set; }
        public ProductoRecepcion Alta { get; set; }
    }

    /// <summary>
    /// New product data sent from a register. Venta defaults to true, and ValidarAlta checks every
    /// field before a Producto is built.
    /// </summary>
    public sealed class ProductoRecepcion
    {
        public string Nombre { get; set; }
        public string CodigoBarras { get; set; }
        public string Clave { get; set; }
        public string Unidad { get; set; }
        public decimal Costo { get; set; }
        public decimal Precio { get; set; }
        public bool Insumo { get; set; }
        public bool Venta { get; set; } = true;
    }

    /// <summary>
    /// Shared by the principal's own UI through EjecutarLocal and by the network server through
    /// Ejecutar.
    /// </summary>
    internal sealed class RecepcionesCompartidas
    {
        private readonly AppServices app;
        private readonly RecepcionCompartidaRepository recepciones;
        internal RecepcionesCompartidas(AppServices app)
        {
            this.app = app;
            recepciones = new RecepcionCompartidaRepository(app.Factory);
        }
        /// <summary>
        /// Uses the user logged in on the principal, rechecks from the user table that this user is
        /// active, and passes "principal" as the device. A response with Ok false is turned into a
        /// ServerRejectedException.
        /// </summary>
        public Response EjecutarLocal(Request solicitud)
        {
            var usuario = app.Session.UsuarioActual;
            var permisos = usuario == null ? null : app.Auth.ObtenerPermisos(usuario.Id);
            // With no user, permisos is null, so the condition is true and the method throws
            // before usuario.Id is read on the next line.
            if (permisos?.Contains("compras.administrar") != true || app.Usuarios.ObtenerPorId(usuario.Id)?.Activo != true)
                throw new InvalidOperationException("Tu usuario no tiene permiso para recibir mercancía.");
            var r = Ejecutar(solicitud, "principal", usuario.Id, permisos);
            if (!r.Ok) throw new ServerRejectedException(r);
            return r;
        }
        internal Response Ejecutar(Request solicitud, string equipo, int usuarioId, HashSet<string> permisos)
        {
            // A missing Recepcion is replaced by an empty one, so the cases below read 0 or null
            // instead of failing with a null reference.
            var datos = solicitud.Recepcion ?? new RecepcionSolicitud();
            try
            {
                // The permission is checked here too because callers pass in the permission set
                // themselves.
                if (!permisos.Contains("compras.administrar")) throw new InvalidOperationException("Tu usuario no tiene permiso para recibir mercancía.");
                switch (solicitud.Action)
                {
                    case "reception-capabilities":
                        return new Response { Ok = true, ReceptionProductAllowed = PuedeDarAlta(permisos) };
                    case "reception-suppliers":
                        return new Response { Ok = true, ReceptionSuppliers = app.Proveedores.Listar(true).Select(p => new Proveedor { Id = p.Id, Nombre = p.Nombre }).ToList() };
                    case "reception-products":
                        // A null code is treated as empty and the text is trimmed before the
                        // 100-character check. The search passes 50 to Buscar and copies only the
                        // listed fields into the reply.
                        var texto = (datos.Codigo ?? "").Trim();
                        if (texto.Length > 100) throw new ArgumentException("Escribe hasta 100 caracteres para buscar.");
                        return new Response { Ok = true, Products = app.Productos.Buscar(texto, 50).Select(p => new Producto { Id = p.Id, Nombre = p.Nombre, Clave = p.Clave, CodigoBarras = p.CodigoBarras, Unidad = p.Unidad, Costo = p.Costo, PrecioVenta = p.PrecioVenta, Existencia = p.Existencia }).ToList() };
                    case "reception-product-new":
                        if (!PuedeDarAlta(permisos)) throw new InvalidOperationException("Tu usuario no tiene permiso para dar de alta productos.");
                        // Arguments are evaluated left to right, so invalid product data is
                        // rejected before the Operation id is checked.
                        return Guardado(recepciones.AltaProducto(datos.Id, ValidarAlta(datos.Alta), Operacion(solicitud, datos, equipo, usuarioId)));
                    case "reception-pending": return new Response { Ok = true, Recepciones = recepciones.Pendientes() };
                    // Abrir returns the reception id, and Obtener then loads the full record for
                    // the reply.
                    case "reception-open": return new Response { Ok = true, Recepcion = recepciones.Obtener(recepciones.Abrir(datos.ProveedorId, datos.Folio)) };
                    case "reception-get": return new Response { Ok = true, Recepcion = recepciones.Obtener(datos.Id) };
                    case "reception-scan": return Guardado(recepciones.Escanear(datos.Id, datos.Codigo, Operacion(solicitud, datos, equipo, usuarioId)));
                    case "reception-add": return Guardado(recepciones.Agregar(datos.Id, datos.ProductoId, Operacion(solicitud, datos, equipo, usuarioId)));
                    case "reception-line":
                    case "reception-remove":
                        // Both actions go through CambiarPartida, and the flag is true only for
                        // reception-remove.
                        return Guardado(recepciones.CambiarPartida(datos.Id, datos.Revision, datos.ProductoId, datos.Cantidad, datos.CostoUnitario, solicitud.Action == "reception-remove", Operacion(solicitud, datos, equipo, usuarioId)));
                    case "reception-confirm":
                        return Guardado(recepciones.Confirmar(datos.Id, datos.Revision, datos.ActualizarCosto, Operacion(solicitud, datos, equipo, usuarioId)));
                    default: throw new ArgumentException("Operación de recepción no reconocida.");
                }
            }
            catch (Exception x) when (x is InvalidOperationException || x is ArgumentException)
            {
                // Validation and business-rule errors become rejected responses. Any other
                // exception propagates to the caller.
                return new Response { Error = x.Message, OperationRejected = true };
            }
            catch (SqliteException x) when (x.SqliteErrorCode == 19)
            {
                // SQLite result code 19 is a constraint violation. It usually means related data
                // changed, so the user is asked to refresh and check the lines.
                return new Response { Error = "Cambió un dato relacionado con la recepción. Actualiza la consulta y revisa las partidas.", OperationRejected = true };
            }
        }
        /// <summary>
        /// Either permission is enough to create products during reception.
        /// </summary>
        private static bool PuedeDarAlta(HashSet<string> permisos)
        {
            return permisos.Contains("productos.administrar") || permisos.Contains("compras.productos.capturar");
        }
        /// <summary>
        /// Trims the name, barcode and SKU. It requires a name of 1 to 140 characters with no
        /// control characters, at least one non-empty identifier of up to 100 characters, cost and
        /// price from 0 to 999999999, unit "pieza" or "granel", and at least one use. For example,
        /// a barcode of "  " trims to "", and with a null SKU the product is rejected.
        /// </summary>
        private static Producto ValidarAlta(ProductoRecepcion alta)
        {
            if (alta == null) throw new ArgumentException("Captura los datos del producto.");
            var nombre = alta.Nombre?.Trim();
            var codigo = alta.CodigoBarras?.Trim();
            var clave = alta.Clave?.Trim();
            if (string.IsNullOrWhiteSpace(nombre) || nombre.Length > 140 || nombre.Any(char.IsControl))
                throw new ArgumentException("Escribe el nombre del producto (hasta 140 caracteres).");
            // && binds tighter than ||, so the first clause reads "both barcode and SKU are
            // empty".
            if (string.IsNullOrEmpty(codigo) && string.IsNullOrEmpty(clave)
                || codigo != null && (codigo.Length > 100 || codigo.Any(char.IsControl))
                || clave != null && (clave.Length > 100 || clave.Any(char.IsControl)))
                throw new ArgumentException("Identifica el producto con un código de barras o un SKU de hasta 100 caracteres.");
            if (alta.Costo < 0 || alta.Costo > 999999999m || alta.Precio < 0 || alta.Precio > 999999999m)
                throw new ArgumentException("Revisa el costo y el precio de venta.");
            if (alta.Unidad != "pieza" && alta.Unidad != "granel")
                throw new ArgumentException("Selecciona una unidad válida.");
            if (!alta.Insumo && !alta.Venta) throw new ArgumentException("Selecciona al menos un uso del artículo.");
            // Empty identifiers are stored as null. Every new product starts active with a stock
            // of zero.
            return new Producto
            {
                Nombre = nombre,
                CodigoBarras = string.IsNullOrEmpty(codigo) ? null : codigo,
                Clave = string.IsNullOrEmpty(clave) ? null : clave,
                Unidad = alta.Unidad,
                Costo = alta.Costo,
                PrecioVenta = alta.Precio,
                Existencia = 0,
                Activo = true,
                EsInsumo = alta.Insumo,
                EsVendible = alta.Venta
            };
        }
        /// <summary>
        /// Accepts the Guid in any format TryParse understands and normalizes it to 32 digits, so
        /// "{0F8F…}" and "0f8f…" produce the same Id. Contenido is the SHA-256 of the JSON-encoded
        /// arguments, recorded with the action and device.
        /// </summary>
        private static OperacionRed Operacion(Request solicitud, RecepcionSolicitud datos, string equipo, int usuarioId)
        {
            if (!Guid.TryParse(solicitud.Operation, out var id)) throw new ArgumentException("Identificador de operación no válido.");
            return new OperacionRed { Id = id.ToString("N"), Equipo = equipo, UsuarioId = usuarioId, Accion = solicitud.Action, Contenido = Wire.Hash(Wire.Encode(datos)) };
        }
        private static Response Guardado(int resultado) { return new Response { Ok = true, OperationResult = resultado }; }
    }

    internal sealed class ServidorRecepcion : IDisposable
    {
        /// <summary>
        /// In-memory login session keyed by a random token. The same dictionary also holds login
        /// throttle entries keyed "login:" plus the device, with only Vence set.
        /// </summary>
        private sealed class Sesion
        {
            public string Equipo;
            public int UsuarioId;
            /// <summary>
            /// The user's password hash at login time. Autorizar compares it with the current hash,
            /// so a password change ends the session.
            /// </summary>
            public string Credencial;
            public DateTime Vence;
        }
        private readonly AppServices app;
        private readonly X509Certificate2 cert;
        private readonly System.Net.Sockets.TcpListener listener;
        /// <summary>
        /// Guards codigo, intentos, vence and sesiones, and serializes the device-token checks that
        /// go with them.
        /// </summary>
        private readonly object gate = new object();
        private readonly Dictionary<string, Sesion> sesiones = new Dictionary<string, Sesion>();
        /// <summary>
        /// Up to 12 connections are served at once, and extra connections are closed right away.
        /// Separately, at most 3 stock searches run at the same time.
        /// </summary>
        private readonly SemaphoreSlim cupos = new SemaphoreSlim(12, 12);
        private readonly SemaphoreSlim consultas = new SemaphoreSlim(3, 3);
        /// <summary>
        /// codigo, intentos and vence describe the current pairing code. cerrado is volatile
        /// because the accept loop reads it without the lock.
        /// </summary>
        private string codigo; private int intentos; private DateTime vence; private volatile bool cerrado;
        /// <summary>
        /// Listens on all interfaces unless an address is given, with a backlog of 20. If Start
        /// fails, the certificate is disposed before the exception is rethrown, and the accept loop
        /// then starts in the background.
        /// </summary>
        internal ServidorRecepcion(AppServices app, IPAddress address = null)
        {
            this.app = app;
            cert = EstadoRecepcion.Certificado();
            listener = new System.Net.Sockets.TcpListener(address ?? IPAddress.Any, Wire.Port);
            try { listener.Start(20); } catch { cert.Dispose(); throw; }
            Task.Run(() => Aceptar());
        }
        /// <summary>
        /// Issuing a link replaces any earlier code, makes the new one valid for 5 minutes and
        /// resets the attempt count. The host must be a syntactically valid host name or IP
        /// address.
        /// </summary>
        internal string Vinculo(string host)
        {
            host = (host ?? "").Trim();
            if (Uri.CheckHostName(host) == UriHostNameType.Unknown) throw new ArgumentException("Escribe el nombre del equipo principal o una dirección IP.");
            lock (gate)
            {
                codigo = Wire.RandomToken(); vence = DateTime.UtcNow.AddMinutes(5); intentos = 0;
                var link = new VinculoRecepcion { Host = host, Pin = Wire.Hash(cert.RawData), Codigo = codigo, Producto = Wire.Producto };
                return Convert.ToBase64String(Wire.Encode(link));
            }
        }
        /// <summary>
        /// Lists paired devices that are not revoked, ordered by name.
        /// </summary>
        internal List<EquipoRecepcion> Equipos()
        {
            using (var c = app.Factory.CreateOpenConnection())
                return c.Query<EquipoRecepcion>("SELECT equipo AS Id, nombre AS Nombre FROM recepcion_equipos WHERE revocado=0 ORDER BY nombre").AsList();
        }
        internal void Revocar(string equipo)
        {
            // Marking the device revoked makes ValidarCaja fail for it from now on. Dropping its
            // sessions under the same lock means no request that starts after this can run on an
            // old session.
            lock (gate)
            {
                using (var c = app.Factory.CreateOpenConnection()) c.Execute("UPDATE recepcion_equipos SET revocado=1 WHERE equipo=@equipo", new { equipo });
                foreach (var key in sesiones.Where(x => x.Value.Equipo == equipo).Select(x => x.Key).ToArray()) sesiones.Remove(key);
            }
        }
        /// <summary>
        /// Stopping the listener in Dispose makes the pending accept throw, which ends the loop.
        /// </summary>
        private async Task Aceptar()
        {
            while (!cerrado)
            {
                System.Net.Sockets.TcpClient cliente;
                try { cliente = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (System.Net.Sockets.SocketException) when (cerrado) { break; }
                catch (ObjectDisposedException) { break; }
                // Wait(0) takes a slot without blocking. The slot is released in Atender's finally
                // block.
                if (!cupos.Wait(0)) { cliente.Close(); continue; }
                Task.Run(() => Atender(cliente));
            }
        }
        /// <summary>
        /// Timeouts of 11 seconds bound each read and write. The TLS handshake accepts only TLS
        /// 1.2, asks for no client certificate and does no revocation check. Transport errors are
        /// swallowed, since the client simply sees the connection drop.
        /// </summary>
        private void Atender(System.Net.Sockets.TcpClient cliente)
        {
            try
            {
                using (cliente)
                using (var ssl = new System.Net.Security.SslStream(cliente.GetStream()))
                {
                    ssl.ReadTimeout = ssl.WriteTimeout = 11000;
                    ssl.AuthenticateAsServer(cert, false, SslProtocols.Tls12, false);
                    // Each connection carries exactly one request and one response. A response over
                    // the limit is replaced by its error, so the client is told to narrow the search.
                    var respuesta = Ejecutar(Wire.Read<Request>(ssl));
                    try { Wire.Write(ssl, respuesta); }
                    catch (System.IO.InvalidDataException x) { Wire.Write(ssl, new Response { Error = x.Message }); }
                }
            }
            catch (System.IO.IOException) { }
            catch (AuthenticationException) { }
            catch (System.Net.Sockets.SocketException) { }
            catch (ObjectDisposedException) { }
            finally { cupos.Release(); }
        }
        /// <summary>
        /// Every failure becomes a Response with Error set. Unexpected exceptions are replaced by a
        /// generic message. Branch stock is handled outside the main lock so that a slow search
        /// does not hold up reception requests, and the session is checked both before and after
        /// the search.
        /// </summary>
        private Response Ejecutar(Request r)
        {
            try
            {
                // A body that decodes to null is treated like a version mismatch.
                if (r == null || r.Version != 1 || r.Product != Wire.Producto) throw new ArgumentException("Actualiza las dos cajas al mismo POS.");
                if (r.Action == "branch-stock")
                {
                    lock (gate) Autorizar(r, "sucursales.stock.ver");
                    // A null StockSucursales means this principal has no branch link configured.
                    var stock = app.StockSucursales ?? throw new InvalidOperationException("Vincula la sucursal en la computadora principal.");
                    // A fourth concurrent search is rejected immediately instead of waiting.
                    if (!consultas.Wait(0)) throw new InvalidOperationException("Hay varias consultas en curso. Intenta en unos segundos.");
                    try
                    {
                        // Blocks this worker thread until the asynchronous search finishes.
                        var resultado = stock.Search(r.StockQuery).GetAwaiter().GetResult();
                        // Checked again so a session revoked or expired during the search does not
                        // receive the result.
                        lock (gate) Autorizar(r, "sucursales.stock.ver");
                        return new Response { Ok = true, Stock = resultado };
                    }
                    finally { consultas.Release(); }
                }
                lock (gate)
                {
                    if (cerrado) throw new InvalidOperationException("La caja principal cerró la conexión.");
                    // Pairing runs before ValidarCaja because a device that is being paired has no
                    // token yet.
                    if (r.Action == "pair") return Emparejar(r);
                    ValidarCaja(r);
                    if (r.Action == "login") return Entrar(r);
                    // Removes the session only if it belongs to the requesting device, and reports
                    // success even when nothing matched.
                    if (r.Action == "logout") { if (r.Session != null && sesiones.TryGetValue(r.Session, out var x) && x.Equipo == r.Device) sesiones.Remove(r.Session); return new Response { Ok = true }; }
                    var usuario = Autorizar(r, "compras.administrar");
                    // Permissions are read again here and passed to the dispatcher, which checks
                    // them itself.
                    return app.Recepciones.Ejecutar(r, r.Device, usuario.Id, app.Auth.ObtenerPermisos(usuario.Id));
                }
            }
            catch (Exception x) when (x is ArgumentException || x is InvalidOperationException) { return new Response { Error = x.Message }; }
            catch (Exception) { return new Response { Error = "No se pudo confirmar la solicitud. Revisa la conexión y recupera el registro pendiente." }; }
        }
        private Response Emparejar(Request r)
        {
            // Short-circuiting means intentos grows only while a code exists and has not expired.
            // It is incremented before the comparison, so after 6 failed tries the 7th is refused
            // even with the right code.
            if (codigo == null || DateTime.UtcNow > vence || ++intentos > 6 || r.Code == null || !Wire.EqualsSecret(codigo, r.Code)) throw new ArgumentException("El vínculo venció o es incorrecto. Généralo de nuevo en la principal.");
            // The device id must be a Guid written as 32 digits with no separators. The name must
            // not be blank and can have at most 60 characters.
            if (!Guid.TryParseExact(r.Device, "N", out _) || string.IsNullOrWhiteSpace(r.Name) || r.Name.Length > 60) throw new ArgumentException("Indica un nombre de caja de hasta 60 caracteres.");
            var token = Wire.RandomToken();
            // Only the token's hash is stored. Pairing an already known device again replaces its
            // hash and name and clears the revoked flag, so any earlier token for it stops
            // working.
            using (var c = app.Factory.CreateOpenConnection())
                c.Execute(@"INSERT INTO recepcion_equipos(equipo,nombre,token_hash,revocado)
                    VALUES (@Device,@Name,@hash,0) ON CONFLICT(equipo) DO UPDATE
                    SET token_hash=excluded.token_hash, nombre=excluded.nombre, revocado=0",
                    new { r.Device, r.Name, hash = Wire.Hash(Encoding.UTF8.GetBytes(token)) });
            // Clearing the code makes each link single-use.
            codigo = null;
            return new Response { Ok = true, Token = token, Name = NombreSucursal() };
        }
        private void ValidarCaja(Request r)
        {
            // A null token is hashed as an empty string. A device that is unknown or revoked gives
            // a null saved hash, which never matches.
            if (!Guid.TryParseExact(r.Device, "N", out _) || r.DeviceToken?.Length > 80) throw new InvalidOperationException("Esta caja necesita un vínculo válido.");
            string saved;
            // Dapper binds @Device from the request's Device property.
            using (var c = app.Factory.CreateOpenConnection()) saved = c.ExecuteScalar<string>("SELECT token_hash FROM recepcion_equipos WHERE equipo=@Device AND revocado=0", r);
            if (!Wire.EqualsSecret(saved, Wire.Hash(Encoding.UTF8.GetBytes(r.DeviceToken ?? "")))) throw new InvalidOperationException("La caja ya no está vinculada a esta sucursal.");
        }
        private Response Entrar(Request r)
        {
            if (r.Name?.Length > 100 || r.Password?.Length > 100) throw new ArgumentException("Revisa el usuario y la contraseña.");
            // Drops expired entries and any session already held by this device, so each device
            // keeps at most one session. Throttle entries have a null Equipo and are removed only
            // once they expire.
            foreach (var k in sesiones.Where(x => x.Value.Vence < DateTime.UtcNow || x.Value.Equipo == r.Device).Select(x => x.Key).ToArray()) sesiones.Remove(k);
            // The cap of 40 counts throttle entries as well as sessions.
            if (sesiones.Count >= 40) throw new InvalidOperationException("Hay demasiadas cajas conectadas.");
            var key = "login:" + r.Device;
            // A failed login blocks the same device for 3 seconds. For example, after a failure at
            // t a retry at t+2s is refused, while at t+4s the entry has expired and was purged
            // above.
            if (sesiones.TryGetValue(key, out var retry) && retry.Vence > DateTime.UtcNow) throw new InvalidOperationException("Espera antes de volver a intentar.");
            var u = app.Auth.Login(r.Name ?? "", r.Password ?? "");
            // Inactive users and users who must change their password are refused the same way as
            // wrong credentials and are throttled the same way.
            if (u == null || !u.Activo || u.RequiereCambioPassword) { sesiones[key] = new Sesion { Vence = DateTime.UtcNow.AddSeconds(3) }; throw new InvalidOperationException("Revisa las credenciales o completa el cambio de contraseña desde la principal."); }
            var permisos = app.Auth.ObtenerPermisos(u.Id);
            var puedeRecibir = permisos.Contains("compras.administrar");
            var puedeStock = permisos.Contains("sucursales.stock.ver");
            if (!puedeRecibir && !puedeStock) throw new InvalidOperationException("El usuario no tiene permiso para recepción o consulta.");
            var token = Wire.RandomToken();
            sesiones[token] = new Sesion { Equipo = r.Device, UsuarioId = u.Id, Credencial = u.PasswordHash, Vence = DateTime.UtcNow.AddHours(8) };
            // CanUseBranchStock also requires a configured branch link.
            return new Response { Ok = true, UserId = u.Id, Token = token, Name = NombreSucursal(), CanUseReception = puedeRecibir, CanUseBranchStock = puedeStock && app.StockSucursales != null };
        }
        /// <summary>
        /// Callers hold gate. The session must belong to the requesting device and must not have
        /// expired, and the user must still be active, have the same password hash and hold the
        /// permission. Expired sessions are not removed here; the next login purges them.
        /// </summary>
        private Usuario Autorizar(Request r, string permiso)
        {
            if (cerrado) throw new InvalidOperationException("La caja principal cerró la conexión.");
            ValidarCaja(r);
            if (r.Session == null || !sesiones.TryGetValue(r.Session, out var s) || s.Equipo != r.Device || s.Vence < DateTime.UtcNow) throw new InvalidOperationException("Inicia sesión de nuevo en la caja vinculada.");
            var u = app.Usuarios.ObtenerPorId(s.UsuarioId);
            if (u?.Activo != true || !Wire.EqualsSecret(s.Credencial, u.PasswordHash) || !app.Auth.ObtenerPermisos(u.Id).Contains(permiso))
                throw new InvalidOperationException("Tu usuario ya no tiene permiso para esta operación.");
            return u;
        }
        /// <summary>Nombre de la sucursal registrada en la principal.</summary>
        private string NombreSucursal()
        {
            // Falls back to the configured business name when there is no cloud state or no branch
            // name.
            return app.Nube.State()?.Branch?.Name ?? app.Config.NegocioNombre;
        }
        public void Dispose()
        {
            // The lock makes Dispose idempotent. Setting cerrado lets in-flight requests refuse
            // further work, and stopping the listener ends the accept loop.
            lock (gate) { if (cerrado) return; cerrado = true; listener.Stop(); cert.Dispose(); sesiones.Clear(); }
        }
    }
}
