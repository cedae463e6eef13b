// Stand-in for the maker's client library (Kodomo.Access), written from its callers.
using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace Kodomo.Access.Reports
{
    /// <summary>A request signed with the sender's key. Payload is the JSON of the signed object.</summary>
    public sealed class SignedRequest
    {
        public string ClientId { get; set; }
        public string Operation { get; set; }
        public string Payload { get; set; }
        public string TimestampUtc { get; set; }
        public string Nonce { get; set; }
        public string Signature { get; set; }
    }

    public static class ReportSigning
    {
        /// <summary>The client id is derived from the public key: hash of "modulus:exponent" (both base64).</summary>
        public static string ClientId(string modulusB64, string exponentB64) { return AccessTokens.Hash(modulusB64 + ":" + exponentB64); }

        /// <summary>Serialises the payload as JSON and signs the canonical text with RSA-SHA256 (PKCS#1 v1.5).</summary>
        public static SignedRequest Sign<T>(string clientId, string operation, T payload, RSA key)
        {
            string json;
            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(ms, payload);
                json = Encoding.UTF8.GetString(ms.ToArray());
            }
            var r = new SignedRequest
            {
                ClientId = clientId, Operation = operation, Payload = json,
                TimestampUtc = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                Nonce = Guid.NewGuid().ToString("N"),
            };
            r.Signature = Convert.ToBase64String(key.SignData(Canonical(r), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            return r;
        }

        /// <summary>
        /// True when the signature matches the key and the client id belongs to that key. Freshness of
        /// TimestampUtc and reuse of Nonce are for the receiver to check.
        /// </summary>
        public static bool Verify(SignedRequest request, string modulusB64, string exponentB64)
        {
            if (request?.Signature == null || request.ClientId != ClientId(modulusB64, exponentB64)) return false;
            try
            {
                using (var rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false })
                {
                    rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(modulusB64), Exponent = Convert.FromBase64String(exponentB64) });
                    return rsa.VerifyData(Canonical(request), Convert.FromBase64String(request.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (FormatException) { return false; }
            catch (CryptographicException) { return false; }
        }

        // client id, operation, timestamp, nonce and the SHA-256 of the payload, one per line.
        static byte[] Canonical(SignedRequest r)
        {
            return Encoding.UTF8.GetBytes(string.Join("\n", r.ClientId, r.Operation, r.TimestampUtc, r.Nonce, AccessTokens.Hash(r.Payload ?? "")));
        }
    }
}
