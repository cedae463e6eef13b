/*
 * Shows the cash cut for the session's open register. The totals are computed once in the
 * constructor and laid out as label rows, and the typed counted cash is compared live against the
 * expected cash. Cerrar validates the count again, asks for confirmation, has the cash service
 * record the cut, writes an audit entry and closes with OK. An exception leaves the form open with
 * a warning. The _corte snapshot is not recalculated while the form is open.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using AllaLia.Core.Models;

namespace AllaLia.UI.Forms
{
    /// <summary>
    /// Corte de la caja abierta de la sesión: totales del turno, efectivo contado y diferencia.
    /// "Cerrar caja" guarda el corte, cierra la sesión de caja y devuelve OK.
    /// </summary>
    public class CorteCajaForm : Form
    {
        private readonly AppServices _s;
        /// <summary>
        /// This snapshot supplies every figure shown and the CajaSesionId later passed to
        /// RealizarCorte.
        /// </summary>
        private readonly CorteCaja _corte;
        private TextBox _contado, _notas;
        private Label _lblDiferencia;

        public CorteCajaForm(AppServices s)
        {
            // Session.CajaActual is read without a null check, so the form may only be opened
            // while a register is open.
            _s = s; _corte = s.Caja.CalcularCorte(s.Session.CajaActual.Id);
            Text = "Corte de caja"; Icon = UiTheme.AppIcon; StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(440, 640); BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            var header = new Label { Text = "  Corte de caja · " + _s.Session.UsuarioActual.Nombre, Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Header, ForeColor = Color.White, Font = UiTheme.FuenteTitulo, TextAlign = ContentAlignment.MiddleLeft };
            Controls.Add(header);
            // y is the running top coordinate; each Fila adds 28, so the first row sits at 64 and
            // the second at 92.
            int y = 64;
            // DateTime.MinValue is treated as having no opening date and is shown blank.
            Fila("Apertura", _corte.FechaApertura == DateTime.MinValue ? "" : _corte.FechaApertura.ToString("dd/MM/yyyy HH:mm"), ref y);
            Fila("Fondo inicial", UiTheme.Money(_corte.MontoInicial), ref y);
            Fila("Ventas (" + _corte.NumeroVentas + ")", UiTheme.Money(_corte.TotalVentas), ref y);
            Fila("   Efectivo", UiTheme.Money(_corte.TotalEfectivo), ref y);
            Fila("   Tarjeta", UiTheme.Money(_corte.TotalTarjeta), ref y);
            Fila("   Transferencia", UiTheme.Money(_corte.TotalTransferencia), ref y);
            Fila("Entradas de efectivo", UiTheme.Money(_corte.TotalEntradas), ref y);
            // The minus is only text placed before the formatted amount.
            Fila("Retiros de efectivo", "-" + UiTheme.Money(_corte.TotalSalidas), ref y);
            Fila("Devoluciones en efectivo", "-" + UiTheme.Money(_corte.TotalDevoluciones), ref y);
            y += 6;
            // After nine rows y is 316; the 6-pixel gap puts this bold row at 322 and leaves y at
            // 350.
            Fila("EFECTIVO ESPERADO", UiTheme.Money(_corte.EfectivoEsperado), ref y, true);

            // At this point y is 360, so the count box sits at 360, the difference label at 404
            // and the notes box at 466; the buttons stay fixed at 578.
            y += 10;
            Controls.Add(new Label { Text = "Efectivo contado", Left = 20, Top = y + 6, Width = 180 });
            _contado = new TextBox { Left = 220, Top = y, Width = 200, Font = UiTheme.FuenteGrande };
            _contado.TextChanged += (a, b) => MostrarDiferencia();
            y += 44;
            _lblDiferencia = new Label { Left = 20, Top = y, Width = 400, Height = 30, Font = UiTheme.FuenteGrande };
            y += 38;
            Controls.Add(new Label { Text = "Notas", Left = 20, Top = y, Width = 400 });
            _notas = new TextBox { Left = 20, Top = y + 24, Width = 400 };

            var ok = new Button { Text = "Cerrar caja", Left = 20, Top = 578, Width = 220, Height = 46 };
            var cancel = new Button { Text = "Cancelar", Left = 290, Top = 578, Width = 130, Height = 46, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(ok, UiTheme.Peligro); UiTheme.EstiloBoton(cancel, UiTheme.TextoSuave); ok.Click += (a, b) => Cerrar();
            Controls.AddRange(new Control[] { _contado, _lblDiferencia, _notas, ok, cancel });
            CancelButton = cancel;
            Shown += (a, b) => _contado.Focus();
            // Running it once here shows the prompt text before anything has been typed.
            MostrarDiferencia();
        }

        private void Fila(string texto, string valor, ref int y, bool resaltar = false)
        {
            // resaltar makes both the caption and the value use a bold copy of the base font.
            var f = resaltar ? new Font(UiTheme.FuenteBase, FontStyle.Bold) : UiTheme.FuenteBase;
            Controls.Add(new Label { Text = texto, Left = 20, Top = y, Width = 220, Font = f });
            Controls.Add(new Label { Text = valor, Left = 240, Top = y, Width = 180, Font = f, TextAlign = ContentAlignment.TopRight });
            y += 28;
        }

        private bool LeerContado(out decimal contado)
        {
            // Every "$" is removed and the text trimmed, then parsed with the current culture's
            // number format, where grouping separators and a sign are allowed. Negative values are
            // rejected, so "-5" fails. Under comma grouping with a dot decimal, "$1,250.50" gives
            // 1250.50.
            return decimal.TryParse(_contado.Text.Replace("$", "").Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out contado) && contado >= 0;
        }

        private void MostrarDiferencia()
        {
            decimal contado;
            // Empty, unparsable or negative input clears the result and shows a prompt in the soft
            // colour.
            if (!LeerContado(out contado)) { _lblDiferencia.Text = "Capture el efectivo contado"; _lblDiferencia.ForeColor = UiTheme.TextoSuave; return; }
            // Negativa = faltante, positiva = sobrante (como CajaService.RealizarCorte).
            decimal dif = contado - _corte.EfectivoEsperado;
            // With 1,000 expected and 950 counted, dif is -50 and the label reads "Faltante: "
            // plus 50 formatted; with 1,000 counted it reads "Sin diferencia".
            _lblDiferencia.Text = dif == 0 ? "Sin diferencia" : (dif < 0 ? "Faltante: " : "Sobrante: ") + UiTheme.Money(Math.Abs(dif));
            // A zero difference uses the success colour, a shortage the danger colour and a
            // surplus the warning colour.
            _lblDiferencia.ForeColor = dif == 0 ? UiTheme.Exito : (dif < 0 ? UiTheme.Peligro : UiTheme.Advertencia);
        }

        private void Cerrar()
        {
            decimal contado;
            // The count is checked again here because the difference label only reports and does
            // not disable the button.
            if (!LeerContado(out contado)) { MessageBox.Show("Capture el efectivo contado.", "AllaLia"); return; }
            if (MessageBox.Show("¿Cerrar la caja con " + UiTheme.Money(contado) + " contados?", "AllaLia", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                // The same user id is recorded on the cut and on its audit entry.
                int usuarioId = _s.Session.UsuarioActual.Id;
                // The audit text takes the expected amount and the difference from the cut the
                // service returns, not from the preview snapshot.
                var corte = _s.Caja.RealizarCorte(_corte.CajaSesionId, usuarioId, contado, _notas.Text);
                _s.Auditoria.Registrar(usuarioId, "caja.corte", "cortes_caja", corte.Id.ToString(), "Esperado " + UiTheme.Money(corte.EfectivoEsperado) + ", contado " + UiTheme.Money(contado) + ", diferencia " + UiTheme.Money(corte.Diferencia));
                // OK tells the caller that the register was closed.
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }
}
