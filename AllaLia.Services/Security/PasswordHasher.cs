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
            byte[] s = NuevoSalt();
            salt = Convert.ToBase64String(s);
            hash = Convert.ToBase64String(Derivar(password, s, IteracionesPassword));
        }

        public static bool Verificar(string password, string hash, string salt) => Coincide(password, salt, hash, IteracionesPassword);

        public static string CrearHashAutocontenido(string secreto)
        {
            byte[] s = NuevoSalt();
            return Prefijo + "$" + IteracionesPin.ToString(CultureInfo.InvariantCulture) + "$" + Convert.ToBase64String(s)
                + "$" + Convert.ToBase64String(Derivar(secreto, s, IteracionesPin));
        }

        public static bool VerificarAutocontenido(string secreto, string hashAutocontenido)
        {
            var partes = (hashAutocontenido ?? "").Split('$');
            int iteraciones;
            return partes.Length == 4 && partes[0] == Prefijo && int.TryParse(partes[1], NumberStyles.None, CultureInfo.InvariantCulture, out iteraciones)
                && iteraciones >= 1 && Coincide(secreto, partes[2], partes[3], iteraciones);
        }

        // Un secreto nulo o un salt/hash vacío o que no es Base64 no coincide.
        private static bool Coincide(string secreto, string salt, string hash, int iteraciones)
        {
            if (secreto == null || string.IsNullOrEmpty(salt) || string.IsNullOrEmpty(hash)) return false;
            try { return IgualesTiempoConstante(Derivar(secreto, Convert.FromBase64String(salt), iteraciones), Convert.FromBase64String(hash)); }
            catch (Exception e) when (e is FormatException || e is ArgumentException) { return false; }
        }

        private static byte[] Derivar(string secreto, byte[] salt, int iteraciones)
        {
            using (var k = new Rfc2898DeriveBytes(secreto, salt, iteraciones, HashAlgorithmName.SHA256)) return k.GetBytes(32);
        }

        private static byte[] NuevoSalt()
        {
            var b = new byte[16];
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
