using System;
using System.IO;

namespace AllaLia.Data
{
    /// <summary>
    /// Carpetas de datos del programa. ALLALIA_DATA_DIR, si está definida, reemplaza la carpeta
    /// por defecto (pruebas y una segunda caja en el mismo equipo). Se lee en cada acceso.
    /// </summary>
    public static class AppPaths
    {
        public static string DataDirectory
        {
            get
            {
                string propia = Environment.GetEnvironmentVariable("ALLALIA_DATA_DIR");
                return !string.IsNullOrWhiteSpace(propia) ? Path.GetFullPath(propia)
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AllaLia");
            }
        }

        public static string DatabasePath => Path.Combine(DataDirectory, "allalia.db");

        public static string DefaultBackupsDirectory => Path.Combine(DataDirectory, "Respaldos");

        /// <summary>Se crea al leerla: quien la pide copia archivos dentro.</summary>
        public static string ImagenesDirectory => Directory.CreateDirectory(Path.Combine(DataDirectory, "Imagenes")).FullName;

        /// <summary>
        /// Crea la carpeta de datos y comprueba que se puede escribir en ella con un archivo de
        /// prueba. Debe correr antes de abrir la base.
        /// </summary>
        public static void AsegurarUbicacionEscribible()
        {
            string carpeta = DataDirectory;
            try
            {
                Directory.CreateDirectory(carpeta);
                string prueba = Path.Combine(carpeta, ".escritura-" + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(prueba, "ok");
                File.Delete(prueba);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is NotSupportedException || ex is ArgumentException)
            {
                throw new InvalidOperationException("No se puede escribir en la carpeta de datos de AllaLia (" + carpeta +
                    "). Revisa los permisos de la carpeta o el espacio en disco e intenta de nuevo.", ex);
            }
        }
    }
}
