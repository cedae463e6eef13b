/*
 * Builds the online-services status text and a few layout helpers for account screens. Estado
 * composes three status lines from the email access, cloud and report services. Attach shows those
 * lines in a panel docked at the bottom of a form and rebuilds them on each activation. Nota and
 * Check add a wrapping label or a checkbox to a TableLayoutPanel and return it to the caller.
 */
using System.Drawing;
using System.Windows.Forms;
using AllaLia.Services;

namespace AllaLia.UI.Forms
{
    /// <summary>Estado de los servicios en línea, en Configuración y en Cuenta y nube.</summary>
    public static class OnlineSettingsSections
    {
        /// <summary>Una franja al pie de Configuración; se actualiza cada vez que la ventana vuelve a primer plano.</summary>
        public static void Attach(Form form, AppServices s)
        {
            var panel = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
                Padding = new Padding(16, 8, 16, 8), BackColor = Color.FromArgb(239, 245, 253), Name = "EstadoServiciosEnLinea" };
            form.Controls.Add(panel);
            void Llenar()
            {
                panel.Controls.Clear();
                // Labels wrap at the client width minus 40, measured on every refresh, so a
                // resized form gets new wrapping.
                int ancho = form.ClientSize.Width - 40;
                foreach (var linea in Estado(s)) panel.Controls.Add(new Label { Text = linea, AutoSize = true, MaximumSize = new Size(ancho, 0), ForeColor = UiTheme.Texto });
                // A network receive error, when present, is added as an extra line in the danger
                // color.
                if (s.ErrorRecepcionRed != null)
                    panel.Controls.Add(new Label { Text = s.ErrorRecepcionRed, AutoSize = true, MaximumSize = new Size(ancho, 0), ForeColor = UiTheme.Peligro });
            }
            Llenar();
            // Activated fires each time the form comes back to the foreground, so the lines are
            // rebuilt from the current service state every time.
            form.Activated += (a, b) => Llenar();
        }

        /// <summary>Tres renglones: cuenta del dueño, respaldo en la nube e informes por correo.</summary>
        public static string[] Estado(AppServices s)
        {
            string correo = s.CorreoAcceso.MaskedEmail, vinculada = s.Nube.BoundAccount, dueno = s.CorreoAcceso.OwnerId;
            var nube = s.Nube.State();
            // The owner line gets a warning only when the bound cloud account and the owner id are
            // both known and differ. A missing cloud state or branch reads as not linked;
            // otherwise the cloud line lists business, branch, primary or secondary machine, and
            // generation.
            return new[]
            {
                "Cuenta del dueño: " + (correo == null ? "sin correo verificado." : correo + (s.Recuperacion.Disponible ? " · recuperación de contraseña por correo activada." : "."))
                    + (vinculada != null && dueno != null && vinculada != dueno ? " Esta base está vinculada a otra cuenta." : ""),
                "Respaldo en la nube: " + (nube?.Branch == null ? "sin vincular." : nube.Branch.Business + " · " + nube.Branch.Name + " · "
                    + (s.Nube.IsPrimary ? "equipo principal" : "equipo secundario") + " · generación " + nube.Branch.Generation + "."),
                "Informes por correo: " + EmailReportSetupDraft.Summary(s.Informes.Settings(), EmailReportSetupDraft.Read(s.Config)),
            };
        }

        // Piezas que AccessFormLayout no trae, para las pantallas de cuenta.
        internal static Label Nota(TableLayoutPanel p, string texto = "")
        {
            var l = new Label { Text = texto, AutoSize = true, MaximumSize = new Size(448, 0), ForeColor = UiTheme.Texto, Margin = new Padding(0, 6, 0, 4) };
            AccessFormLayout.Add(p, l); return l;
        }

        internal static CheckBox Check(TableLayoutPanel p, string texto, bool valor)
        {
            // AccessibleName repeats the visible text so assistive tools announce the same option.
            var c = new CheckBox { Text = texto, AccessibleName = texto, AutoSize = true, Checked = valor, Margin = new Padding(0, 4, 0, 0) };
            AccessFormLayout.Add(p, c); return c;
        }
    }
}
