// Stand-in for the maker's four online servers (access, e-mail reports, cloud backup with branch stock,
// transfers): one HttpListener on loopback with its own in-memory state. E-mail is "sent" by writing
// each message to a folder. Not the maker's code: written from the program's clients.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace AllaLia.Simulado
{
    public sealed class Solicitud
    {
        public string Metodo { get; set; }
        /// <summary>Path after the service's prefix, e.g. "verificaciones/confirmar".</summary>
        public string Ruta { get; set; }
        public string Cuerpo { get; set; }
        /// <summary>The bearer token of the Authorization header, or null.</summary>
        public string Token { get; set; }
        public T Leer<T>() => ServidorSimulado.Leer<T>(Cuerpo);
    }

    public sealed class Respuesta
    {
        public int Estado { get; set; } = 200;
        public string Cuerpo { get; set; }
        public static Respuesta Ok(object valor) => new Respuesta { Cuerpo = valor == null ? "" : ServidorSimulado.Json(valor) };
        public static Respuesta Error(int estado, string mensaje) => new Respuesta { Estado = estado, Cuerpo = mensaje };
    }

    public sealed partial class ServidorSimulado : IDisposable
    {
        readonly HttpListener http = new HttpListener();
        readonly Dictionary<string, Func<Solicitud, Respuesta>> rutas = new Dictionary<string, Func<Solicitud, Respuesta>>();
        readonly object candado = new object();
        /// <summary>The key that signs access grants; clients get its public half through ALLALIA_SERVICIOS_CLAVE.</summary>
        readonly RSACryptoServiceProvider clave = new RSACryptoServiceProvider(3072) { PersistKeyInCsp = false };

        public string Url { get; }
        public string CarpetaCorreo { get; }
        public string Modulo => Convert.ToBase64String(clave.ExportParameters(false).Modulus);

        public ServidorSimulado(int puerto, string carpetaCorreo)
        {
            Url = "http://127.0.0.1:" + puerto + "/";
            CarpetaCorreo = carpetaCorreo;
            Directory.CreateDirectory(carpetaCorreo);
            http.Prefixes.Add(Url);
            rutas["lavado-local-acceso/api/v1/"] = Acceso;
            rutas["lavado-local-informes/api/v1/"] = Informes;
            rutas["lavado-local-respaldos/api/v1/"] = Nube;
            // The longer prefix wins over the cloud's lavado-local-respaldos/api/v1/.
            rutas["lavado-local-respaldos/api/v1/inventario-sucursales/"] = Existencias;
            rutas["lavado-local-traspasos/api/v1/"] = Traspasos;
        }

        public void Iniciar()
        {
            http.Start();
            Task.Run(async () =>
            {
                while (http.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await http.GetContextAsync().ConfigureAwait(false); }
                    catch (Exception) { return; }
                    _ = Task.Run(() => Atender(ctx));
                }
            });
        }

        void Atender(HttpListenerContext ctx)
        {
            Respuesta r;
            try
            {
                string ruta = ctx.Request.Url.AbsolutePath.TrimStart('/');
                string cuerpo;
                using (var lector = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) cuerpo = lector.ReadToEnd();
                string auth = ctx.Request.Headers["Authorization"];
                var prefijo = rutas.Keys.Where(p => ruta.StartsWith(p, StringComparison.Ordinal)).OrderByDescending(p => p.Length).FirstOrDefault();
                if (prefijo == null) r = Respuesta.Error(404, "Ruta desconocida.");
                else
                {
                    var s = new Solicitud { Metodo = ctx.Request.HttpMethod, Ruta = ruta.Substring(prefijo.Length), Cuerpo = cuerpo,
                        Token = auth != null && auth.StartsWith("Bearer ") ? auth.Substring(7) : null };
                    lock (candado) r = rutas[prefijo](s);
                }
            }
            catch (Exception ex) { r = Respuesta.Error(400, ex.Message); }
            byte[] datos = Encoding.UTF8.GetBytes(r.Cuerpo ?? "");
            ctx.Response.StatusCode = r.Estado;
            ctx.Response.ContentType = r.Estado < 300 ? "application/json" : "text/plain; charset=utf-8";
            ctx.Response.ContentLength64 = datos.Length;
            ctx.Response.OutputStream.Write(datos, 0, datos.Length);
            ctx.Response.Close();
        }

        /// <summary>"Sends" a message by writing it to the mail folder.</summary>
        void EnviarCorreo(string para, string asunto, string cuerpo)
        {
            string ruta = Path.Combine(CarpetaCorreo, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".eml");
            File.WriteAllText(ruta, "To: " + para + "\r\nSubject: " + asunto + "\r\n\r\n" + cuerpo + "\r\n", Encoding.UTF8);
        }

        /// <summary>RSA-SHA256 signature (base64) of the UTF-8 text with the access key.</summary>
        string Firmar(string texto) =>
            Convert.ToBase64String(clave.SignData(Encoding.UTF8.GetBytes(texto), new SHA256CryptoServiceProvider()));

        public static string Json(object valor)
        {
            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(valor.GetType()).WriteObject(ms, valor);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        public static T Leer<T>(string json)
        {
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json ?? "")))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
        }

        public void Dispose() { if (http.IsListening) http.Stop(); http.Close(); }

        public static void Main(string[] args)
        {
            int puerto = args.Length > 0 ? int.Parse(args[0]) : 8765;
            string correo = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "allalia-correo");
            using (var s = new ServidorSimulado(puerto, correo))
            {
                s.Iniciar();
                Console.WriteLine("ALLALIA_SERVICIOS_URL=" + s.Url);
                Console.WriteLine("ALLALIA_SERVICIOS_CLAVE=" + s.Modulo);
                Console.WriteLine("Correo: " + s.CarpetaCorreo + "  (Enter termina)");
                if (Console.ReadLine() == null) System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }
    }
}
