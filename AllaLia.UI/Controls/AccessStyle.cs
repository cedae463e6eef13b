using System.Drawing;

namespace AllaLia.UI.Controls
{
    public static class AccessStyle
    {
        /// <summary>Texto oscuro sobre fondo blanco.</summary>
        public static readonly Color Ink = Color.FromArgb(25, 74, 42);
    }
}
