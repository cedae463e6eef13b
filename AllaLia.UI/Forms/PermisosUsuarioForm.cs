/*
 * Shows one user's permissions, each with what the role grants, the user's own override and the
 * resulting effective value. The selected row can be set to grant, deny or inherit from the role.
 * The permission catalog and the role's permissions are loaded once in the constructor, while
 * overrides are reread on every refresh. Each button writes the override immediately, audits it
 * and reloads the grid.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using AllaLia.Core.Models;

namespace AllaLia.UI.Forms
{
    /// <summary>
    /// Permisos de un usuario: lo que da su rol y, por permiso, un ajuste propio (conceder, negar o
    /// heredar del rol). Cada cambio se guarda al momento.
    /// </summary>
    public class PermisosUsuarioForm : Form
    {
        private readonly AppServices _s;
        private readonly Usuario _u;
        private readonly DataGridView _grid;
        private readonly List<Permiso> _datos;
        /// <summary>
        /// Permission keys the user's role grants, matched against each Permiso.Clave.
        /// </summary>
        private readonly HashSet<string> _permisosRol;

        public PermisosUsuarioForm(AppServices s, Usuario u)
        {
            _s = s; _u = u; Text = "Permisos de " + u.NombreUsuario; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(860, 560); BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;
            var header = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Header };
            header.Controls.Add(new Label { Text = "  Permisos de " + u.Nombre + " (" + u.RolNombre + ")", ForeColor = Color.White, Font = UiTheme.FuenteTitulo, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });
            var nota = new Label { Dock = DockStyle.Top, Height = 30, Padding = new Padding(10, 6, 0, 0), ForeColor = UiTheme.TextoSuave, Text = "Los cambios valen desde el próximo inicio de sesión del usuario." };
            _grid = new DataGridView { Dock = DockStyle.Fill }; UiTheme.EstiloGrid(_grid);
            _grid.Columns.Add("Clave", "Permiso"); _grid.Columns.Add("Desc", "Descripción"); _grid.Columns.Add("Rol", "Por su rol");
            _grid.Columns.Add("Ajuste", "Ajuste del usuario"); _grid.Columns.Add("Final", "Tiene el permiso");
            _grid.Columns[1].FillWeight = 250;
            var p = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(8) };
            p.Controls.Add(Boton("Conceder", UiTheme.Exito, () => Establecer(true)));
            p.Controls.Add(Boton("Negar", UiTheme.Peligro, () => Establecer(false)));
            p.Controls.Add(Boton("Heredar del rol", UiTheme.Acento, () => Establecer(null)));
            p.Controls.Add(Boton("Cerrar", UiTheme.TextoSuave, Close));
            Controls.Add(_grid); Controls.Add(p); Controls.Add(nota); Controls.Add(header);
            _datos = _s.Usuarios.ListarPermisos();
            _permisosRol = _s.Usuarios.ObtenerPermisosDeRol(u.RolId);
            Cargar();
        }

        private void Cargar()
        {
            // The current row index is kept so the selection stays on the same permission after
            // the grid is rebuilt.
            int fila = _grid.CurrentRow == null ? 0 : _grid.CurrentRow.Index;
            Dictionary<int, bool> ajustes = _s.Usuarios.ObtenerOverrides(_u.Id);
            _grid.Rows.Clear();
            foreach (var x in _datos)
            {
                bool porRol = _permisosRol.Contains(x.Clave), ajuste;
                bool tieneAjuste = ajustes.TryGetValue(x.Id, out ajuste);
                // An override wins over the role, so a permission the role lacks but the user was
                // granted shows No, Concedido, Sí. With no override, the final column equals the
                // role column.
                _grid.Rows.Add(x.Clave, x.Descripcion, porRol ? "Sí" : "No", tieneAjuste ? (ajuste ? "Concedido" : "Negado") : "Hereda", (tieneAjuste ? ajuste : porRol) ? "Sí" : "No");
            }
            if (fila < _grid.Rows.Count) _grid.CurrentCell = _grid.Rows[fila].Cells[0];
        }

        private void Establecer(bool? permitido)
        {
            int i = _grid.CurrentRow == null ? -1 : _grid.CurrentRow.Index;
            // Grid rows are added in the order of _datos, so the row index picks the permission;
            // with no current row nothing changes.
            if (i < 0 || i >= _datos.Count) return;
            var x = _datos[i];
            try
            {
                // null is what Heredar del rol sends, and true or false what Conceder and Negar
                // send.
                _s.Usuarios.EstablecerOverride(_u.Id, x.Id, permitido);
                // Audit failures are ignored so that a saved change still appears in the reloaded
                // grid.
                try { _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "usuario.permisos", "usuarios", _u.Id.ToString(), x.Clave + ": " + (permitido == null ? "hereda del rol" : permitido.Value ? "concedido" : "negado")); } catch (Exception) { }
                Cargar();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private static Button Boton(string t, Color c, Action a) { var b = new Button { Text = t, Width = 170, Margin = new Padding(4) }; UiTheme.EstiloBoton(b, c); b.Height = 42; b.Click += (_, __) => a(); return b; }
    }
}
