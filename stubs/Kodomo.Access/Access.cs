// Stand-in for the maker's client library (Kodomo.Access), written from its callers.
using System;
using System.Security.Cryptography;
using System.Text;
using Kodomo.Access.Reports;

namespace Kodomo.Access
{
    public static class AccessTokens
    {
        /// <summary>SHA-256 of the UTF-8 text as 64 lower-case hex characters (safe in file and pipe names).</summary>
        public static string Hash(string text)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>The key that signs the report sender's requests (Modulus/Exponent in base64).</summary>
    public interface IReportIdentity
    {
        bool Exists { get; }
        void Create();
        void Retire();
        string Modulus { get; }
        string Exponent { get; }
        string ClientId { get; }
        string InstallationId { get; }
        SignedRequest Sign<T>(string operation, T payload);
    }
}
