/*
 * Supplies the program's brand as a plain text label in bold 18-point Segoe UI, centred in the
 * requested size, in the theme's primary colour on a transparent background.
 */
using System.Drawing;
using System.Windows.Forms;
using AllaLia.UI.Forms;

namespace AllaLia.UI.Controls
{
    public static class IntegratedLogo
    {
        /// <summary>Marca del programa como texto, del tamaño pedido.</summary>
        public static Control Create(int width, int height)
        {
            return new Label { Text = "AllaLia", Size = new Size(width, height), TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 18f, FontStyle.Bold), ForeColor = UiTheme.Primario, BackColor = Color.Transparent };
        }
    }
}
