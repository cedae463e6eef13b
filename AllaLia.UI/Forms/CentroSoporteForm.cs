/*
 * Builds a fixed-size dialog whose read-only text lists the assembly version, the data folder, the
 * machine code and the license status, all gathered once in the constructor. The Copiar button
 * puts that same text on the clipboard, and the other button opens the data folder through the
 * shell. An error while reading the license, copying or opening the folder becomes a message
 * instead of an exception.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using AllaLia.Data;
using AllaLia.Licensing;
using AllaLia.Services;

namespace AllaLia.UI.Forms
{
    /// <summary>Datos que pide soporte: versión, carpeta de datos, código de equipo y licencia.</summary>
    public class CentroSoporteForm : Form
    {
        public CentroSoporteForm(AppServices s)
        {
            Text = "Centro de soporte"; StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(640, 360); BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;
            var header = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Header };
            header.Controls.Add(new Label { Text = "  Centro de soporte", ForeColor = Color.White, Font = UiTheme.FuenteTitulo, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });
            string licencia;
            // If the license cannot be read, the error text is shown in its place and the dialog
            // still opens.
            try { licencia = new LicenseService().Estado().Mensaje; } catch (Exception ex) { licencia = "No se pudo leer: " + ex.Message; }
            // The version is read from the assembly that contains AppServices; CRLF breaks put one
            // item per line in the multiline box and in the copied text.
            string datos = "Versión: " + typeof(AppServices).Assembly.GetName().Version
                + "\r\nCarpeta de datos: " + AppPaths.DataDirectory
                + "\r\nCódigo de equipo: " + MachineFingerprint.ObtenerCodigo()
                + "\r\nLicencia: " + licencia;
            var txt = new TextBox { Left = 20, Top = 66, Width = 600, Height = 200, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Text = datos, BackColor = UiTheme.Fondo };
            var copiar = new Button { Text = "Copiar datos", Left = 20, Top = 296, Width = 190 };
            var carpeta = new Button { Text = "Abrir carpeta de datos", Left = 220, Top = 296, Width = 230 };
            var cerrar = new Button { Text = "Cerrar", Left = 460, Top = 296, Width = 160, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(copiar, UiTheme.Acento); UiTheme.EstiloBoton(carpeta); UiTheme.EstiloBoton(cerrar, UiTheme.TextoSuave);
            // The clipboard and the file browser may be unavailable (e.g. Mono/X11), so both report instead of failing.
            copiar.Click += (_, __) => { try { Clipboard.SetText(datos); } catch (Exception ex) { MessageBox.Show("No se pudo copiar: " + ex.Message, "AllaLia"); } };
            // Process.Start with a folder path hands the folder to the shell to open.
            carpeta.Click += (_, __) => { try { Process.Start(AppPaths.DataDirectory); } catch (Exception ex) { MessageBox.Show("No se pudo abrir la carpeta: " + ex.Message, "AllaLia"); } };
            Controls.AddRange(new Control[] { txt, copiar, carpeta, cerrar, header });
            // Escape closes the dialog through the Cerrar button and its Cancel result.
            CancelButton = cerrar;
        }
    }
}
