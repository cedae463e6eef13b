/*
 * Talks to a main register over TLS and keeps this station's local state encrypted on disk. Client
 * sends one request per connection and accepts the server only if the hash of its certificate
 * matches the pin stored in the link, and it keeps the session token between calls.
 * EstadoRecepcion reads and writes files protected with DPAPI under the data directory. It also
 * loads a self-signed certificate, or creates and saves one on first use, choosing between a
 * CertificateRequest build and a Mono.Security build by reflection.
 */
using AllaLia.Core;
using AllaLia.Printing;
using AllaLia.Services;
using AllaLia.UI.Forms;
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;

namespace AllaLia.UI.RecepcionRed
{
    /// <summary>
    /// One instance holds the session token across calls: a successful login sets it and a
    /// successful logout clears it. Every Send opens and closes its own connection.
    /// </summary>
    internal sealed class Client
    {
        private readonly VinculoRecepcion vinculo;
        private string sesion;
        internal Client(VinculoRecepcion vinculo) { this.vinculo = vinculo; }

        internal Response Send(Request solicitud)
        {
            // These identity fields are overwritten on every request, so any values the caller set
            // for them are discarded.
            solicitud.Product = "allalia-pos";
            solicitud.Device = vinculo.Equipo;
            solicitud.DeviceToken = vinculo.Token;
            solicitud.Session = sesion;
            using (var socket = new TcpClient())
            {
                // If the connection does not succeed within 4000 ms, an IOException is thrown, and
                // the 4000 ms wait is separate from the 11-second stream timeouts.
                if (!socket.ConnectAsync(vinculo.Host, Wire.Port).Wait(4000)) throw new IOException("No se encuentra la caja principal. Revisa el vínculo y la conexión de red.");
                // The callback ignores chain and name errors and accepts a certificate only when
                // the hash of its raw data matches vinculo.Pin, so the server is trusted by its
                // pin alone.
                using (var red = new SslStream(socket.GetStream(), false, (sender, cert, chain, errors) => cert != null && Wire.EqualsSecret(vinculo.Pin, Wire.Hash(cert.GetRawCertData()))))
                {
                    red.ReadTimeout = red.WriteTimeout = 11000;
                    // The name "recepcion" is the target host, no client certificates are sent,
                    // only TLS 1.2 is allowed and revocation is not checked.
                    red.AuthenticateAsClient("recepcion", null, SslProtocols.Tls12, false);
                    Wire.Write(red, solicitud);
                    var respuesta = Wire.Read<Response>(red);
                    if (respuesta == null) throw new IOException("La caja principal no respondió.");
                    // The session is changed only after both checks pass, so a failed or rejected
                    // login leaves the earlier token in place.
                    if (!respuesta.Ok) throw new ServerRejectedException(respuesta);
                    if (solicitud.Action == "login") sesion = respuesta.Token;
                    if (solicitud.Action == "logout") sesion = null;
                    return respuesta;
                }
            }
        }
    }

    internal static class EstadoRecepcion
    {
        private static string Folder => Path.Combine(AllaLia.Data.AppPaths.DataDirectory, "recepcion-red");
        internal static T Read<T>(string nombre) where T : class
        {
            var ruta = Path.Combine(Folder, nombre);
            if (!File.Exists(ruta)) return null;
            // Decryption uses the same "allalia-pos" entropy and CurrentUser scope as Save, so a
            // file can be read only by the same Windows user who wrote it. A missing file returns
            // null.
            return Wire.Decode<T>(ProtectedData.Unprotect(File.ReadAllBytes(ruta), Encoding.UTF8.GetBytes("allalia-pos"), DataProtectionScope.CurrentUser));
        }
        internal static void Save<T>(string nombre, T valor)
        {
            Directory.CreateDirectory(Folder);
            var ruta = Path.Combine(Folder, nombre);
            // Data is written to a ".nuevo" file and flushed to disk, then swapped in, so the
            // named file always holds either the complete old content or the complete new content.
            var temporal = ruta + ".nuevo";
            var bytes = ProtectedData.Protect(Wire.Encode(valor), Encoding.UTF8.GetBytes("allalia-pos"), DataProtectionScope.CurrentUser);
            using (var archivo = new FileStream(temporal, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                archivo.Write(bytes, 0, bytes.Length); archivo.Flush(true);
            }
            if (File.Exists(ruta)) File.Replace(temporal, ruta, null); else File.Move(temporal, ruta);
        }
        internal static X509Certificate2 Certificado()
        {
            // The certificate is created only when no saved copy exists, so every later call
            // returns the same certificate and its pin stays stable.
            var bytes = Read<byte[]>("principal.cert");
            if (bytes == null)
            {
                // Mono 6.8 has no CertificateRequest: the method naming it runs only where the type exists.
                bytes = typeof(RSACertificateExtensions).Assembly.GetType("System.Security.Cryptography.X509Certificates.CertificateRequest") != null
                    ? CrearCertificado() : CrearCertificadoMono();
                Save("principal.cert", bytes);
            }
            // UserKeySet loads the private key into the current user's key store, matching the
            // user scope of the saved file.
            return new X509Certificate2(bytes, (string)null, X509KeyStorageFlags.UserKeySet);
        }
        /// <summary>
        /// NoInlining keeps CertificateRequest inside a separate method, so Certificado can be
        /// compiled and run on runtimes that lack that type.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static byte[] CrearCertificado()
        {
            // A 3072-bit RSA key signs with SHA-256 and PKCS#1. The certificate carries critical
            // key usage and is valid from five minutes ago for five years.
            using (var rsa = RSA.Create(3072))
            using (var nuevo = new CertificateRequest("CN=Recepcion", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            { CertificateExtensions = { new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true) } }
                .CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(5))) return nuevo.Export(X509ContentType.Pfx);
        }
        /// <summary>
        /// The same certificate built with Mono.Security (in Mono's GAC), reached by reflection so the
        /// Windows build needs no reference. RSA.Create(3072) gives 1024 bits on Mono, so the key is
        /// made with RSACryptoServiceProvider.
        /// </summary>
        private static byte[] CrearCertificadoMono()
        {
            var mono = Assembly.Load("Mono.Security, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
            // Nuevo creates a Mono.Security.X509 type by name, Usar calls a method or reads a
            // property, and Poner sets a property, so the code needs no compile-time reference to
            // Mono.Security.
            object Nuevo(string tipo, params object[] datos) => Activator.CreateInstance(mono.GetType("Mono.Security.X509." + tipo), datos);
            object Usar(object o, string miembro, params object[] datos) => o.GetType().InvokeMember(miembro,
                BindingFlags.InvokeMethod | BindingFlags.GetProperty, null, o, datos);
            void Poner(object o, string propiedad, object valor) => o.GetType().GetProperty(propiedad).SetValue(o, valor);
            using (var rsa = new RSACryptoServiceProvider(3072))
            {
                // The builder is created with version 3, which allows the key usage extension
                // added below.
                var certificado = Nuevo("X509CertificateBuilder", (byte)3);
                var uso = Nuevo("Extensions.KeyUsageExtension");
                // 0xA0 = digitalSignature | keyEncipherment.
                Poner(uso, "KeyUsage", Enum.ToObject(mono.GetType("Mono.Security.X509.Extensions.KeyUsages"), 0xA0)); Poner(uso, "Critical", true);
                Usar(Usar(certificado, "Extensions"), "Add", uso);
                // The serial number is written as given (big-endian): a clear top bit keeps it positive.
                var serie = Guid.NewGuid().ToByteArray(); serie[0] &= 0x7F;
                // Issuer and subject are the same name, so the certificate is self-signed with the
                // same fields and validity as the CertificateRequest build.
                foreach (var (nombre, valor) in new (string, object)[] { ("SerialNumber", serie), ("IssuerName", "CN=Recepcion"),
                    ("SubjectName", "CN=Recepcion"), ("NotBefore", DateTime.UtcNow.AddMinutes(-5)), ("NotAfter", DateTime.UtcNow.AddYears(5)),
                    ("SubjectPublicKey", rsa), ("Hash", "SHA256") }) Poner(certificado, nombre, valor);
                // The PKCS#12 file holds the signed certificate together with its private key in a
                // shrouded key bag, so Certificado can load the private key from the returned
                // bytes.
                var pfx = Nuevo("PKCS12"); Poner(pfx, "Password", "");
                Usar(pfx, "AddCertificate", Nuevo("X509Certificate", Usar(certificado, "Sign", rsa))); Usar(pfx, "AddPkcs8ShroudedKeyBag", rsa);
                return (byte[])Usar(pfx, "GetBytes");
            }
        }
    }
}
