/*
 * Collects how a known total is paid, split across cash, card and transfer boxes, and returns the
 * split to the caller as the dialog result. Every edit in a box, and every quick-cash click, runs
 * Recalcular. It parses the three amounts, shows the amount paid and the change or shortfall, and
 * enables Aceptar only when the split settles the total. Aceptar repeats those checks, fills Pagos
 * and EfectivoRecibido, and closes with OK. Callers should read those properties only after OK,
 * because Pagos stays null otherwise.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using AllaLia.Core.Enums;
using AllaLia.Core.Dtos;

namespace AllaLia.UI.Forms
{
    // Cobro con pagos mixtos: efectivo + tarjeta + transferencia.
    public class CobroForm : Form
    {
        /// <summary>
        /// Null until Aceptar succeeds. It then holds one entry per method with a positive amount,
        /// in cash, card, transfer order, so a zero total left blank yields an empty list.
        /// </summary>
        public List<PagoInput> Pagos { get; private set; }
        /// <summary>
        /// The full cash tendered, change included: a total of 350 paid with 500 in cash gives 500
        /// here, and the cash entry in Pagos is 500 too.
        /// </summary>
        public decimal EfectivoRecibido { get; private set; }

        private readonly decimal _total;
        private TextBox _txtEfectivo, _txtTarjeta, _txtTransfer;
        private Label _lblPagado, _lblCambio;
        private Button _btnAceptar;

        public CobroForm(decimal total)
        {
            _total = total;
            ConstruirUi();
            // Runs once after every control exists, so the labels and the Aceptar state already
            // match the empty boxes when the dialog opens.
            Recalcular();
        }

        private void ConstruirUi()
        {
            Text = "Cobro";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(440, 548); BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            var lbl = new Label { Text = "TOTAL A PAGAR", Left = 20, Top = 16, Width = 400, Font = new Font("Segoe UI", 11, FontStyle.Bold) };
            var lblTotal = new Label { Text = UiTheme.Money(_total), Left = 20, Top = 38, Width = 400, Height = 56, Font = UiTheme.FuenteTotal, ForeColor = UiTheme.Exito };

            _txtEfectivo = Campo("Efectivo", 108);
            _txtTarjeta = Campo("Tarjeta", 158);
            _txtTransfer = Campo("Transferencia", 208);

            var rapidos = new FlowLayoutPanel { Left = 150, Top = 270, Width = 270, Height = 40 };
            AgregarRapido(rapidos, "Exacto", () => SetEfectivo(_total), 58);
            // Each loop pass gets its own copy of a, so each button adds its own amount (50, 100,
            // 200 or 500) rather than the last one.
            foreach (var a in new[] { 50m, 100m, 200m, 500m })
                AgregarRapido(rapidos, "+" + a.ToString("0"), () => SumarEfectivo(a), 48);

            _lblPagado = new Label { Left = 20, Top = 332, Width = 400, Height = 26, Font = UiTheme.FuenteGrande };
            _lblCambio = new Label { Left = 20, Top = 362, Width = 400, Height = 40, Font = new Font("Segoe UI", 18, FontStyle.Bold), ForeColor = UiTheme.Exito };

            _btnAceptar = new Button { Text = "Aceptar (Enter)", Left = 20, Top = 446, Width = 250, Height = 54 };
            var btnCanc = new Button { Text = "Cancelar", Left = 286, Top = 446, Width = 134, Height = 54, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(_btnAceptar, null);
            UiTheme.EstiloBoton(btnCanc, UiTheme.TextoSuave);
            _btnAceptar.Click += (s, e) => Aceptar();

            Controls.Add(lbl); Controls.Add(lblTotal); Controls.Add(rapidos);
            Controls.Add(_lblPagado); Controls.Add(_lblCambio);
            Controls.Add(_btnAceptar); Controls.Add(btnCanc);

            // Enter clicks Aceptar and Escape clicks Cancelar. Cancelar closes through its
            // DialogResult, so Pagos and EfectivoRecibido stay unset.
            AcceptButton = _btnAceptar;
            CancelButton = btnCanc;
            // Puts the cursor in the cash box with its text selected, so the first keystrokes
            // replace whatever is there.
            Shown += (s, e) => { _txtEfectivo.Focus(); _txtEfectivo.SelectAll(); };
        }

        private TextBox Campo(string etiqueta, int top)
        {
            Controls.Add(new Label { Text = etiqueta, Left = 20, Top = top + 4, Width = 120 });
            var txt = new TextBox { Left = 150, Top = top, Width = 270, Height = 30, Font = UiTheme.FuenteGrande, Text = "" };
            // The handler is attached after Text is set to empty, so that first assignment does
            // not run Recalcular while _lblPagado and _btnAceptar are still null.
            txt.TextChanged += (s, e) => Recalcular();
            Controls.Add(txt);
            return txt;
        }

        private void AgregarRapido(FlowLayoutPanel panel, string texto, Action accion, int ancho)
        {
            var b = new Button { Text = texto, Width = ancho, Height = 34, Margin = new Padding(2) };
            UiTheme.EstiloBoton(b, UiTheme.Acento);
            b.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            b.Click += (s, e) => accion();
            panel.Controls.Add(b);
        }

        private void SetEfectivo(decimal v) { _txtEfectivo.Text = v.ToString("0.00", CultureInfo.CurrentCulture); Recalcular(); }
        /// <summary>
        /// Text that cannot be parsed, or a negative amount, counts as 0 here, so +100 on "abc"
        /// writes 100.00. SetEfectivo then writes the sum back with two decimals.
        /// </summary>
        private void SumarEfectivo(decimal v) { decimal a; if (!TryParseMonto(_txtEfectivo.Text, out a)) a = 0; SetEfectivo(a + v); }

        /// <summary>
        /// A blank box counts as a valid 0. Dollar signs and spaces are stripped, then the rest is
        /// parsed with the current culture, so "$ 1,200.50" reads as 1200.50 where comma groups
        /// thousands. Negative amounts return false.
        /// </summary>
        private static bool TryParseMonto(string s, out decimal monto)
        {
            monto = 0m;
            if (string.IsNullOrWhiteSpace(s)) return true;
            s = s.Replace("$", "").Replace(" ", "").Trim();
            return decimal.TryParse(s, NumberStyles.Number, CultureInfo.CurrentCulture, out monto) && monto >= 0m;
        }

        private bool TodoVacio()
        {
            return string.IsNullOrWhiteSpace(_txtEfectivo.Text) && string.IsNullOrWhiteSpace(_txtTarjeta.Text)
                && string.IsNullOrWhiteSpace(_txtTransfer.Text);
        }

        private void Recalcular()
        {
            // All three boxes blank is read as exact payment in cash, as Aceptar also does, and is
            // accepted for any total that is not negative.
            if (TodoVacio())
            {
                _lblPagado.Text = "Pago exacto en efectivo";
                _lblCambio.Text = "Cambio: " + UiTheme.Money(0m);
                _lblCambio.ForeColor = UiTheme.Acento;
                _btnAceptar.Enabled = _total >= 0m;
                return;
            }

            decimal efectivo, tarjeta, transfer;
            if (!TryParseMonto(_txtEfectivo.Text, out efectivo)
                || !TryParseMonto(_txtTarjeta.Text, out tarjeta)
                || !TryParseMonto(_txtTransfer.Text, out transfer))
            {
                _lblPagado.Text = "Revise los importes capturados";
                _lblCambio.Text = "Use números válidos y no negativos";
                _lblCambio.ForeColor = UiTheme.Peligro;
                _btnAceptar.Enabled = false;
                return;
            }

            // Change comes only from cash left over after card and transfer. For total 350, card
            // 100 and cash 500, cambio = 500 - 250 = 250. With cash 200 it is -50, shown as
            // "Falta" 50.
            decimal noEfectivo = tarjeta + transfer;
            decimal pagado = efectivo + noEfectivo;
            decimal cambio = efectivo - Math.Max(0m, _total - noEfectivo);

            _lblPagado.Text = "Pagado: " + UiTheme.Money(pagado);

            // Card plus transfer above the total cannot come back as change, so this blocks
            // acceptance whatever the cash. The 0.0001 margin absorbs decimal rounding.
            if (noEfectivo > _total + 0.0001m)
            {
                _lblCambio.Text = "Tarjeta/transferencia excede el total";
                _lblCambio.ForeColor = UiTheme.Peligro;
                _btnAceptar.Enabled = false;
            }
            else
            {
                _lblCambio.Text = cambio >= 0m ? "Cambio: " + UiTheme.Money(cambio) : "Falta: " + UiTheme.Money(-cambio);
                _lblCambio.ForeColor = cambio >= 0m ? UiTheme.Acento : UiTheme.Peligro;
                _btnAceptar.Enabled = pagado + 0.0001m >= _total && _total >= 0m;
            }
        }

        private void Aceptar()
        {
            decimal efectivo, tarjeta, transfer;
            if (!TryParseMonto(_txtEfectivo.Text, out efectivo)
                || !TryParseMonto(_txtTarjeta.Text, out tarjeta)
                || !TryParseMonto(_txtTransfer.Text, out transfer))
            {
                MessageBox.Show("Capture importes numéricos válidos y no negativos.", "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (TodoVacio()) efectivo = _total;   // pago exacto en efectivo

            // Same limits and 0.0001 margin as Recalcular, checked again so the dialog never
            // closes with OK on an invalid split.
            if (tarjeta + transfer > _total + 0.0001m)
            { MessageBox.Show("Los pagos con tarjeta o transferencia no pueden superar el total.", "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (efectivo + tarjeta + transfer + 0.0001m < _total)
            { MessageBox.Show("El pago es menor al total.", "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

            // Methods with a zero amount are left out of the list.
            Pagos = new List<PagoInput>();
            if (efectivo > 0) Pagos.Add(new PagoInput(MetodoPago.Efectivo, efectivo));
            if (tarjeta > 0) Pagos.Add(new PagoInput(MetodoPago.Tarjeta, tarjeta));
            if (transfer > 0) Pagos.Add(new PagoInput(MetodoPago.Transferencia, transfer));

            EfectivoRecibido = efectivo;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
