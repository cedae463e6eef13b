using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using AllaLia.Core.Models;
using AllaLia.Data;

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
                byte[] png = File.ReadAllBytes(_ruta);
                using (var ms = new MemoryStream(png)) using (var img = Image.FromStream(ms))
                    PreviewRequested(Convert.ToBase64String(png), Raster(img, 384), Raster(img, 576));
            }
            catch (Exception ex) { MessageBox.Show("No se pudo leer el logo:\n" + ex.Message, "AllaLia"); }
        }

        /// <summary>
        /// Comando ESC/POS GS v 0 de 1 bit a todo el ancho del papel (puntos), con el logo centrado y a
        /// lo más de medio ancho de alto. Lo transparente queda blanco; un punto es negro si es oscuro.
        /// </summary>
        private static byte[] Raster(Image img, int puntos)
        {
            double f = Math.Min(1.0, Math.Min((double)puntos / img.Width, puntos / 2.0 / img.Height));
            int w = Math.Max(1, (int)(img.Width * f)), alto = Math.Max(1, (int)(img.Height * f)), bw = puntos / 8;
            using (var bmp = new Bitmap(puntos, alto))
            {
                using (var g = Graphics.FromImage(bmp)) { g.Clear(Color.White); g.DrawImage(img, (puntos - w) / 2, 0, w, alto); }
                var r = new byte[8 + bw * alto];
                new byte[] { 0x1D, 0x76, 0x30, 0, (byte)bw, (byte)(bw >> 8), (byte)alto, (byte)(alto >> 8) }.CopyTo(r, 0);
                for (int y = 0; y < alto; y++)
                    for (int x = 0; x < puntos; x++)
                    {
                        Color c = bmp.GetPixel(x, y);
                        if (c.R * 299 + c.G * 587 + c.B * 114 < 128000) r[8 + y * bw + x / 8] |= (byte)(0x80 >> (x % 8));
                    }
                return r;
            }
        }
    }
}
