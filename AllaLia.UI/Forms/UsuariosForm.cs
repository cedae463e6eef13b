/*
 * Two dialogs for managing user accounts. UsuariosForm lists users from the user service in a grid
 * and acts on the selected row: new, edit, activate toggle, password, PIN and permissions.
 * UsuarioEditForm edits one Usuario and writes the typed values straight into the object it
 * receives. It is in create mode when given null, which adds password and PIN fields. Create,
 * edit, password and PIN changes are each followed by an audit entry under the session user's id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using AllaLia.Core.Models;

namespace AllaLia.UI.Forms
{
    public class UsuarioEditForm : Form
    {
        private readonly AppServices _s;
        private readonly Usuario _usuario;
        /// <summary>
        /// True when constructed with null. It decides the title, the window height, whether the
        /// password and PIN fields exist, and whether Guardar creates or updates.
        /// </summary>
        private readonly bool _esNuevo;

        private TextBox _txtNombre, _txtUsuario, _txtPassword, _txtPin;
        private ComboBox _cboRol;

        public UsuarioEditForm(AppServices s, Usuario usuario)
        {
            _s = s;
            _esNuevo = (usuario == null);
            // A new user starts active with RolId 3. Cargar selects that role if the role list
            // contains it, and otherwise selects the first role.
            _usuario = usuario ?? new Usuario { Activo = true, RolId = 3 };
            // ConstruirUi must run first, because Cargar fills the combo and text boxes that it
            // creates.
            ConstruirUi();
            Cargar();
        }

        private void ConstruirUi()
        {
            Text = _esNuevo ? "Nuevo usuario" : "Editar usuario";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            // Height example: the four base controls end at 186 and the buttons sit at 320-56=264.
            // In create mode the PIN box ends at 308 and the buttons sit at 400-56=344.
            ClientSize = new Size(400, _esNuevo ? 400 : 320);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            // y is the running top coordinate. Campo advances it by 60 per field (22 for the
            // label, 38 for the box), and the role block advances it by 62.
            int y = 16;
            _txtNombre = Campo("Nombre completo *", ref y);
            _txtUsuario = Campo("Nombre de usuario *", ref y);

            var lblRol = new Label { Text = "Rol *", Left = 24, Top = y, Width = 352 }; y += 22;
            _cboRol = new ComboBox { Left = 24, Top = y, Width = 352, Height = 28, DropDownStyle = ComboBoxStyle.DropDownList };
            Controls.Add(lblRol); Controls.Add(_cboRol); y += 40;

            if (_esNuevo)
            {
                // These boxes exist only for a new user. In edit mode they stay null, and Guardar
                // reads them only in its create branch. Existing users change password and PIN
                // from the list form.
                _txtPassword = Campo("Contraseña *", ref y); _txtPassword.UseSystemPasswordChar = true;
                _txtPin = Campo("PIN (opcional, para autorizaciones)", ref y); _txtPin.UseSystemPasswordChar = true;
            }

            // Buttons are placed from the bottom, so they follow the height chosen above.
            var btnOk = new Button { Text = "Guardar", Left = 24, Top = ClientSize.Height - 56, Width = 180, Height = 44 };
            var btnNo = new Button { Text = "Cancelar", Left = 216, Top = ClientSize.Height - 56, Width = 160, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnOk); UiTheme.EstiloBoton(btnNo, UiTheme.TextoSuave);
            btnOk.Click += (_, __) => Guardar();
            Controls.Add(btnOk); Controls.Add(btnNo);
            // Enter runs Guardar and Escape closes with Cancel, which needs no handler because of
            // the button's DialogResult.
            AcceptButton = btnOk; CancelButton = btnNo;
        }

        private TextBox Campo(string etiqueta, ref int y)
        {
            var lbl = new Label { Text = etiqueta, Left = 24, Top = y, Width = 352 }; y += 22;
            var t = new TextBox { Left = 24, Top = y, Width = 352, Height = 28 }; y += 38;
            Controls.Add(lbl); Controls.Add(t);
            return t;
        }

        private void Cargar()
        {
            _cboRol.Items.Clear();
            // Each role is wrapped in an ItemRol, so the combo shows the name while the selected
            // item still carries the id.
            foreach (var r in _s.Usuarios.ListarRoles())
                _cboRol.Items.Add(new ItemRol(r.Id, r.Nombre));
            for (int i = 0; i < _cboRol.Items.Count; i++)
                if (((ItemRol)_cboRol.Items[i]).Id == _usuario.RolId) { _cboRol.SelectedIndex = i; break; }
            if (_cboRol.SelectedIndex < 0 && _cboRol.Items.Count > 0) _cboRol.SelectedIndex = 0;

            _txtNombre.Text = _usuario.Nombre;
            _txtUsuario.Text = _usuario.NombreUsuario;
        }

        private void Guardar()
        {
            try
            {
                // The values are copied into _usuario before the service call. In edit mode the
                // caller's object therefore already holds them when the call throws.
                _usuario.Nombre = _txtNombre.Text;
                _usuario.NombreUsuario = _txtUsuario.Text;
                _usuario.RolId = ((ItemRol)_cboRol.SelectedItem).Id;

                if (_esNuevo)
                {
                    // Crear returns the new id, and the audit entry uses it because _usuario.Id is
                    // not read here.
                    int id = _s.Usuarios.Crear(_usuario, _txtPassword.Text, _txtPin.Text);
                    _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "usuario.crear", "usuarios", id.ToString(), _usuario.NombreUsuario);
                }
                else
                {
                    _s.Usuarios.Actualizar(_usuario);
                    _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "usuario.editar", "usuarios", _usuario.Id.ToString(), _usuario.NombreUsuario);
                }
                // OK tells the list form to reload its grid after a new user.
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex)
            {
                // Any service error is shown as a warning and the dialog stays open, so the user
                // can correct the fields and save again.
                MessageBox.Show(ex.Message, "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private class ItemRol
        {
            public int Id { get; private set; }
            public string Nombre { get; private set; }
            public ItemRol(int id, string nombre) { Id = id; Nombre = nombre; }
            /// <summary>
            /// The combo displays items through ToString, which is why this returns the role name.
            /// </summary>
            public override string ToString() { return Nombre; }
        }
    }

    public class UsuariosForm : Form
    {
        private readonly AppServices _s;
        private DataGridView _grid;
        /// <summary>
        /// Row i of _grid always shows _datos[i]; Cargar keeps them aligned by clearing and
        /// refilling both from the same list.
        /// </summary>
        private List<Usuario> _datos = new List<Usuario>();

        public UsuariosForm(AppServices s)
        {
            _s = s;
            Text = "Usuarios"; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(760, 520); BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Nombre", "Nombre", 220, true));
            _grid.Columns.Add(Col("Usuario", "Usuario", 150));
            _grid.Columns.Add(Col("Rol", "Rol", 150));
            _grid.Columns.Add(Col("Activo", "Activo", 90));
            _grid.Columns.Add(Col("Pin", "PIN", 80));
            // RowIndex is -1 for a double-click on the header row, and that case does not open the
            // editor.
            _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Editar(); };

            var botones = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(8) };
            botones.Controls.Add(Boton("Nuevo", UiTheme.Primario, (_, __) => Nuevo(), 110));
            botones.Controls.Add(Boton("Editar", UiTheme.Acento, (_, __) => Editar(), 110));
            botones.Controls.Add(Boton("Activar/Desactivar", UiTheme.TextoSuave, (_, __) => ToggleActivo(), 155));
            botones.Controls.Add(Boton("Contraseña", UiTheme.Acento, (_, __) => CambiarPassword(), 110));
            botones.Controls.Add(Boton("PIN", UiTheme.Acento, (_, __) => CambiarPin(), 110));
            botones.Controls.Add(Boton("Permisos", UiTheme.Acento, (_, __) => EditarPermisos(), 110));

            Controls.Add(_grid); Controls.Add(botones);
            Cargar();
        }

        private Button Boton(string t, System.Drawing.Color c, EventHandler h, int ancho)
        {
            var b = new Button { Text = t, Width = ancho, Height = 42, Margin = new Padding(3) };
            UiTheme.EstiloBoton(b, c); b.Click += h; return b;
        }
        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            return c;
        }

        private void Cargar()
        {
            // The list is replaced and the rows are rebuilt in the same order. Activo and TienePin
            // are shown as "Sí"/"No" text.
            _datos = _s.Usuarios.Listar(true);
            _grid.Rows.Clear();
            foreach (var u in _datos)
                _grid.Rows.Add(u.Nombre, u.NombreUsuario, u.RolNombre, u.Activo ? "Sí" : "No", u.TienePin ? "Sí" : "No");
        }

        /// <summary>
        /// Returns null when there is no current row or its index falls outside _datos. Every
        /// action checks for this and does nothing.
        /// </summary>
        private Usuario Sel()
        {
            if (_grid.CurrentRow == null) return null;
            int i = _grid.CurrentRow.Index;
            return (i < 0 || i >= _datos.Count) ? null : _datos[i];
        }

        private void Nuevo()
        {
            // The grid reloads only when the dialog reports OK, meaning a user was created.
            using (var f = new UsuarioEditForm(_s, null))
                if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }

        private void Editar()
        {
            Usuario u = Sel(); if (u == null) return;
            // Reloads even on cancel: a failed save has already written the typed values into u.
            using (var f = new UsuarioEditForm(_s, u))
                f.ShowDialog(this);
            Cargar();
        }

        private void ToggleActivo()
        {
            Usuario u = Sel(); if (u == null) return;
            // The signed-in user cannot toggle their own account, so no session can deactivate
            // itself.
            if (u.Id == _s.Session.UsuarioActual.Id)
            { MessageBox.Show("No puede desactivar su propio usuario.", "AllaLia"); return; }
            // The toggle sends the opposite of the cached Activo value, then reloads so the grid
            // and _datos reflect the stored state.
            _s.Usuarios.CambiarActivo(u.Id, !u.Activo);
            Cargar();
        }

        private void CambiarPassword()
        {
            Usuario u = Sel(); if (u == null) return;
            string nueva = PromptForm.Password(this, "Cambiar contraseña", "Nueva contraseña para " + u.NombreUsuario + ":");
            // A null result or blank text is treated as a cancel, so a password can never be set
            // to empty here.
            if (string.IsNullOrWhiteSpace(nueva)) return;
            try
            {
                _s.Usuarios.CambiarPassword(u.Id, nueva);
                // The audit call is wrapped separately, so an audit failure does not report an
                // already saved password as failed. The grid is not reloaded because it shows
                // nothing about passwords.
                try { _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "usuario.password", "usuarios", u.Id.ToString(), u.NombreUsuario); } catch { }
                MessageBox.Show("Contraseña actualizada.", "AllaLia");
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
        private void EditarPermisos()
        {
            Usuario u = Sel(); if (u == null) return;
            // The grid is not reloaded afterwards; it has no permission columns.
            using (var f = new PermisosUsuarioForm(_s, u)) f.ShowDialog(this);
        }

        private void CambiarPin()
        {
            Usuario u = Sel(); if (u == null) return;
            string pin = PromptForm.Password(this, "Cambiar PIN", "Nuevo PIN para " + u.NombreUsuario + " (vacío = quitar):");
            // Only null cancels. An empty or all-space entry becomes "" after Trim and is sent to
            // EstablecerPin, matching the prompt's "vacío = quitar".
            if (pin == null) return;
            try
            {
                _s.Usuarios.EstablecerPin(u.Id, pin.Trim());
                try { _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "usuario.pin", "usuarios", u.Id.ToString(), u.NombreUsuario); } catch { }
                // The reload refreshes the PIN column, which shows TienePin.
                Cargar();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }
}
