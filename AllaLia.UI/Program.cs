/*
 * The application entry point. It first handles access links between instances, then sets up
 * WinForms, builds the shared services, and applies the configured theme and currency. Licence and
 * first-run checks follow, and a cancelled or failed step ends Main. It then starts the reception
 * functions and loops between login and the main window. The finally block stops the reception
 * functions however that loop ends.
 */
using System;
using System.Windows.Forms;
using AllaLia.Core.Models;
using AllaLia.Services;
using AllaLia.UI.Forms;

namespace AllaLia.UI
{
    static class Program
    {
        /// <summary>
        /// Licencia, primer uso, respaldo, y luego inicio de sesión y pantalla principal hasta que se
        /// cierra sin pedir "Cerrar sesión".
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // A confirmation link goes to the instance already running; without one, this instance
            // keeps it and listens for later links.
            var link = args.Length > 0 ? AccessLink.Parse(args[0]) : null;
            // True means another instance took the link, so this instance exits at once.
            if (link != null && AccessLinkChannel.Forward(link)) return;
            AccessLinkChannel.Set(link);
            AccessLinkChannel.Start();

            // These must come before AppServices.Crear, which starts a WinForms timer.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Both handlers only show the message; they do not end the process themselves.
            Application.ThreadException += (o, e) => Error(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (o, e) => Error(e.ExceptionObject as Exception);

            AppServices s;
            // A failure building the services shows its message and quits before the theme and
            // licence steps.
            try { s = AppServices.Crear(); }
            catch (Exception ex) { Error(ex); return; }
            // Replaces the blue theme applied by the static constructor. This must run before any
            // form is built, since forms read UiTheme colors when they are created.
            UiTheme.Aplicar(s.Config.Get(ConfigKeys.UiTema, "azul"));
            UiTheme.Moneda = s.Config.MonedaSimbolo;

            var lic = new LicenseService();
            var e = lic.Estado();
            if (e.EnPrueba || !e.PuedeUsar)
                using (var f = new ActivacionForm(lic))
                    if (f.ShowDialog() != DialogResult.OK) return;
            // The state is read again after the dialog, so only PuedeUsar lets startup continue,
            // whatever the dialog returned.
            if (!lic.Estado().PuedeUsar) return;

            if (new FirstRunService(s.Factory).Pendiente)
            {
                using (var f = new PrimerUsoForm(s))
                    if (f.ShowDialog() != DialogResult.OK) return;
                s.EjecutarRespaldoAutomatico();
            }
            if (s.ErrorRespaldoAutomatico != null)
                MessageBox.Show(s.ErrorRespaldoAutomatico, "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning);

            s.IniciarFuncionesRecepcion();
            try
            {
                while (true)
                {
                    using (var login = new LoginForm(s))
                        if (login.ShowDialog() != DialogResult.OK) break;
                    bool otraSesion;
                    // Application.Run blocks until the main window closes. Its
                    // CerrarSesionSolicitado flag decides whether to go back to login.
                    using (var principal = new LavadoForm(s)) { Application.Run(principal); otraSesion = principal.CerrarSesionSolicitado; }
                    // The session is closed after every main window, including before the program
                    // leaves.
                    s.Session.Cerrar();
                    if (!otraSesion) break;
                }
            }
            finally { s.CerrarFuncionesRecepcion(); }
        }

        private static void Error(Exception ex)
        {
            MessageBox.Show(ex == null ? "Error inesperado." : ex.Message, "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
