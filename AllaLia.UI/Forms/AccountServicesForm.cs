/*
 * Lets the owner verify an e-mail, choose online services and how this branch links to the cloud,
 * then enable them through IAccountServicesFlow. Every button action runs through Ejecutar. It
 * allows one async call at a time, disables all buttons and shows the returned text or the error.
 * It then redraws from flujo.State(). A 500 ms timer polls AccessLinkChannel so a link handed over
 * by the system is confirmed without a click once no call is running. Elecciones merges the
 * on-screen choices into the state's AccountServiceChoices.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using AllaLia.Services;

namespace AllaLia.UI.Forms
{
    /// <summary>
    /// Cuenta del dueño: verifica su correo con el enlace (llega del sistema por AccessLinkChannel o se
    /// pega), elige los servicios y cómo se vincula esta sucursal a la nube, y los activa. Empieza con lo
    /// elegido en el primer inicio (State() ya lo trae). Quienes la abren pasan primerInicio false.
    /// </summary>
    public class AccountServicesForm : Form
    {
        /// <summary>
        /// Index-aligned with the three _modo item texts: the selected index picks the mode string,
        /// and the stored mode picks the initial index.
        /// </summary>
        static readonly string[] Modos = { "new-business", "new-branch", "existing" };
        private readonly IAccountServicesFlow _flujo;
        private readonly AccountServiceChoices _elegido;
        private readonly TextBox _correo, _enlace, _negocio, _sucursal;
        private readonly CheckBox _recuperacion, _informes, _nube, _traspasos;
        private readonly ComboBox _modo, _sucursales;
        private readonly Label _cuenta, _estado;
        private readonly List<Button> _botones = new List<Button>();
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, so its handler can read _ocupado and touch
        /// controls without locking.
        /// </summary>
        private readonly Timer _enlaces = new Timer { Interval = 500 };
        /// <summary>
        /// Branches from the last search, index-aligned with the _sucursales items.
        /// </summary>
        private List<CloudBranch> _datos = new List<CloudBranch>();
        /// <summary>
        /// Set while an Ejecutar call is in flight; both button clicks and the link timer check it.
        /// </summary>
        private bool _ocupado;

        public AccountServicesForm(AppServices s, IAccountServicesFlow flujo, bool primerInicio)
        {
            _flujo = flujo;
            var st = flujo.State();
            _elegido = st.Choices;
            var p = AccessFormLayout.Start(this, "Cuenta y servicios", "Verifica el correo del dueño con el enlace que te enviamos y elige los servicios en línea de esta sucursal.");
            ClientSize = new Size(520, 700);
            _cuenta = OnlineSettingsSections.Nota(p);
            _correo = AccessFormLayout.Field(p, "Correo del dueño", "CorreoDueno");
            _correo.Text = st.Email;
            Boton(p, "Enviar enlace de verificación", "EnviarEnlace", async () =>
                "Enviamos el enlace a " + await _flujo.StartVerificationAsync(_correo.Text) + ". Ábrelo en este equipo o pégalo abajo.");
            _enlace = AccessFormLayout.Field(p, "Enlace del correo (si no se abre solo, pégalo aquí)", "EnlaceConfirmacion");
            _enlace.MaxLength = 512;
            // The field is cleared only after a successful confirmation; on failure the exception
            // skips Clear, so the pasted text stays for correction.
            Boton(p, "Confirmar enlace", "ConfirmarEnlace", async () => { await ConfirmarEnlaceAsync(_flujo, _enlace.Text); _enlace.Clear(); return "Correo verificado. Elige los servicios y actívalos."; });

            OnlineSettingsSections.Nota(p, "Servicios");
            _recuperacion = OnlineSettingsSections.Check(p, "Recuperar la contraseña del administrador por correo", _elegido.Recovery);
            _informes = OnlineSettingsSections.Check(p, "Informes por correo (cortes, diario, semanal y alertas)", _elegido.Reports);
            _nube = OnlineSettingsSections.Check(p, "Respaldo diario en la nube", _elegido.Cloud);
            _traspasos = OnlineSettingsSections.Check(p, "Traspasos entre sucursales (usa la nube)", _elegido.Transfers);

            OnlineSettingsSections.Nota(p, "Cómo vincular esta sucursal a la nube");
            _modo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Name = "ModoSucursal", AccessibleName = "Cómo vincular esta sucursal" };
            _modo.Items.AddRange(new object[] { "Negocio nuevo", "Sucursal nueva de un negocio de la cuenta", "Sucursal ya registrada en la cuenta" });
            AccessFormLayout.Add(p, _modo);
            _negocio = AccessFormLayout.Field(p, "Nombre del negocio nuevo", "NegocioNuevo");
            // A new business keeps its stored name; otherwise the box starts with the configured
            // business name.
            _negocio.Text = _elegido.Mode == "new-business" ? _elegido.Business : s.Config.NegocioNombre;
            _sucursal = AccessFormLayout.Field(p, "Nombre de esta sucursal", "NombreSucursal");
            _sucursal.Text = _elegido.Branch;
            // The lambda uses _sucursales, created a few lines below; this works because it runs
            // only on click, after the constructor has finished.
            Boton(p, "Buscar las sucursales de la cuenta", "BuscarSucursales", async () =>
            {
                _datos = await _flujo.BranchesAsync();
                _sucursales.Items.Clear();
                foreach (var b in _datos) _sucursales.Items.Add(b.Business + " · " + b.Name);
                if (_datos.Count > 0) _sucursales.SelectedIndex = 0;
                return _datos.Count == 0 ? "Tu cuenta aún no tiene sucursales: elige Negocio nuevo." : "Elige el negocio o la sucursal en la lista.";
            });
            _sucursales = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Name = "SucursalesCuenta", AccessibleName = "Sucursales de la cuenta" };
            AccessFormLayout.Add(p, _sucursales);
            // Subscribed before the initial selection, so setting SelectedIndex below already runs
            // Habilitar.
            _modo.SelectedIndexChanged += (a, b) => Habilitar();
            // IndexOf gives -1 for a null or unknown mode, which Math.Max turns into 0,
            // "new-business".
            _modo.SelectedIndex = Math.Max(0, Array.IndexOf(Modos, _elegido.Mode));

            Boton(p, "Activar servicios", "ActivarServicios", async () =>
            {
                // The chosen branch is read from _datos by the list index, or null when nothing is
                // selected.
                await _flujo.EnableAsync(Elecciones(_elegido, _recuperacion.Checked, _informes.Checked, _nube.Checked, _traspasos.Checked, Modos[_modo.SelectedIndex],
                    _sucursales.SelectedIndex < 0 ? null : _datos[_sucursales.SelectedIndex], _negocio.Text, _sucursal.Text));
                return "Servicios activados.";
            });
            _estado = AccessFormLayout.Status(p);
            Mostrar(st);

            // Un enlace que el sistema entregó al programa se confirma solo, una vez.
            _enlaces.Tick += async (a, b) =>
            {
                // The link is cleared before the await so the next tick does not confirm it again;
                // while busy it stays queued for a later tick.
                var link = AccessLinkChannel.Peek;
                if (link == null || _ocupado) return;
                AccessLinkChannel.Clear(link);
                await Ejecutar(async () => { await ConfirmarEnlaceAsync(_flujo, link.Url); return "Correo verificado con el enlace. Elige los servicios y actívalos."; });
            };
            _enlaces.Start();
            // Disposing the timer on close stops further ticks against a closed form.
            FormClosed += (a, b) => _enlaces.Dispose();
        }

        /// <summary>El enlace pegado o llegado del sistema; si no es el de confirmación no llega al servicio.</summary>
        public static Task ConfirmarEnlaceAsync(IAccountServicesFlow flujo, string enlace)
        {
            // A null or blank link becomes "" before parsing; the throw happens before any Task
            // exists, and Ejecutar catches it the same way as a failed call.
            var link = AccessLink.Parse((enlace ?? "").Trim());
            if (link == null) throw new ArgumentException("El enlace no es válido. Cópialo completo, tal como llegó a tu correo.");
            return flujo.ConfirmAsync(link.RequestId, link.Code);
        }

        /// <summary>
        /// Lo elegido en pantalla sobre lo que traía el estado. Con la nube, Business y Branch van según el
        /// modo (ver AccountServiceChoices); sin ella, Branch es el nombre de la sucursal para los informes.
        /// </summary>
        public static AccountServiceChoices Elecciones(AccountServiceChoices c, bool recuperacion, bool informes, bool nube, bool traspasos,
            string modo, CloudBranch elegida, string negocio, string sucursal)
        {
            // Transfers force Cloud on, e.g. nube false with traspasos true still gives Cloud
            // true. The same instance c is changed and returned, so later activations start from
            // the last choices.
            c.Recovery = recuperacion; c.Reports = informes; c.Transfers = traspasos; c.Cloud = nube || traspasos; c.Mode = modo;
            // With the cloud on, "new-business" uses the typed business name, and the other modes
            // use the chosen branch's BusinessId; without the cloud the typed name is always used.
            c.Business = modo == "new-business" || !c.Cloud ? negocio : elegida?.BusinessId;
            // Only "existing" with the cloud stores the chosen branch's Id; every other case
            // stores the typed branch name.
            c.Branch = modo == "existing" && c.Cloud ? elegida?.Id : sucursal;
            return c;
        }

        /// <summary>
        /// Every button made here is added to _botones so Ejecutar can disable it during a call.
        /// </summary>
        private Button Boton(TableLayoutPanel p, string texto, string nombre, Func<Task<string>> accion)
        {
            var b = AccessFormLayout.Button(p, texto, nombre);
            b.Click += async (a, e) => await Ejecutar(accion);
            _botones.Add(b); return b;
        }

        // Una llamada a la vez, con los botones apagados; el error queda en el estado.
        private async Task Ejecutar(Func<Task<string>> accion)
        {
            // Also stops the link timer from starting a second call mid-flight.
            if (_ocupado) return;
            _ocupado = true; _botones.ForEach(b => b.Enabled = false); _estado.Text = "Espera un momento…";
            // The outcome text replaces the waiting message; afterwards the state is redrawn only
            // if the form still exists, since it may have closed during the await.
            try { _estado.Text = await accion(); }
            catch (Exception ex) { _estado.Text = ex.Message; }
            finally { _ocupado = false; _botones.ForEach(b => b.Enabled = true); if (!IsDisposed) Mostrar(_flujo.State()); }
        }

        private void Mostrar(AccountServicesState st)
        {
            // n is null when the branch has no cloud link.
            var n = st.Cloud?.Branch;
            _cuenta.Text = (st.VerifiedMask == null ? "Aún no hay un correo del dueño verificado." : "Correo verificado: " + st.VerifiedMask + ".")
                + (st.Verified ? " Confirmado en esta sesión: ya puedes activar servicios." : "")
                + "\n" + (n == null ? "Esta sucursal no está vinculada a la nube." : "Vinculada a " + n.Business + " · " + n.Name + ".")
                + (st.Recovery ? "\nRecuperación por correo activada." : "") + (st.Reports ? "\nInformes por correo activados." : "");
            // Once linked, the mode can no longer be changed.
            _modo.Enabled = n == null;
            Habilitar();
        }

        // Con la sucursal ya vinculada el modo no cuenta.
        private void Habilitar()
        {
            // Index 0, new business, uses the typed business name; the other modes pick from the
            // account's branch list.
            _negocio.Enabled = _modo.Enabled && _modo.SelectedIndex == 0;
            _sucursales.Enabled = _modo.Enabled && _modo.SelectedIndex != 0;
        }
    }
}
