using System.Windows.Forms;

namespace AllaLia.UI.Forms
{
    public static class PermisoHelper
    {
        /// <summary>
        /// True si el usuario de la sesión tiene el permiso. Si no, un supervisor con ese permiso puede
        /// autorizar la acción con su PIN; la autorización queda en la auditoría a su nombre.
        /// </summary>
        public static bool Asegurar(AppServices s, IWin32Window owner, string permiso, string accion)
        {
            if (s.Session.TienePermiso(permiso)) return true;
            string pin = PromptForm.Password(owner, "Autorización requerida", "No tienes permiso para: " + accion + ".\nPIN de un supervisor para autorizar:");
            if (pin == null) return false;
            if (AutorizarConPin(s, pin, permiso, accion)) return true;
            MessageBox.Show(owner, "PIN incorrecto o sin permiso para: " + accion + ".", "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        /// <summary>True si el PIN es de un usuario activo con el permiso; la autorización queda en la auditoría a su nombre.</summary>
        internal static bool AutorizarConPin(AppServices s, string pin, string permiso, string accion)
        {
            var autorizador = s.Auth.AutorizarConPin(pin, permiso);
            if (autorizador != null) s.Auditoria.Registrar(autorizador.Id, "autorizacion", null, null, permiso + ": " + accion);
            return autorizador != null;
        }
    }
}
