using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using AllaLia.Core.Models;
using AllaLia.Data;
using AllaLia.Printing;

namespace AllaLia.UI.Forms
{
    /// <summary>
    /// Logo del negocio para el ticket: elegir un PNG (se copia a la carpeta de imágenes), quitarlo y
    /// ver la vista previa. Nada se guarda hasta que el formulario llama Apply.
    /// </summary>
    public class BusinessLogoEditor : Control
    {
        /// <summary>(PNG en base64, raster de 58 mm, raster de 80 mm); los tres null sin logo.</summary>
        public Action<string, byte[], byte[]> PreviewRequested { get; set; }

        private string _ruta;
        private readonly PictureBox _miniatura;

        public BusinessLogoEditor(Func<string, string> leerConfig)
        {
            Size = new Size(520, 215);
            Controls.Add(new Label { Text = "Logo del ticket (PNG)", Left = 4, Top = 0, Width = 300 });
            _miniatura = new PictureBox { Left = 4, Top = 24, Size = new Size(180, 180), SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White };
            Controls.Add(_miniatura);
            Controls.Add(Boton("Elegir logo…", 24, null, Elegir));
            Controls.Add(Boton("Quitar", 74, UiTheme.TextoSuave, () => Mostrar(null)));
            Controls.Add(Boton("Vista previa", 124, UiTheme.Acento, VistaPrevia));
            Mostrar(leerConfig(ConfigKeys.NegocioLogoPath));
            Disposed += (a, b) => _miniatura.Image?.Dispose();
        }

        public void Apply(IDictionary<string, string> valores) { valores[ConfigKeys.NegocioLogoPath] = _ruta ?? ""; }

        private Button Boton(string texto, int top, Color? color, Action accion)
        {
            var b = new Button { Text = texto, Left = 200, Top = top, Width = 180 };
            UiTheme.EstiloBoton(b, color);
            b.Click += (a, e) => accion();
            return b;
        }

        private void Elegir()
        {
            using (var dlg = new OpenFileDialog { Filter = "Imagen PNG|*.png" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // The image is read first so a file that is not a picture is refused before it is copied.
                    using (Image.FromFile(dlg.FileName)) { }
                    string destino = Path.Combine(AppPaths.ImagenesDirectory, "logo_" + Guid.NewGuid().ToString("N").Substring(0, 10) + ".png");
                    File.Copy(dlg.FileName, destino, true);
                    Mostrar(destino);
                }
                catch (Exception ex) { MessageBox.Show("No se pudo cargar el logo:\n" + ex.Message, "AllaLia"); }
            }
        }

        // A missing or unreadable file shows an empty thumbnail and counts as no logo.
        private void Mostrar(string ruta)
        {
            _miniatura.Image?.Dispose(); _miniatura.Image = null; _ruta = null;
            if (string.IsNullOrWhiteSpace(ruta) || !File.Exists(ruta)) return;
            try { using (var img = Image.FromFile(ruta)) _miniatura.Image = new Bitmap(img); _ruta = ruta; }
            catch (Exception) { }
        }

        private void VistaPrevia()
        {
            if (PreviewRequested == null) return;
            if (_ruta == null) { PreviewRequested(null, null, null); return; }
            try
            {
                string png = Convert.ToBase64String(File.ReadAllBytes(_ruta));
                PreviewRequested(png, ThermalTicketPrinter.RasterizarLogo(png, 384), ThermalTicketPrinter.RasterizarLogo(png, 576));
            }
            catch (Exception ex) { MessageBox.Show("No se pudo leer el logo:\n" + ex.Message, "AllaLia"); }
        }
    }
}
