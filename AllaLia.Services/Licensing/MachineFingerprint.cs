using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace AllaLia.Licensing
{
    /// <summary>
    /// Código corto y estable de este equipo (p. ej. "K3F9-2QXA-7MDP-R4TZ"): en Windows se deriva
    /// del MachineGuid del registro; en otros sistemas de /etc/machine-id.
    /// </summary>
    public static class MachineFingerprint
    {
        private const string Alfabeto = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        public static string ObtenerCodigo()
        {
            byte[] h;
            using (var sha = SHA256.Create()) h = sha.ComputeHash(Encoding.UTF8.GetBytes("AllaLia|equipo|" + IdentificadorEquipo()));
            // 80 bits in 16 base-32 characters, without 0/O and 1/I so it can be read out loud.
            var sb = new StringBuilder();
            for (int i = 0; i < 16; i++)
            {
                int bit = i * 5, v = ((h[bit / 8] << 8) | h[bit / 8 + 1]) >> (11 - bit % 8) & 31;
                if (i > 0 && i % 4 == 0) sb.Append('-');
                sb.Append(Alfabeto[v]);
            }
            return sb.ToString();
        }

        private static string IdentificadorEquipo()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                try
                {
                    // The 64-bit view, because a 32-bit process would otherwise read WOW6432Node,
                    // which has no MachineGuid.
                    using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default))
                    using (var k = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    {
                        var guid = k?.GetValue("MachineGuid") as string;
                        if (!string.IsNullOrWhiteSpace(guid)) return guid.Trim().ToLowerInvariant();
                    }
                }
                catch (Exception e) when (e is System.Security.SecurityException || e is UnauthorizedAccessException || e is IOException) { }
            }
            foreach (var ruta in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                try { if (File.Exists(ruta)) { var id = File.ReadAllText(ruta).Trim(); if (id.Length > 0) return id; } }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
            }
            // Last resort: stable as long as the computer keeps its name.
            return Environment.MachineName.ToLowerInvariant();
        }
    }
}
