/*
 * A maintenance dialog that lists the backup files found in the configured folder and lets the
 * user create a backup, restore the selected one, or clear the business data after typing a
 * confirmation word. Each action calls a shared AppServices service, records an audit entry
 * through Auditar, and reloads the info text and list through Cargar. A successful restore is the
 * exception: it ends the whole process instead of reloading. Cargar fills the list box rows and
 * _respaldos together, so a selected row index is used directly as an index into _respaldos.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using AllaLia.Data;

namespace AllaLia.UI.Forms
{
    /// <summary>Respaldo manual, restauración de un respaldo y restablecimiento al punto inicial.</summary>
    public class RespaldoForm : Form
    {
        /// <summary>
        /// Shared services; this dialog uses their Config, Backup, Mantenimiento, Session and
        /// Auditoria members.
        /// </summary>
        private readonly AppServices _s;
        private readonly Label _info;
        private readonly ListBox _lista;
        /// <summary>
        /// Files shown in _lista, in the same order as its rows. Cargar replaces this list each
        /// time, so Restaurar can map SelectedIndex straight to a file.
        /// </summary>
        private List<FileInfo> _respaldos = new List<FileInfo>();

        public RespaldoForm(AppServices s)
        {
            _s = s; Text = "Respaldo"; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(760, 520); BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;
            var header = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Header };
            header.Controls.Add(new Label { Text = "  Respaldo y mantenimiento", ForeColor = Color.White, Font = UiTheme.FuenteTitulo, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });
            _info = new Label { Dock = DockStyle.Top, Height = 96, Padding = new Padding(12, 8, 12, 0) };
            _lista = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
            var p = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(8) };
            p.Controls.Add(Boton("Respaldar ahora", UiTheme.Primario, Respaldar));
            p.Controls.Add(Boton("Restaurar seleccionado", UiTheme.Acento, Restaurar));
            p.Controls.Add(Boton("Restablecer al punto inicial", UiTheme.Peligro, Restablecer));
            // Docked controls are laid out starting from the last one added. The header takes the
            // top edge first, then _info goes below it, the button row takes the bottom, and the
            // list fills what remains.
            Controls.Add(_lista); Controls.Add(p); Controls.Add(_info); Controls.Add(header);
            // Fills the info text and the list before the form is first shown.
            Cargar();
        }

        /// <summary>
        /// A blank or whitespace-only setting falls back to the default folder. Each action reads
        /// this property again, so a changed setting applies on the next call.
        /// </summary>
        private string Carpeta => string.IsNullOrWhiteSpace(_s.Config.RespaldoCarpeta) ? AppPaths.DefaultBackupsDirectory : _s.Config.RespaldoCarpeta;

        private void Cargar()
        {
            // The empty default means no backup has been recorded yet, and the label shows
            // "ninguno".
            string ultimo = _s.Config.Get("respaldo.ultimo", "");
            // The automatic-backup error line appears only while ErrorRespaldoAutomatico is
            // non-null.
            _info.Text = "Carpeta de respaldos: " + Carpeta + "\nÚltimo respaldo: " + (ultimo.Length == 0 ? "ninguno" : ultimo)
                + (_s.ErrorRespaldoAutomatico == null ? "" : "\n" + _s.ErrorRespaldoAutomatico) + "\nRespaldos en la carpeta (el más reciente primero):";
            _respaldos = _s.Backup.Listar(Carpeta);
            _lista.Items.Clear();
            // The size uses integer division by 1024, so a 1500-byte file shows as 1 KB and
            // anything under 1024 bytes shows as 0 KB.
            foreach (var f in _respaldos) _lista.Items.Add(f.Name + "   (" + f.LastWriteTime.ToString("dd/MM/yyyy HH:mm") + ", " + (f.Length / 1024) + " KB)");
        }

        private void Respaldar()
        {
            try
            {
                string ruta = _s.Backup.CrearRespaldo(Carpeta);
                // Only the date is stored, not the time; Cargar reads this value back as the
                // last-backup text.
                _s.Config.Guardar("respaldo.ultimo", DateTime.Now.ToString("yyyy-MM-dd"));
                Auditar("respaldo.crear", ruta);
                // Reloads before the message box, so the new file is already listed when the user
                // sees the confirmation.
                Cargar();
                MessageBox.Show("Respaldo creado:\n" + ruta, "AllaLia");
            }
            catch (Exception ex) { MessageBox.Show("No se pudo respaldar:\n" + ex.Message, "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void Restaurar()
        {
            int i = _lista.SelectedIndex;
            // Covers both the no-selection case (-1) and an index past the end of the current
            // list.
            if (i < 0 || i >= _respaldos.Count) { MessageBox.Show("Seleccione un respaldo de la lista.", "AllaLia"); return; }
            var f = _respaldos[i];
            if (MessageBox.Show("Los datos actuales se reemplazarán por los del respaldo " + f.Name + ".\nAntes se guarda un respaldo de los datos actuales.\n\n¿Continuar?",
                "Restaurar respaldo", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // On failure the method returns before auditing or exiting, so the application keeps
            // running on its current data.
            try { _s.Backup.Restaurar(f.FullName); }
            catch (Exception ex) { MessageBox.Show("No se pudo restaurar:\n" + ex.Message, "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // Written into the restored data, so it records that the restore happened.
            Auditar("respaldo.restaurar", f.Name);
            MessageBox.Show("Respaldo restaurado. AllaLia se cerrará; vuelva a abrirlo para trabajar con los datos restaurados.", "AllaLia");
            // Ends the process: under Mono, Application.Exit from this dialog leaves the main window's loop running.
            Environment.Exit(0);
        }

        private void Restablecer()
        {
            string texto = PromptForm.Texto(this, "Restablecer al punto inicial",
                "Se borrarán productos, ventas, órdenes, vehículos, clientes, proveedores, caja y auditoría.\nSe conservan usuarios y configuración, y antes se guarda un respaldo.\n\nEscriba RESTABLECER para confirmar:", "", false);
            // A null result means the prompt was cancelled. The text must equal RESTABLECER
            // exactly after trimming, and the comparison is case-sensitive.
            if (texto == null || texto.Trim() != "RESTABLECER") return;
            try
            {
                // The backup is made first, so if it throws, the reset never runs.
                string ruta = _s.Backup.CrearRespaldo(Carpeta);
                _s.Mantenimiento.RestablecerAlPuntoInicial();
                // The drawer sessions were deleted along with the rest.
                _s.Session.CajaActual = null;
                Auditar("mantenimiento.restablecer", "Respaldo previo: " + ruta);
                Cargar();
                MessageBox.Show("Datos restablecidos al punto inicial.\nRespaldo previo: " + ruta, "AllaLia");
            }
            catch (Exception ex) { MessageBox.Show("No se pudo restablecer:\n" + ex.Message, "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        // The operation is already done; an audit failure does not undo it.
        private void Auditar(string accion, string detalle)
        {
            // Needs a logged-in user: a null UsuarioActual throws inside the try, and the audit
            // entry is then silently dropped.
            try { _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, accion, null, null, detalle); } catch (Exception) { }
        }

        /// <summary>
        /// Height is set after EstiloBoton because that method sets its own height of 40.
        /// </summary>
        private static Button Boton(string t, Color c, Action a) { var b = new Button { Text = t, Width = 230, Margin = new Padding(4) }; UiTheme.EstiloBoton(b, c); b.Height = 42; b.Click += (_, __) => a(); return b; }
    }
}
