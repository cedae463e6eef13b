using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace AllaLia.Services
{
    /// <summary>
    /// Respaldos de la base SQLite con la API de respaldo de SQLite, que da una copia consistente
    /// aunque la base esté en modo WAL y en uso. Los archivos se llaman allalia_yyyyMMdd_HHmmss_fff.db.
    /// </summary>
    public class BackupService
    {
        private static readonly Regex NombrePropio = new Regex(@"^allalia_\d{8}_\d{6}_\d{3}\.db$", RegexOptions.IgnoreCase);
        private readonly string _databasePath;
        public BackupService(string databasePath) { _databasePath = databasePath; }

        /// <summary>ultimo es "yyyy-MM-dd" del último respaldo, o "". True si no es de hoy.</summary>
        public bool DebeRespaldarHoy(string ultimo)
        {
            DateTime d;
            return !DateTime.TryParseExact((ultimo ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
                || d.Date != DateTime.Today;
        }

        /// <summary>Respalda y deja solo los <paramref name="conservar"/> respaldos más recientes. Lanza si el respaldo falla.</summary>
        public void CrearRespaldoYPodar(string carpeta, int conservar)
        {
            CrearRespaldo(carpeta);
            // Only this service's own files are pruned. A file that cannot be deleted stays; the
            // backup itself already succeeded.
            foreach (var viejo in Listar(carpeta).Skip(Math.Max(1, conservar)))
                try { viejo.Delete(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>Crea un respaldo en la carpeta y devuelve su ruta.</summary>
        public string CrearRespaldo(string carpeta)
        {
            if (string.IsNullOrWhiteSpace(carpeta)) throw new ArgumentException("Elige la carpeta de respaldos.");
            if (!File.Exists(_databasePath)) throw new InvalidOperationException("No se encontró la base de datos para respaldar.");
            Directory.CreateDirectory(carpeta);
            string ruta = Path.Combine(carpeta, "allalia_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture) + ".db");
            // Written under a temporary name and renamed only after the check, so a failed backup
            // never looks like a good one.
            string temporal = ruta + ".tmp";
            if (File.Exists(temporal)) File.Delete(temporal);
            try
            {
                using (var origen = Abrir(_databasePath, SqliteOpenMode.ReadWrite))
                using (var destino = Abrir(temporal, SqliteOpenMode.ReadWriteCreate))
                {
                    origen.BackupDatabase(destino);
                    // The copy keeps WAL mode from the source; a rollback journal makes the backup a
                    // single self-contained file.
                    Escalar(destino, "PRAGMA journal_mode = DELETE");
                    if (Escalar(destino, "PRAGMA integrity_check") != "ok")
                        throw new IOException("El respaldo no superó la comprobación de integridad.");
                }
                if (File.Exists(ruta)) File.Delete(ruta);
                File.Move(temporal, ruta);
                return ruta;
            }
            catch
            {
                try { File.Delete(temporal); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                throw;
            }
        }

        /// <summary>Respaldos propios de la carpeta, del más reciente al más antiguo.</summary>
        public List<FileInfo> Listar(string carpeta)
        {
            if (string.IsNullOrWhiteSpace(carpeta) || !Directory.Exists(carpeta)) return new List<FileInfo>();
            // The timestamp in the name sorts in date order.
            return new DirectoryInfo(carpeta).GetFiles("allalia_*.db").Where(f => NombrePropio.IsMatch(f.Name))
                .OrderByDescending(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Reemplaza el contenido de la base con el respaldo elegido, después de comprobar que es una
        /// base de AllaLia íntegra. Antes respalda la base actual en la carpeta del respaldo. La
        /// aplicación debe reiniciarse después.
        /// </summary>
        public void Restaurar(string rutaRespaldo)
        {
            if (string.IsNullOrWhiteSpace(rutaRespaldo) || !File.Exists(rutaRespaldo)) throw new ArgumentException("Elige un archivo de respaldo que exista.");
            if (string.Equals(Path.GetFullPath(rutaRespaldo), Path.GetFullPath(_databasePath), StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Elige un respaldo, no la base en uso.");
            using (var origen = Abrir(rutaRespaldo, SqliteOpenMode.ReadWrite))
            {
                try
                {
                    if (Escalar(origen, "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('usuarios','ordenes_lavado','vehiculos')") != "3")
                        throw new InvalidOperationException("El archivo no es un respaldo de AllaLia.");
                    if (Escalar(origen, "PRAGMA integrity_check") != "ok")
                        throw new InvalidOperationException("El respaldo está dañado y no se puede restaurar.");
                }
                catch (SqliteException) { throw new InvalidOperationException("El archivo no es un respaldo de AllaLia."); }
                // The current data is kept first, so a wrong choice can be undone.
                CrearRespaldo(Path.GetDirectoryName(Path.GetFullPath(rutaRespaldo)));
                using (var destino = Abrir(_databasePath, SqliteOpenMode.ReadWrite))
                    origen.BackupDatabase(destino);
            }
        }

        private static SqliteConnection Abrir(string ruta, SqliteOpenMode modo)
        {
            // No pooling, so the file is released as soon as the connection is disposed.
            var cn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = ruta, Mode = modo, Pooling = false }.ToString());
            cn.Open();
            return cn;
        }

        private static string Escalar(SqliteConnection cn, string sql)
        {
            using (var q = cn.CreateCommand()) { q.CommandText = sql; return Convert.ToString(q.ExecuteScalar(), CultureInfo.InvariantCulture); }
        }
    }
}
