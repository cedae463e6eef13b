using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace AllaLia.UI.Forms
{
    /// <summary>Pregunta breve de un valor: texto, número o contraseña. Cancelar devuelve null.</summary>
    public class PromptForm : Form
    {
        private readonly TextBox _txt;

        private PromptForm(string titulo, string mensaje, string valorInicial, bool oculto)
        {
            Text = titulo; Icon = UiTheme.AppIcon;
            StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;
            // The message may carry several lines; its wrapped height in the form's font sets where the box goes.
            var lbl = new Label { Text = mensaje, Left = 20, Top = 18, Width = 380, Font = Font };
            lbl.Height = lbl.GetPreferredSize(new Size(380, 0)).Height;
            _txt = new TextBox { Left = 20, Top = lbl.Bottom + 10, Width = 380, Font = UiTheme.FuenteGrande, Text = valorInicial ?? "", UseSystemPasswordChar = oculto };
            var ok = new Button { Text = "Aceptar", DialogResult = DialogResult.OK, Left = 150, Top = _txt.Bottom + 20, Width = 120 };
            var cancelar = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Left = 280, Top = ok.Top, Width = 120 };
            UiTheme.EstiloBoton(ok); UiTheme.EstiloBoton(cancelar, UiTheme.TextoSuave);
            Controls.Add(lbl); Controls.Add(_txt); Controls.Add(ok); Controls.Add(cancelar);
            AcceptButton = ok; CancelButton = cancelar;
            ClientSize = new Size(420, ok.Bottom + 18);
            Shown += (a, b) => { _txt.Focus(); _txt.SelectAll(); };
        }

        /// <summary>El texto escrito (puede ser ""), o null si se canceló. Con oculto la captura no se ve.</summary>
        public static string Texto(IWin32Window owner, string titulo, string mensaje, string valorInicial = "", bool oculto = false)
        {
            using (var f = new PromptForm(titulo, mensaje, valorInicial, oculto))
                return f.ShowDialog(owner) == DialogResult.OK ? f._txt.Text : null;
        }

        /// <summary>Null si se canceló; "" si se aceptó vacío (por ejemplo, para quitar un PIN).</summary>
        public static string Password(IWin32Window owner, string titulo, string mensaje) => Texto(owner, titulo, mensaje, "", true);

        /// <summary>Número en la cultura actual; vuelve a preguntar mientras no sea válido. Null si se canceló.</summary>
        public static decimal? Numero(IWin32Window owner, string titulo, string mensaje, decimal valorInicial)
        {
            string t = valorInicial.ToString("0.###", CultureInfo.CurrentCulture);
            while ((t = Texto(owner, titulo, mensaje, t)) != null)
            {
                decimal v;
                if (decimal.TryParse(t.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out v)) return v;
                MessageBox.Show(owner, "Escribe un número válido.", "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            return null;
        }
    }
}
