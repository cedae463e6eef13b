/*
 * Builds fixed-size dialog forms as one scrolling, single-column table that the helpers below fill
 * from top to bottom. Start must run first, because it sets up the form, adds the title and help
 * text, and returns the panel that every other helper takes. Each helper creates its control,
 * styles it and passes it to Add. Add places it in the next free row, so controls appear in the
 * order of the calls.
 */
using System.Drawing;
using System.Windows.Forms;
using AllaLia.UI.Controls;

namespace AllaLia.UI.Forms
{
    internal static class AccessFormLayout
    {
        public static TableLayoutPanel Start(Form form, string title, string help)
        {
            form.Text = title + " · AllaLia"; form.Icon = UiTheme.AppIcon; form.StartPosition = FormStartPosition.CenterParent;
            form.FormBorderStyle = FormBorderStyle.FixedDialog; form.MaximizeBox = false; form.MinimizeBox = false;
            form.ClientSize = new Size(520, 620); form.BackColor = Color.White; form.Font = new Font("Segoe UI", 10F);
            form.AutoScaleMode = AutoScaleMode.Dpi;
            // KeyPreview lets the form see Escape before the focused child does, and setting
            // Handled stops the key from reaching that child once the form closes.
            form.KeyPreview = true; form.KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.Handled = true; form.Close(); } };
            var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(30, 24, 30, 24) };
            // The inner table is docked to the top and auto-sized, so it grows by one row per
            // control, and the outer panel shows a scrollbar once the rows are taller than the
            // client area.
            var panel = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Padding = Padding.Empty };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F)); scroll.Controls.Add(panel); form.Controls.Add(scroll);
            Add(panel, new Label { Text = title, AutoSize = true, Font = new Font("Segoe UI", 20F, FontStyle.Bold), ForeColor = AccessStyle.Ink, Margin = new Padding(0, 0, 0, 12) });
            // A maximum width of 448 makes the help text wrap inside the 460 pixels left between
            // the 30-pixel side paddings of the scroll panel.
            Add(panel, new Label { Text = help, AutoSize = true, MaximumSize = new Size(448, 0), ForeColor = UiTheme.TextoSuave, Margin = new Padding(0, 0, 0, 18) });
            return panel;
        }
        /// <summary>
        /// RowCount++ is a post-increment, so the first control goes into row 0 and leaves RowCount
        /// at 1. Left and right anchors stretch each control across the single column.
        /// </summary>
        public static void Add(TableLayoutPanel p, Control control) { control.Anchor = AnchorStyles.Left | AnchorStyles.Right; p.Controls.Add(control, 0, p.RowCount++); }
        public static TextBox Field(TableLayoutPanel p, string label, string name, bool secret = false)
        {
            Add(p, new Label { Text = label, AutoSize = true, Margin = new Padding(0, 7, 0, 5), ForeColor = UiTheme.Texto });
            // The Name and AccessibleName come from the caller. MaxLength is 256 for secret fields
            // and 254 for the others.
            var box = new TextBox { Name = name, AccessibleName = label, Font = new Font("Segoe UI", 12F), UseSystemPasswordChar = secret, Margin = new Padding(0, 0, 0, 6), MaxLength = secret ? 256 : 254 };
            Add(p, box); return box;
        }
        public static Button Button(TableLayoutPanel p, string text, string name)
        {
            var btn = new Button { Text = text, Name = name, AccessibleName = text, Height = 42, Margin = new Padding(0, 12, 0, 4) }; UiTheme.EstiloBoton(btn, Color.FromArgb(36, 100, 60)); Add(p, btn); return btn;
        }
        public static Label Status(TableLayoutPanel p)
        {
            var label = new Label { Name = "EstadoRecuperacion", AutoSize = true, MaximumSize = new Size(448, 0), ForeColor = UiTheme.TextoSuave, Margin = new Padding(0, 12, 0, 6), AccessibleName = "Estado de la recuperación" };
            Add(p, label); return label;
        }
        public static LinkLabel Link(TableLayoutPanel p, string text) { var l = new LinkLabel { Text = text, AutoSize = true, LinkColor = Color.FromArgb(36, 100, 60), Margin = new Padding(0, 12, 0, 5) }; Add(p, l); return l; }
        /// <summary>
        /// The boxes are captured when the checkbox is built, so they must exist before this call.
        /// Ticking the box shows their text in plain characters, and clearing it masks them again.
        /// </summary>
        public static void ShowPassword(TableLayoutPanel p, params TextBox[] boxes)
        {
            var show = new CheckBox { Text = "Mostrar contraseña", AutoSize = true, Margin = new Padding(0, 8, 0, 0) };
            show.CheckedChanged += (s, e) => { foreach (var box in boxes) box.UseSystemPasswordChar = !show.Checked; };
            Add(p, show);
        }
    }
}
