/*
 * Edits a Cliente's name, phone, email and notes, or creates a new one when the caller passes
 * null. The constructor lays out four labeled text boxes from top to bottom, fills them from the
 * record and wires the save button to Guardar. Guardar writes the text back into that same Cliente
 * instance, then calls Crear or Actualizar on the Clientes service and closes with OK. An
 * exception from saving is shown in a message box, and the dialog stays open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AllaLia.Core.Models;

namespace AllaLia.UI.Forms
{
    public class ClienteEditForm : Form
    {
        private readonly AppServices _s;
        private readonly Cliente _c;
        /// <summary>
        /// Set once at construction; it picks Crear or Actualizar when saving.
        /// </summary>
        private readonly bool _esNuevo;
        private TextBox _txtNombre, _txtTel, _txtCorreo, _txtNotas;

        public ClienteEditForm(AppServices s, Cliente cliente)
        {
            _s = s;
            _esNuevo = cliente == null;
            // New records start with Activo true. An existing record is edited in place, so the
            // caller's object gets the typed values as soon as Guardar runs.
            _c = cliente ?? new Cliente { Activo = true };
            Text = _esNuevo ? "Nuevo cliente" : "Editar cliente";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(400, 380);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            // y is the running top coordinate. Campo moves it 62 pixels per field, so the labels
            // sit at 16, 78, 140 and 202, and the last box ends at 252, above the buttons at 320.
            int y = 16;
            _txtNombre = Campo("Nombre *", ref y);
            _txtTel    = Campo("Teléfono", ref y);
            _txtCorreo = Campo("Correo", ref y);
            _txtNotas  = Campo("Notas", ref y);

            var btnGuardar = new Button { Text = "Guardar", Left = 24, Top = 320, Width = 180, Height = 44 };
            // Cancel closes through its DialogResult with no handler, while the save button sets
            // OK itself in Guardar.
            var btnCancelar = new Button { Text = "Cancelar", Left = 216, Top = 320, Width = 160, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnGuardar);
            UiTheme.EstiloBoton(btnCancelar, UiTheme.TextoSuave);
            btnGuardar.Click += delegate { Guardar(); };
            Controls.Add(btnGuardar); Controls.Add(btnCancelar);
            AcceptButton = btnGuardar; CancelButton = btnCancelar;

            _txtNombre.Text = _c.Nombre;
            _txtTel.Text = _c.Telefono;
            _txtCorreo.Text = _c.Correo;
            _txtNotas.Text = _c.Notas;
        }

        /// <summary>
        /// Puts the label at y and the text box 22 pixels below it, then moves y 40 more for the
        /// next field.
        /// </summary>
        private TextBox Campo(string etq, ref int y)
        {
            var lab = new Label { Text = etq, Left = 24, Top = y, Width = 352 };
            y += 22;
            var txt = new TextBox { Left = 24, Top = y, Width = 352, Height = 28 };
            y += 40;
            Controls.Add(lab); Controls.Add(txt);
            return txt;
        }

        private void Guardar()
        {
            try
            {
                _c.Nombre  = _txtNombre.Text;
                _c.Telefono = _txtTel.Text.Trim();
                _c.Correo  = _txtCorreo.Text.Trim();
                _c.Notas   = _txtNotas.Text.Trim();
                if (_esNuevo) _s.Clientes.Crear(_c); else _s.Clientes.Actualizar(_c);
                // Reached only if the service call did not throw, so a caller that sees OK can
                // rely on the save having run.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "AllaLia"); }
        }
    }
}
