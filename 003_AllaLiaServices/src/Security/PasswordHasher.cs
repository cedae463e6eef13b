using System;
using System.Globalization;
using System.Security.Cryptography;

namespace AllaLia.Services.Security
{
    /// <summary>
    /// PBKDF2-SHA256. La contraseña se guarda como hash + salt (Base64); el PIN como un solo texto
    /// "pbkdf2-sha256$iteraciones$salt$hash" que lleva todo lo necesario para verificarlo.
    /// </summary>
    public static class PasswordHasher
    {
        private const int IteracionesPassword = 100000;
        // A PIN has few combinations, so more iterations add little; fewer keep the PIN scan of
        // AuthService.AutorizarConPin fast under Mono.
        private const int IteracionesPin = 20000;
        private const string Prefijo = "pbkdf2-sha256";

        public static void CrearHash(string password, out string hash, out string salt)
        {
            if (password == null) throw new ArgumentNullException(nameof(password));
            byte[] s = Aleatorio(16);
            salt = Convert.ToBase64String(s);
            hash = Convert.ToBase64String(Derivar(password, s, IteracionesPassword));
        }

        public static bool Verificar(string password, string hash, string salt)
        {
            if (password == null || string.IsNullOrEmpty(hash) || string.IsNullOrEmpty(salt)) return false;
            try { return IgualesTiempoConstante(Derivar(password, Convert.FromBase64String(salt), IteracionesPassword), Convert.FromBase64String(hash)); }
            catch (Exception e) when (e is FormatException || e is ArgumentException) { return false; }
        }

        public static string CrearHashAutocontenido(string secreto)
        {
            if (secreto == null) throw new ArgumentNullException(nameof(secreto));
            byte[] s = Aleatorio(16);
            return Prefijo + "$" + IteracionesPin.ToString(CultureInfo.InvariantCulture) + "$" + Convert.ToBase64String(s)
                + "$" + Convert.ToBase64String(Derivar(secreto, s, IteracionesPin));
        }

        public static bool VerificarAutocontenido(string secreto, string hashAutocontenido)
        {
            if (secreto == null || string.IsNullOrEmpty(hashAutocontenido)) return false;
            var partes = hashAutocontenido.Split('$');
            int iteraciones;
            if (partes.Length != 4 || partes[0] != Prefijo || !int.TryParse(partes[1], NumberStyles.None, CultureInfo.InvariantCulture, out iteraciones) || iteraciones < 1) return false;
            try { return IgualesTiempoConstante(Derivar(secreto, Convert.FromBase64String(partes[2]), iteraciones), Convert.FromBase64String(partes[3])); }
            catch (Exception e) when (e is FormatException || e is ArgumentException) { return false; }
        }

        private static byte[] Derivar(string secreto, byte[] salt, int iteraciones)
        {
            using (var k = new Rfc2898DeriveBytes(secreto, salt, iteraciones, HashAlgorithmName.SHA256)) return k.GetBytes(32);
        }

        private static byte[] Aleatorio(int n)
        {
            var b = new byte[n];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return b;
        }

        /// <summary>Compara sin salir antes de tiempo, para no revelar cuántos bytes coinciden.</summary>
        private static bool IgualesTiempoConstante(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            int dif = 0;
            for (int i = 0; i < a.Length; i++) dif |= a[i] ^ b[i];
            return dif == 0;
        }
    }
}
