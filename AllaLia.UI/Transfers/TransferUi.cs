using System.Drawing;
using System.Windows.Forms;
using AllaLia.UI.Forms;

namespace AllaLia.UI.Transfers
{
    /// <summary>Piezas de diseño de las pantallas de sucursales y de la caja vinculada.</summary>
    public static class TransferUi
    {
        /// <summary>Diálogo fijo, centrado en su dueño, con el tema de la aplicación.</summary>
        public static void Setup(Form form, string title, int width, int height)
        {
            form.Text = title; form.Icon = UiTheme.AppIcon; form.StartPosition = FormStartPosition.CenterParent;
            form.FormBorderStyle = FormBorderStyle.FixedDialog; form.MaximizeBox = false; form.MinimizeBox = false;
            form.ClientSize = new Size(width, height); form.BackColor = UiTheme.Panel; form.Font = UiTheme.FuenteBase;
        }

        /// <summary>Texto que crece con su contenido y se parte a 780 px.</summary>
        public static Label Copy(string text, float size, bool bold) => new Label
        {
            Text = text, AutoSize = true, MaximumSize = new Size(780, 0), ForeColor = UiTheme.Texto,
            Font = new Font(UiTheme.FuenteBase.FontFamily, size, bold ? FontStyle.Bold : FontStyle.Regular),
            Margin = new Padding(3, 8, 3, 3)
        };

        /// <summary>Fila de controles de izquierda a derecha, del alto de su contenido.</summary>
        public static FlowLayoutPanel Row() => new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.LeftToRight,
            Margin = new Padding(0, 4, 0, 4)
        };

        /// <summary>Botón del color primario; name sirve para encontrarlo en pruebas y accesibilidad.</summary>
        public static Button Action(string text, string name, System.Action onClick, int width)
        {
            var b = new Button { Text = text, Name = name, AccessibleName = text, Width = width, Margin = new Padding(3, 4, 3, 4) };
            UiTheme.EstiloBoton(b);
            b.Click += (s, e) => onClick();
            return b;
        }
    }
}
