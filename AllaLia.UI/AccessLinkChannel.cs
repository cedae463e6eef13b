/*
 * Validates custom-scheme confirmation links and hands them between processes of the same Windows
 * user over a named pipe. Parse accepts one exact link shape and returns null for anything else,
 * and Url rebuilds the string from the two fields. Forward connects as a pipe client and writes a
 * link's Url. Start runs a background listener that reads each message, parses it and stores the
 * result with Set. The pending link is shared state behind one lock: callers read it with Peek and
 * drop it with Clear once they have handled it.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using Kodomo.Access;

namespace AllaLia.UI
{
    public sealed class AccessLink
    {
        public string RequestId { get; set; }
        public string Code { get; set; }
        public static AccessLink Parse(string raw)
        {
            Uri uri;
            if (string.IsNullOrWhiteSpace(raw) || raw.Length > 512 || !Uri.TryCreate(raw, UriKind.Absolute, out uri)
                || uri.Scheme != "renveren-acceso" || uri.Host != "confirmar" || !string.IsNullOrEmpty(uri.UserInfo)
                || uri.Port != -1 || uri.Fragment.Length != 0 || (uri.AbsolutePath != "" && uri.AbsolutePath != "/")) return null;
            string id = null, code = null;
            // The query must hold exactly one solicitud pair and one codigo pair; an unknown or
            // repeated key, or a pair without exactly one '=', rejects the whole link.
            foreach (var pair in uri.Query.TrimStart('?').Split('&'))
            {
                var parts = pair.Split('=');
                if (parts.Length != 2) return null;
                if (parts[0] == "solicitud" && id == null) id = parts[1];
                else if (parts[0] == "codigo" && code == null) code = parts[1];
                else return null;
            }
            // The id must be 32 hex digits with no hyphens (Guid format "N"). The code must be
            // exactly 43 characters, and the loop below limits it to letters, digits, '_' and '-'.
            // Values are not unescaped, so any percent-encoded character fails here.
            if (!Guid.TryParseExact(id, "N", out _) || code == null || code.Length != 43)
                return null;
            foreach (char ch in code)
                if ((ch < 'a' || ch > 'z') && (ch < 'A' || ch > 'Z') && (ch < '0' || ch > '9') && ch != '_' && ch != '-') return null;
            return new AccessLink { RequestId = id, Code = code };
        }
        /// <summary>
        /// The fields are concatenated without escaping; this round-trips through Parse because
        /// Parse only admits characters that need no escaping.
        /// </summary>
        public string Url { get { return "renveren-acceso://confirmar?solicitud=" + RequestId + "&codigo=" + Code; } }
    }

    public static class AccessLinkChannel
    {
        private static readonly object gate = new object();
        private static AccessLink pending;
        /// <summary>
        /// The pipe name depends on the domain and user name, so each Windows account gets its own
        /// pipe. It uses the first 16 characters of AccessTokens.Hash.
        /// </summary>
        private static string PipeName { get { return "Dalrarel.AllaLia.Access." + AccessTokens.Hash(Environment.UserDomainName + "\\" + Environment.UserName).Substring(0, 16); } }
        public static AccessLink Peek { get { lock (gate) return pending; } }
        /// <summary>
        /// Null is ignored, so a rejected message never erases a link that is already pending; a
        /// newer valid link replaces the older one.
        /// </summary>
        public static void Set(AccessLink link) { if (link != null) lock (gate) pending = link; }
        /// <summary>
        /// The comparison is by reference, so a link that arrived after the caller read Peek is not
        /// cleared.
        /// </summary>
        public static void Clear(AccessLink link) { lock (gate) if (pending == link) pending = null; }
        /// <summary>
        /// Returns true once the bytes are flushed; this does not mean the listener accepted them.
        /// Returns false if no listener connects within 2000 ms or if anything throws.
        /// </summary>
        public static bool Forward(AccessLink link)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    client.Connect(2000);
                    var bytes = Encoding.UTF8.GetBytes(link.Url); client.Write(bytes, 0, bytes.Length); client.Flush();
                }
                return true;
            }
            catch { return false; }
        }
        public static void Start()
        {
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        using (var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                        {
                            server.WaitForConnection();
                            using (var ms = new MemoryStream())
                            {
                                var buffer = new byte[512]; int n; bool tooLarge = false;
                                // The 2000 ms token covers the whole read loop. A client that
                                // keeps the pipe open longer cancels the read; the catch waits 100
                                // ms and listens again.
                                using (var cancellation = new System.Threading.CancellationTokenSource(2000))
                                while ((n = server.ReadAsync(buffer, 0, buffer.Length, cancellation.Token).GetAwaiter().GetResult()) > 0)
                                {
                                    // Example: 500 bytes stored plus 20 read gives 520 > 512, so
                                    // the whole message is dropped, not truncated.
                                    if (ms.Length + n > 512) { tooLarge = true; break; }
                                    ms.Write(buffer, 0, n);
                                }
                                if (!tooLarge) Set(AccessLink.Parse(Encoding.UTF8.GetString(ms.ToArray())));
                            }
                        }
                    }
                    catch { Thread.Sleep(100); }
                }
            }) { IsBackground = true, Name = "AllaLia.AccessLinks" }.Start();
        }
    }
}
