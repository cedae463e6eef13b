/*
 * Checks LicenseService against the real per-user AllaLia folder under LocalApplicationData. A new
 * trial can be used with every trial day left, a trial file holding a plain date string ends use,
 * and an invented activation key is refused without writing licencia.key. The user's existing
 * files are moved aside first and put back in the finally block.
 */
using System;
using System.IO;
using AllaLia.Services;
using Xunit;

namespace AllaLia.Tests
{
    public class LicenciaTests
    {
        [Fact]
        public void PruebaNueva_PermiteUsar_UnArchivoIlegibleLaTermina_YUnaLlaveInventadaSeRechaza()
        {
            // Los archivos de licencia del usuario se apartan y se devuelven tal como estaban.
            string carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AllaLia");
            bool existia = Directory.Exists(carpeta);
            string[] archivos = { Path.Combine(carpeta, "prueba.dat"), Path.Combine(carpeta, "licencia.key") };
            foreach (var a in archivos) if (File.Exists(a)) File.Move(a, a + ".test");
            try
            {
                var licencia = new LicenseService();
                var e = licencia.Estado();
                Assert.True(e.EnPrueba && e.PuedeUsar && !e.Activado);
                Assert.Equal(LicenseService.DiasPrueba, e.DiasPruebaRestantes);
                // A second Estado call gives the same remaining days, so reading the state doesn't
                // shorten the trial.
                Assert.Equal(LicenseService.DiasPrueba, licencia.Estado().DiasPruebaRestantes);

                File.WriteAllText(archivos[0], "2099-01-01");
                Assert.False(licencia.Estado().PuedeUsar);

                string forjada = Convert.ToBase64String(new byte[256]);
                Assert.False(licencia.Activar(forjada, out _));
                Assert.False(File.Exists(archivos[1]));
            }
            finally
            {
                foreach (var a in archivos)
                {
                    if (File.Exists(a)) File.Delete(a);
                    if (File.Exists(a + ".test")) File.Move(a + ".test", a);
                }
                // The folder is removed only when this test was the one that created it.
                if (!existia) Directory.Delete(carpeta, true);
            }
        }
    }
}
