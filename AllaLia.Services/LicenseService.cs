using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using AllaLia.Licensing;

namespace AllaLia.Services
{
    /// <summary>
    /// Licencia del equipo. Sin llave, 30 días de prueba contados desde el primer uso; la fecha se
    /// guarda fuera de la base, cifrada con DPAPI para este usuario y este equipo, así que editar el
    /// archivo no alarga la prueba (un archivo ilegible la da por terminada). La llave de activación
    /// es una firma RSA-SHA256 (PKCS#1 v1.5, en Base64) del código de equipo tal como se muestra;
    /// aquí solo está la clave pública, y la firma se comprueba en cada consulta.
    /// </summary>
    public class LicenseService
    {
        public const int DiasPrueba = 30;
        private const string Modulo = "xJoq3qtoN0tHy5n1bJKQAdQcJ+aQN3JrrHfvAJJVyXqqDpBBK4sK640BNlsP1WjTKKz1kRoc7TtWzvi5lxFWPXGkAK1P5CgqK1RpN2e6kVgOvDf4eRO+kPZVdZ+jrwaSEQF5LXign+Z5MX25qiqb+rlVjRF+G0gQ45XwbExUkdiYFexVdGEKbYMK5dHCuUOBoQyFaxsluQHYQSHXqJ35E8bAO/pY2H2izdpnvttb9Wzzc5jXoUT/MXKwyi5O3buqgoiwRFW1K3aF392Ekt3Qs63NSeJWqc/XNZfIPxc2yxr9a6elMJXJcsmxe/fkvT3jzjvGRs2yn+FilrwrODBTOw==";
        private const string Exponente = "AQAB";

        private static string Carpeta => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AllaLia");
        private static string RutaPrueba => Path.Combine(Carpeta, "prueba.dat");
        private static string RutaLlave => Path.Combine(Carpeta, "licencia.key");

        public LicenseEstado Estado()
        {
            string codigo = MachineFingerprint.ObtenerCodigo();
            var e = new LicenseEstado { MachineCodigo = codigo };
            string llave = null;
            try { if (File.Exists(RutaLlave)) llave = File.ReadAllText(RutaLlave); }
            catch (Exception x) when (x is IOException || x is UnauthorizedAccessException) { }
            if (LlaveValida(codigo, llave))
            {
                e.Activado = true;
                e.Mensaje = "Producto activado en este equipo.";
                return e;
            }
            e.EnPrueba = true;
            DateTime? inicio = InicioPrueba(codigo);
            int usados = inicio == null ? DiasPrueba : (DateTime.Today - inicio.Value).Days;
            e.DiasPruebaRestantes = Math.Max(0, Math.Min(DiasPrueba, DiasPrueba - usados));
            e.Mensaje = e.DiasPruebaRestantes > 0
                ? "Versión de prueba: quedan " + e.DiasPruebaRestantes + " día(s)."
                : "El periodo de prueba terminó. Activa el producto para seguir usándolo.";
            return e;
        }

        /// <summary>Acepta solo una llave firmada para el código de este equipo, y la guarda.</summary>
        public bool Activar(string llave, out string mensaje)
        {
            // The key arrives from a multi-line box, so all whitespace is dropped.
            string limpia = new string((llave ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
            if (limpia.Length == 0) { mensaje = "Pega la llave de activación."; return false; }
            string codigo = MachineFingerprint.ObtenerCodigo();
            if (!LlaveValida(codigo, limpia)) { mensaje = "La llave no es válida para este equipo (Machine ID " + codigo + ")."; return false; }
            try
            {
                Directory.CreateDirectory(Carpeta);
                File.WriteAllText(RutaLlave, limpia);
            }
            catch (Exception x) when (x is IOException || x is UnauthorizedAccessException) { mensaje = "La llave es válida, pero no se pudo guardar: " + x.Message; return false; }
            mensaje = "Producto activado.";
            return true;
        }

        private static bool LlaveValida(string codigo, string llave)
        {
            if (string.IsNullOrWhiteSpace(llave)) return false;
            try
            {
                byte[] firma = Convert.FromBase64String(llave.Trim());
                using (var rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false })
                {
                    rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(Modulo), Exponent = Convert.FromBase64String(Exponente) });
                    return rsa.VerifyData(Encoding.UTF8.GetBytes(codigo), firma, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception x) when (x is FormatException || x is CryptographicException) { return false; }
        }

        /// <summary>Fecha del primer uso; la crea hoy si no hay archivo. Null si el archivo no se puede leer.</summary>
        private static DateTime? InicioPrueba(string codigo)
        {
            byte[] entropia = Encoding.UTF8.GetBytes("AllaLia|prueba|" + codigo);
            try
            {
                if (File.Exists(RutaPrueba))
                {
                    string texto = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(RutaPrueba), entropia, DataProtectionScope.CurrentUser));
                    DateTime d;
                    return DateTime.TryParseExact(texto, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : (DateTime?)null;
                }
            }
            catch (Exception x) when (x is CryptographicException || x is IOException || x is UnauthorizedAccessException) { return null; }
            // No file yet: the trial starts today. If it cannot be written it starts again next time.
            try
            {
                Directory.CreateDirectory(Carpeta);
                File.WriteAllBytes(RutaPrueba, ProtectedData.Protect(Encoding.UTF8.GetBytes(DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)), entropia, DataProtectionScope.CurrentUser));
            }
            catch (Exception x) when (x is CryptographicException || x is IOException || x is UnauthorizedAccessException) { }
            return DateTime.Today;
        }
    }
}
