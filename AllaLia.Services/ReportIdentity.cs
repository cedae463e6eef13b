/*
 * Keeps a per-database RSA key pair used to sign report requests. The key is generated once and
 * saved as XML, encrypted with DPAPI for the current Windows user, in a file named after a hash of
 * the database path. Exists loads it lazily and caches it. Modulus, Exponent and ClientId expose
 * the public half, and Sign uses the private half. Sign and the public-key members throw when no
 * key can be loaded.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Kodomo.Access;
using Kodomo.Access.Reports;

namespace AllaLia.Services
{
    public sealed class ReportIdentity : IReportIdentity
    {
        readonly string path;
        /// <summary>
        /// Holds the cached key; null means not loaded yet or retired.
        /// </summary>
        RSACryptoServiceProvider key;

        public ReportIdentity(string databasePath, string stateDirectory = null)
        {
            var root = stateDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AllaLia", "informes");
            // The full path is upper-cased before hashing, so the same database reached with
            // different letter case maps to the same key file.
            path = Path.Combine(root, AccessTokens.Hash(Path.GetFullPath(databasePath).ToUpperInvariant()) + ".bin");
        }

        public bool Exists
        {
            get
            {
                if (key != null) return true;
                if (!File.Exists(path)) return false;
                try
                {
                    // Unprotect only succeeds for the Windows user that protected the file;
                    // crypto, I/O and permission failures all report false instead of throwing.
                    var xml = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser));
                    // PersistKeyInCsp = false keeps the key out of the Windows key container, so
                    // the encrypted file is the only place it is stored.
                    var parsed = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false };
                    parsed.FromXmlString(xml);
                    key = parsed;
                    return true;
                }
                catch (CryptographicException) { return false; }
                catch (IOException) { return false; }
                catch (UnauthorizedAccessException) { return false; }
            }
        }

        public void Create()
        {
            if (Exists) return;
            var rsa = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false };
            var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(rsa.ToXmlString(true)), null, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // FileMode.CreateNew throws if the file already exists, so a file that is present but
            // unreadable (Exists false) is not overwritten.
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) stream.Write(encrypted, 0, encrypted.Length);
            key = rsa;
        }

        public void Retire()
        {
            if (key != null) { key.Dispose(); key = null; }
            // After Retire, Exists is false, and Create makes a new pair with a different
            // ClientId.
            if (File.Exists(path)) File.Delete(path);
        }

        RSAParameters Public
        {
            get
            {
                if (!Exists) throw new InvalidOperationException("Configura los informes desde la computadora principal.");
                return key.ExportParameters(false);
            }
        }
        public string Modulus { get { return Convert.ToBase64String(Public.Modulus); } }
        public string Exponent { get { return Convert.ToBase64String(Public.Exponent); } }
        public string ClientId { get { return ReportSigning.ClientId(Modulus, Exponent); } }
        public string InstallationId { get { return ClientId; } }

        public SignedRequest Sign<T>(string operation, T payload)
        {
            if (!Exists) throw new InvalidOperationException("Este equipo no es el emisor de informes.");
            return ReportSigning.Sign(ClientId, operation, payload, key);
        }
    }
}
