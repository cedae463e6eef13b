using System;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AllaLia.Services
{
    /// <summary>
    /// Base of the online clients: JSON over HTTP against a base URL. The environment variable
    /// ALLALIA_SERVICIOS_URL (for example http://127.0.0.1:8765/) replaces the built-in host, so the
    /// clients can reach a local stand-in; without it the built-in URLs stay in force.
    /// </summary>
    public abstract class ClienteServicio : IDisposable
    {
        const string HostPredeterminado = "https://servicios-pos.example/";
        readonly HttpClient http;
        readonly string baseUrl;

        protected ClienteServicio(string baseUrl, HttpMessageHandler handler = null)
        {
            this.baseUrl = Resolver(baseUrl);
            http = handler == null ? new HttpClient() : new HttpClient(handler);
            http.Timeout = TimeSpan.FromSeconds(30);
        }

        static string Resolver(string url)
        {
            string host = Environment.GetEnvironmentVariable("ALLALIA_SERVICIOS_URL");
            if (string.IsNullOrWhiteSpace(host) || !url.StartsWith(HostPredeterminado, StringComparison.Ordinal)) return url;
            return host.TrimEnd('/') + "/" + url.Substring(HostPredeterminado.Length);
        }

        /// <summary>POST (or GET with a null body) of JSON; a status other than 2xx throws with the server's message.</summary>
        protected async Task<TRespuesta> Enviar<TRespuesta>(string ruta, object cuerpo, string token = null, CancellationToken cancelacion = default)
        {
            using (var req = new HttpRequestMessage(cuerpo == null ? HttpMethod.Get : HttpMethod.Post, baseUrl + ruta))
            {
                if (cuerpo != null) req.Content = new StringContent(Json(cuerpo), Encoding.UTF8, "application/json");
                if (!string.IsNullOrEmpty(token)) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                using (var resp = await http.SendAsync(req, cancelacion).ConfigureAwait(false))
                {
                    string texto = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode)
                        throw new InvalidOperationException(string.IsNullOrWhiteSpace(texto) ? "El servicio en línea respondió " + (int)resp.StatusCode + "." : texto);
                    return string.IsNullOrWhiteSpace(texto) ? default : Leer<TRespuesta>(texto);
                }
            }
        }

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
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
        }

        public void Dispose() => http.Dispose();
    }
}
