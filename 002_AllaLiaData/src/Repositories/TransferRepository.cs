using System.IO;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using AllaLia.Core.Interfaces;

namespace AllaLia.Data.Repositories
{
    /// <summary>
    /// Local transfer state, outbox and receipts (tables in transfers-schema.sql). Payloads are
    /// stored as JSON together with the lower-case hex SHA-256 of their UTF-8 bytes.
    /// </summary>
    public sealed partial class TransferRepository : RepositoryBase
    {
        public TransferRepository(IDbConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// The hash is checked before anything is deserialised, so an altered payload never
        /// reaches the caller.
        /// </summary>
        public static T Decode<T>(string payload, string payloadHash)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(payload ?? "");
            string hash;
            using (var sha = SHA256.Create())
            {
                var sb = new StringBuilder(64);
                foreach (byte b in sha.ComputeHash(bytes)) sb.Append(b.ToString("x2"));
                hash = sb.ToString();
            }
            if (payload == null || hash != payloadHash)
                throw new InvalidDataException("El contenido guardado del traspaso no coincide con su huella; no se usará.");
            using (var ms = new MemoryStream(bytes))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
        }
    }
}
