/*
 * Shows a status summary of the owner account, cloud backup and e-mail reports, and optionally
 * editors for report preferences. The constructor lays out the controls; only when seccion is
 * "informes" does it create the checkboxes and hour box from the current settings and wire
 * Guardar, which writes them back. Mostrar refreshes the three status labels from
 * OnlineSettingsSections.Estado at start, after the account dialog closes and after a save.
 */
using System;
using System.Windows.Forms;
using AllaLia.Services;

namespace AllaLia.UI.Forms
{
    /// <summary>
    /// Cuenta y nube: estado de la cuenta del dueño, del respaldo en la nube y de los informes por
    /// correo. Con la sección "informes", también sus preferencias (qué se envía y a qué hora).
    /// </summary>
    public class AccountCloudForm : Form
    {
        private readonly AppServices _s;
        private readonly Label _cuenta, _nube, _informes, _estado;
        private readonly CheckBox _activos, _cortes, _diario, _semanal, _alertas;
        private readonly NumericUpDown _hora;

        /// <summary>seccion null o "informes". Quienes la abren pasan flujo null: se usa el de AppServices.</summary>
        public AccountCloudForm(AppServices s, IAccountServicesFlow flujo, string seccion)
        {
            _s = s;
            var p = AccessFormLayout.Start(this, "Cuenta y nube", "Estado de la cuenta del dueño, del respaldo en la nube y de los informes por correo de esta sucursal.");
            _cuenta = OnlineSettingsSections.Nota(p); _nube = OnlineSettingsSections.Nota(p); _informes = OnlineSettingsSections.Nota(p);
            AccessFormLayout.Button(p, "Cuenta y servicios…", "AbrirCuentaServicios").Click += (a, b) =>
            {
                // The dialog is modal, so Mostrar runs only after it closes and picks up whatever
                // it changed.
                using (var f = new AccountServicesForm(_s, _s.CuentaCompartida, false)) f.ShowDialog(this);
                Mostrar();
            };
            // Outside "informes" the preference controls stay null, and Guardar is only reachable
            // from the button created here.
            if (seccion == "informes")
            {
                var c = s.Informes.Settings();
                OnlineSettingsSections.Nota(p, "Informes por correo");
                _activos = OnlineSettingsSections.Check(p, "Enviar informes automáticos", c.Enabled);
                _cortes = OnlineSettingsSections.Check(p, "Cada corte de caja", c.Cuts);
                _diario = OnlineSettingsSections.Check(p, "Resumen diario", c.Daily);
                _semanal = OnlineSettingsSections.Check(p, "Resumen semanal", c.Weekly);
                _alertas = OnlineSettingsSections.Check(p, "Alertas de existencias", c.Alerts);
                OnlineSettingsSections.Nota(p, "Hora de envío (0 a 23)");
                // The stored hour is clamped because setting Value outside Minimum..Maximum
                // throws; e.g. a stored 25 shows as 23.
                _hora = new NumericUpDown { Minimum = 0, Maximum = 23, Value = Math.Max(0, Math.Min(23, c.Hour)), Name = "HoraInformes", AccessibleName = "Hora de envío" };
                AccessFormLayout.Add(p, _hora);
                AccessFormLayout.Button(p, "Guardar preferencias", "GuardarInformes").Click += (a, b) => Guardar();
            }
            _estado = AccessFormLayout.Status(p);
            Mostrar();
        }

        private void Guardar()
        {
            try
            {
                // Reloads the current settings and overwrites only the six edited fields, so any
                // other settings fields keep their values.
                var c = _s.Informes.Settings();
                c.Enabled = _activos.Checked; c.Cuts = _cortes.Checked; c.Daily = _diario.Checked; c.Weekly = _semanal.Checked; c.Alerts = _alertas.Checked; c.Hour = (int)_hora.Value;
                _s.Informes.Save(c);
                _estado.Text = "Preferencias guardadas.";
                Mostrar();
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException) { _estado.Text = ex.Message; }
        }

        private void Mostrar()
        {
            // Entries 0, 1 and 2 feed the account, cloud and reports labels in that order.
            var l = OnlineSettingsSections.Estado(_s);
            _cuenta.Text = l[0]; _nube.Text = l[1]; _informes.Text = l[2];
        }
    }
}
