using System;
using System.IO;
using AllaLia.Core.Interfaces;
using AllaLia.Data;
using AllaLia.Data.Database;
using Microsoft.Data.Sqlite;

namespace AllaLia.Tests
{
    /// <summary>Una carpeta de datos temporal (ALLALIA_DATA_DIR) con su base inicializada.</summary>
    public sealed class BaseTemporal : IDisposable
    {
        public string Carpeta { get; }
        public IDbConnectionFactory Factory { get; }

        public BaseTemporal()
        {
            Carpeta = Path.Combine(Path.GetTempPath(), "allalia-test-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("ALLALIA_DATA_DIR", Carpeta);
            AppPaths.AsegurarUbicacionEscribible();
            Factory = new SqliteConnectionFactory(AppPaths.DatabasePath);
            DbInitializer.Inicializar(Factory);
        }

        public void Dispose()
        {
            SqliteConnection.ClearAllPools();
            try { Directory.Delete(Carpeta, true); } catch (IOException) { }
        }
    }
}
