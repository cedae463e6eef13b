using System;
using System.Drawing;
using System.Windows.Forms;

namespace AllaLia.UI.Forms
{
    /// <summary>
    /// Colores, fuentes y estilos comunes de las pantallas. El tema (ui.tema) y el símbolo de moneda
    /// se cargan al iniciar; un cambio de tema se ve al reiniciar.
    /// </summary>
    public static class UiTheme
    {
        public static readonly (string, string)[] Temas = { ("azul", "Azul"), ("verde", "Verde"), ("morado", "Morado"), ("grafito", "Grafito") };

        public static Color Primario, PrimarioOscuro, Acento, Sidebar, Header;
        public static readonly Color Fondo = Color.FromArgb(240, 243, 247), Panel = Color.White, Texto = Color.FromArgb(33, 37, 41),
            TextoSuave = Color.FromArgb(108, 117, 125), Exito = Color.FromArgb(40, 167, 69), ExitoOscuro = Color.FromArgb(25, 120, 50),
            Peligro = Color.FromArgb(220, 53, 69), Advertencia = Color.FromArgb(230, 150, 20);

        public static readonly Font FuenteBase = new Font("Segoe UI", 10f), FuenteGrande = new Font("Segoe UI", 12f),
            FuenteTitulo = new Font("Segoe UI", 16f, FontStyle.Bold), FuenteTotal = new Font("Segoe UI", 28f, FontStyle.Bold);

        /// <summary>Símbolo que antepone Money; se toma de Config.MonedaSimbolo al iniciar.</summary>
        public static string Moneda = "$";

        public static Icon AppIcon { get; private set; }

        static UiTheme() { Aplicar("azul"); }

        /// <summary>Una clave desconocida deja el tema azul.</summary>
        public static void Aplicar(string tema)
        {
            Color p, o, a;
            switch (tema)
            {
                case "verde": p = Color.FromArgb(36, 130, 80); o = Color.FromArgb(22, 80, 50); a = Color.FromArgb(20, 150, 140); break;
                case "morado": p = Color.FromArgb(111, 66, 193); o = Color.FromArgb(70, 40, 125); a = Color.FromArgb(160, 90, 200); break;
                case "grafito": p = Color.FromArgb(73, 80, 87); o = Color.FromArgb(40, 44, 48); a = Color.FromArgb(0, 123, 160); break;
                default: p = Color.FromArgb(0, 102, 204); o = Color.FromArgb(0, 60, 130); a = Color.FromArgb(23, 162, 184); break;
            }
            Primario = p; PrimarioOscuro = o; Acento = a; Sidebar = o; Header = o;
            AppIcon = CrearIcono();
        }

        public static string Money(decimal v) => (v < 0 ? "-" : "") + Moneda + Math.Abs(v).ToString("N2");

        /// <summary>Botón plano del color dado (Primario si es null) con texto blanco.</summary>
        public static void EstiloBoton(Button b, Color? color = null)
        {
            b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0;
            b.BackColor = color ?? Primario; b.ForeColor = Color.White;
            b.Font = new Font(FuenteBase, FontStyle.Bold); b.Height = 40; b.Cursor = Cursors.Hand;
        }

        public static void EstiloBotonSidebar(Button b)
        {
            b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0;
            b.BackColor = Sidebar; b.ForeColor = Color.White; b.Font = FuenteBase;
            b.TextAlign = ContentAlignment.MiddleLeft; b.Padding = new Padding(16, 0, 0, 0); b.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Solo lectura, una fila a la vez y sin ordenar por columna: los formularios toman el índice de
        /// la fila como índice de su lista.
        /// </summary>
        public static void EstiloGrid(DataGridView g)
        {
            g.ReadOnly = true; g.AllowUserToAddRows = false; g.AllowUserToDeleteRows = false; g.AllowUserToResizeRows = false;
            g.SelectionMode = DataGridViewSelectionMode.FullRowSelect; g.MultiSelect = false; g.RowHeadersVisible = false;
            g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            g.BackgroundColor = Color.White; g.BorderStyle = BorderStyle.None; g.Font = FuenteBase;
            g.EnableHeadersVisualStyles = false; g.ColumnHeadersHeight = 34; g.RowTemplate.Height = 30;
            g.ColumnHeadersDefaultCellStyle.BackColor = Header; g.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            g.ColumnHeadersDefaultCellStyle.Font = new Font(FuenteBase, FontStyle.Bold);
            g.DefaultCellStyle.SelectionBackColor = Acento; g.DefaultCellStyle.SelectionForeColor = Color.White;
            g.ColumnAdded += (s, e) => e.Column.SortMode = DataGridViewColumnSortMode.NotSortable;
        }

        // Icono sencillo: una "A" blanca sobre un círculo del color primario. Sin icono si no se puede dibujar.
        private static Icon CrearIcono()
        {
            try
            {
                using (var bmp = new Bitmap(32, 32))
                {
                    using (var g = Graphics.FromImage(bmp))
                    using (var f = new Font("Segoe UI", 16f, FontStyle.Bold, GraphicsUnit.Pixel))
                    using (var br = new SolidBrush(Primario))
                    {
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        g.FillEllipse(br, 1, 1, 30, 30);
                        g.DrawString("A", f, Brushes.White, new RectangleF(0, 0, 32, 32), new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
                    }
                    return Icon.FromHandle(bmp.GetHicon());
                }
            }
            catch (Exception) { return null; }
        }
    }
}
