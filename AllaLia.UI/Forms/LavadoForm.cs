/*
 * Runs the main car-wash point-of-sale window. It builds a header, a collapsible navigation
 * sidebar, an order tray with a filter and counters, an action bar and a status bar, then drives
 * order work through the shared services object. Most actions end in Refrescar, which reloads
 * orders, filters them into _datos and redraws the grid in the same order, and Sel depends on that
 * row-to-list match. The session's open cash register is read when the form is shown and again
 * after opening or closing a register, and charging and quick sales first make sure one is open.
 * Logging out sets CerrarSesionSolicitado before closing, so the caller can tell a logout from a
 * plain close.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AllaLia.Core.Dtos;
using AllaLia.Core.Models;
using AllaLia.Services;
using AllaLia.UI.Controls;

namespace AllaLia.UI.Forms
{
    /// <summary>
    /// Pantalla operativa de AllaLia.
    /// </summary>
    public class LavadoForm : Form
    {
        /// <summary>
        /// Services bundle used throughout: configuration, session (current user and open
        /// register), orders, cash, sales and audit.
        /// </summary>
        private readonly AppServices _s;
        private Panel _sidebar;
        private FlowLayoutPanel _navFlow;
        /// <summary>
        /// Kept so ToggleSidebar can resize and relabel every navigation button; each button's Tag
        /// holds its icon and text separately.
        /// </summary>
        private readonly List<Button> _navButtons = new List<Button>();
        /// <summary>
        /// Starts true to match the 240-pixel sidebar and 220-pixel buttons built in
        /// ConstruirSidebar and Nav.
        /// </summary>
        private bool _sidebarExpandido = true;

        private DataGridView _grid;
        private ComboBox _filtro;
        private Label _lblEspera, _lblProceso, _lblListas, _lblCaja;
        /// <summary>
        /// Backs the grid row for row and in the same order; Sel indexes it by the grid's current
        /// row, so it must only be replaced together with a grid redraw.
        /// </summary>
        private List<OrdenLavado> _datos = new List<OrdenLavado>();

        /// <summary>True cuando el operador pidió cambiar de sesión desde AllaLia.</summary>
        public bool CerrarSesionSolicitado { get; private set; }

        /// <summary>
        /// KeyPreview lets the form receive function keys even while the grid or combo box has
        /// focus, which Atajos depends on. The register lookup and first load wait for Shown
        /// instead of running here.
        /// </summary>
        public LavadoForm(AppServices s)
        {
            _s = s;
            Text = "AllaLia POS";
            Icon = UiTheme.AppIcon;
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(1080, 650);
            BackColor = UiTheme.Fondo;
            Font = UiTheme.FuenteBase;
            KeyPreview = true;
            ConstruirUi();
            Shown += (a, b) => AlMostrar();
            KeyDown += Atajos;
        }

        /// <summary>
        /// Construye la pantalla: encabezado operativo, sidebar, bandeja de órdenes y barra de estado.
        /// </summary>
        private void ConstruirUi()
        {
            // Order matters for docking: WinForms lays out docked controls starting from the last
            // one added. The header and status bar therefore take the full width first, the
            // sidebar fills the left of what remains, and the center panel, added first, fills the
            // rest.
            Controls.Add(ConstruirCentro());
            Controls.Add(ConstruirSidebar());
            Controls.Add(ConstruirBarraEstado());
            Controls.Add(ConstruirHeader());
        }

        private Control ConstruirHeader()
        {
            var h = new Panel { Dock = DockStyle.Top, Height = 66, BackColor = Color.White };
            var titulo = new Label
            {
                Text = "  🚘  " + _s.Config.NegocioNombre,
                Dock = DockStyle.Fill,
                ForeColor = AccessStyle.Ink,
                Font = new Font("Segoe UI", 20, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };
            var usuario = new Label
            {
                Text = _s.Session.UsuarioActual == null ? "" : _s.Session.UsuarioActual.Nombre,
                Dock = DockStyle.Right, Width = 220,
                ForeColor = AccessStyle.Ink, TextAlign = ContentAlignment.MiddleCenter
            };
            var salir = new Button { Text = "Cerrar sesión", Dock = DockStyle.Right, Width = 135 };
            UiTheme.EstiloBoton(salir, UiTheme.PrimarioOscuro);
            salir.Click += (a, b) => CerrarSesion();
            var brand = IntegratedLogo.Create(180, 66); brand.Dock = DockStyle.Left;
            // With the same last-added-first docking, the logo takes the left edge, the user name
            // the right edge, the logout button sits just left of the name, and the title fills
            // the middle.
            h.Controls.Add(titulo); h.Controls.Add(salir); h.Controls.Add(usuario);
            h.Controls.Add(brand);
            return h;
        }

        private Control ConstruirSidebar()
        {
            _sidebar = new Panel { Dock = DockStyle.Left, Width = 240, BackColor = UiTheme.Sidebar };

            var toggle = new Button
            {
                Text = "☰", Dock = DockStyle.Top, Height = 48,
                ForeColor = Color.White, BackColor = UiTheme.Sidebar,
                FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 18)
            };
            toggle.FlatAppearance.BorderSize = 0;
            toggle.Click += (a, b) => ToggleSidebar();

            _navFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, AutoScroll = true, BackColor = UiTheme.Sidebar,
                Padding = new Padding(0)
            };
            // Entries wrapped in AbrirConPermiso check a permission key before their factory runs,
            // so the form is not built when access is denied. Entries that call Abrir directly
            // create their form on click with no check here.
            Nav("💬", "Centro de soporte", () => Abrir(new CentroSoporteForm(_s)));
            Nav("＋", "Nueva orden", NuevaOrden);
            Nav("🚘", "Órdenes de lavado", Refrescar);
            Nav("🧴", "Venta rápida de productos", AbrirVentaProductos);
            Nav("🚗", "Vehículos", () => AbrirConPermiso("lavado.vehiculos", "Vehículos", () => new VehiculosForm(_s)));
            Nav("💦", "Servicios y precios", () => AbrirConPermiso("lavado.servicios", "Servicios", () => new ServiciosLavadoForm(_s)));
            Nav("👥", "Clientes", () => Abrir(new ClientesForm(_s)));
            Nav("💵", "Caja", AbrirCaja);
            Nav("✂", "Corte de caja", AbrirCorte);
            Nav("🕑", "Turnos", () => AbrirConPermiso("caja.corte", "Turnos", () => new TurnosForm(_s)));
            Nav("🔎", "Consultar ticket", () => Abrir(new ConsultarTicketForm(_s)));
            Nav("↩", "Devoluciones", () => Abrir(new DevolucionesForm(_s)));
            Nav("🛒", "Productos de venta", () => AbrirConPermiso("productos.administrar", "Administrar productos de venta", () => new ProductosForm(_s, false)));
            Nav("🧴", "Insumos internos", () => AbrirConPermiso("productos.administrar", "Administrar insumos internos", () => new ProductosForm(_s, true)));
            Nav("🚚", "Proveedores", () => AbrirConPermiso("proveedores.administrar", "Proveedores", () => new ProveedoresForm(_s)));
            Nav("📦", "Compras", () => AbrirConPermiso("compras.administrar", "Compras", () => new ComprasForm(_s)));
            Nav("📊", "Reportes", () => AbrirConPermiso("reportes.ver", "Reportes", () => new ReporteVentasForm(_s)));
            Nav("👤", "Usuarios", () => AbrirConPermiso("usuarios.administrar", "Usuarios", () => new UsuariosForm(_s)));
            Nav("⚙", "Configuración", () => AbrirConPermiso("configuracion.editar", "Configuración", () => new ConfiguracionLavadoForm(_s)));
            Nav("⌂", "Cuenta y sucursales", () => AbrirConPermiso("configuracion.editar", "Cuenta y sucursales", () => new AccountServicesForm(_s, _s.CuentaCompartida, false)));
            // The callback opens the account form as a modal dialog over whichever owner the
            // transfers screen passes, and disposes it when it closes.
            Nav("⌂", "Mis sucursales", () => AbrirConPermiso("traspasos.ver", "Mis sucursales", () =>
                new AllaLia.UI.Transfers.MisSucursalesForm(
                    new AllaLia.UI.Transfers.TransferWorkspaceAdapter(_s),
                    owner => {
                        using (var cuenta = new AccountServicesForm(_s, _s.CuentaCompartida, false))
                        {
                            cuenta.ShowDialog(owner);
                        }
                    },
                    avanzado: false,
                    esQuioscoLector: true)));
            Nav("💾", "Respaldo", () => AbrirConPermiso("respaldo.administrar", "Respaldo", () => new RespaldoForm(_s)));
            Nav("🔒", "Licencia", () => Abrir(new ActivacionForm(new LicenseService())));

            // The toggle is added after the flow panel, so it docks to the top first and the
            // button list fills the space below it.
            _sidebar.Controls.Add(_navFlow);
            _sidebar.Controls.Add(toggle);
            return _sidebar;
        }

        /// <summary>
        /// The Tag stores icon and text apart so ToggleSidebar can rebuild the full label after
        /// collapsing. A width of 220 fits inside the 240-pixel sidebar.
        /// </summary>
        private void Nav(string icono, string texto, Action accion)
        {
            var b = new Button { Tag = new[] { icono, texto }, Text = icono + "   " + texto, Width = 220, Height = 46 };
            UiTheme.EstiloBotonSidebar(b);
            b.Click += (a, e) => accion();
            _navButtons.Add(b);
            _navFlow.Controls.Add(b);
        }

        /// <summary>
        /// Collapsed example: the sidebar is 64 wide, the flow panel has 10 pixels of left padding
        /// and each button is 44 wide, so 10 + 44 = 54 fits. Only the icon part of the Tag is
        /// shown, centered.
        /// </summary>
        private void ToggleSidebar()
        {
            _sidebarExpandido = !_sidebarExpandido;
            _sidebar.Width = _sidebarExpandido ? 240 : 64;
            _navFlow.Padding = _sidebarExpandido ? Padding.Empty : new Padding(10, 0, 0, 0);
            foreach (var b in _navButtons)
            {
                var partes = (string[])b.Tag;
                b.Width = _sidebarExpandido ? 220 : 44;
                b.Text = _sidebarExpandido ? partes[0] + "   " + partes[1] : partes[0];
                b.Padding = _sidebarExpandido ? new Padding(16, 0, 0, 0) : new Padding(0);
                b.TextAlign = _sidebarExpandido ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleCenter;
            }
            // AutoScrollPosition reads back negative offsets but is set with positive ones. For
            // example, scrolled 120 pixels down it reads Y = -120, and writing 120 reapplies the
            // same offset after the buttons resize.
            int posicionActual = -_navFlow.AutoScrollPosition.Y;
            _navFlow.AutoScrollPosition = new Point(0, posicionActual);
        }

        private Control ConstruirCentro()
        {
            var centro = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16), BackColor = UiTheme.Fondo };

            var barra = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, WrapContents = true,
                BackColor = UiTheme.Panel, Padding = new Padding(12)
            };
            barra.Controls.Add(new Label { Text = "Mostrar:", Left = 12, Top = 18, Width = 70 });
            _filtro = new ComboBox { Left = 82, Top = 14, Width = 190, DropDownStyle = ComboBoxStyle.DropDownList };
            // Item order matches the index branches in Refrescar, so reordering items changes
            // which filter each one applies.
            _filtro.Items.AddRange(new object[] { "Órdenes activas", "En espera", "En proceso", "Listas para entregar", "Entregadas hoy", "Todas las de hoy" });
            // Set before the handler is attached. The grid and counter labels do not exist yet at
            // this point, so a Refrescar fired here would fail.
            _filtro.SelectedIndex = 0;
            _filtro.SelectedIndexChanged += (a, b) => Refrescar();
            barra.Controls.Add(_filtro);
            var bRefrescar = new Button { Text = "Actualizar", Left = 285, Top = 10, Width = 130, Height = 38 };
            UiTheme.EstiloBoton(bRefrescar, UiTheme.Acento); bRefrescar.Height = 38;
            bRefrescar.Click += (a, b) => Refrescar();
            barra.Controls.Add(bRefrescar);
            _lblEspera = Contador("Espera: 0", Color.FromArgb(230, 126, 34), 420);
            _lblProceso = Contador("En proceso: 0", UiTheme.Primario, 535);
            _lblListas = Contador("Listos: 0", UiTheme.Exito, 650);
            barra.Controls.Add(_lblEspera); barra.Controls.Add(_lblProceso); barra.Controls.Add(_lblListas);

            // AutoSizeColumnsMode None keeps the fixed widths given to each column; only the
            // vehicle column is created to fill the leftover width.
            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Folio", "Orden", 80));
            _grid.Columns.Add(Col("Hora", "Ingreso", 58));
            _grid.Columns.Add(Col("Estado", "Estado", 92));
            _grid.Columns.Add(Col("Placa", "Placa", 82));
            _grid.Columns.Add(Col("Vehiculo", "Vehículo", 200, true));
            _grid.Columns.Add(Col("Cliente", "Cliente", 98));
            _grid.Columns.Add(Col("Empleado", "Responsable", 92));
            _grid.Columns.Add(Col("Total", "Total", 78));
            // RowIndex is -1 for a header double-click, which is ignored.
            _grid.CellDoubleClick += (a, b) => { if (b.RowIndex >= 0) VerDetalle(); };

            var acciones = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, Height = 112, Padding = new Padding(5),
                BackColor = UiTheme.Panel, WrapContents = true
            };
            acciones.Controls.Add(Boton("＋ Nueva orden", UiTheme.Primario, NuevaOrden, 155));
            acciones.Controls.Add(Boton("🧴 Venta rápida", UiTheme.Primario, AbrirVentaProductos, 175));
            acciones.Controls.Add(Boton("▶ Iniciar", UiTheme.Acento, Iniciar, 130));
            acciones.Controls.Add(Boton("✓ Marcar listo", UiTheme.Exito, MarcarLista, 155));
            acciones.Controls.Add(Boton("$ Cobrar y entregar", Color.FromArgb(20, 145, 85), Cobrar, 190));
            acciones.Controls.Add(Boton("Ver detalle", UiTheme.TextoSuave, VerDetalle, 135));
            acciones.Controls.Add(Boton("Cancelar orden", UiTheme.Peligro, CancelarOrden, 155));

            // Docking again runs from last added: the filter bar takes the top, the action bar the
            // bottom, and the grid fills between them.
            centro.Controls.Add(_grid);
            centro.Controls.Add(acciones);
            centro.Controls.Add(barra);
            return centro;
        }

        private Control ConstruirBarraEstado()
        {
            var barra = new Panel { Dock = DockStyle.Bottom, Height = 38, BackColor = Color.White };
            // Text and color are set on each Refrescar from whether the session has an open
            // register.
            _lblCaja = new Label
            {
                Dock = DockStyle.Left, Width = 300, Padding = new Padding(12, 0, 0, 0),
                TextAlign = ContentAlignment.MiddleLeft
            };
            var pie = new Label
            {
                Dock = DockStyle.Fill, Text = "F2 Nueva orden   ·   F3 Venta rápida   ·   F5 Actualizar   ·   F12 Cobro unificado",
                ForeColor = UiTheme.TextoSuave, TextAlign = ContentAlignment.MiddleCenter
            };
            // The register label is added last, so it docks left first and the shortcut hint fills
            // the rest.
            barra.Controls.Add(pie); barra.Controls.Add(_lblCaja);
            return barra;
        }

        /// <summary>
        /// With no logged-in user the session register is left as it was; otherwise it is replaced
        /// by that user's open register, or whatever the lookup returns when there is none.
        /// </summary>
        private void AlMostrar()
        {
            if (_s.Session.UsuarioActual != null)
                _s.Session.CajaActual = _s.Caja.ObtenerAbiertaDeUsuario(_s.Session.UsuarioActual.Id);
            Refrescar();
        }

        private void Refrescar()
        {
            // Fetches orders from 2000-01-01 up to the last tick of today, so nothing from today
            // is cut off. All filtering below happens in memory on this list.
            var todas = _s.OrdenesLavado.Listar("", new DateTime(2000, 1, 1), DateTime.Today.AddDays(1).AddTicks(-1));
            // The null check covers a call made before the filter combo exists.
            int f = _filtro == null ? 0 : _filtro.SelectedIndex;
            // Filter index 0 shows every active state. Index 4 keeps delivered orders whose entry
            // date is today, so an order entered yesterday and delivered today is left out. The
            // final else handles index 5 and any other value.
            if (f == 0) _datos = todas.Where(x => x.Estado == "espera" || x.Estado == "en_proceso" || x.Estado == "lista").ToList();
            else if (f == 1) _datos = todas.Where(x => x.Estado == "espera").ToList();
            else if (f == 2) _datos = todas.Where(x => x.Estado == "en_proceso").ToList();
            else if (f == 3) _datos = todas.Where(x => x.Estado == "lista").ToList();
            else if (f == 4) _datos = todas.Where(x => x.Estado == "entregada" && x.FechaIngreso.Date == DateTime.Today).ToList();
            else _datos = todas.Where(x => x.FechaIngreso.Date == DateTime.Today).ToList();

            // Clearing and re-adding rows in _datos order keeps each row index equal to its list
            // position.
            _grid.Rows.Clear();
            foreach (var o in _datos)
            {
                int i = _grid.Rows.Add(o.Folio, o.FechaIngreso.ToString("HH:mm"),
                    EstadosOrdenLavado.Nombre(o.Estado), o.VehiculoPlaca, o.VehiculoDescripcion,
                    o.ClienteNombre, o.Empleado, UiTheme.Money(o.Total));
                _grid.Rows[i].DefaultCellStyle.BackColor = ColorEstado(o.Estado);
            }

            // Counters are taken from the whole fetched list, not the filtered one, so they keep
            // the same values whichever filter is chosen.
            _lblEspera.Text = "Espera: " + todas.Count(x => x.Estado == "espera");
            _lblProceso.Text = "En proceso: " + todas.Count(x => x.Estado == "en_proceso");
            _lblListas.Text = "Listos: " + todas.Count(x => x.Estado == "lista");
            _lblCaja.Text = _s.Session.CajaActual == null ? "● CAJA CERRADA" : "● CAJA ABIERTA";
            _lblCaja.ForeColor = _s.Session.CajaActual == null ? UiTheme.Peligro : UiTheme.Exito;
        }

        /// <summary>
        /// Returns null when there is no current row or its index falls outside _datos, for example
        /// when the grid is empty.
        /// </summary>
        private OrdenLavado Sel()
        {
            int i = _grid.CurrentRow == null ? -1 : _grid.CurrentRow.Index;
            if (i < 0 || i >= _datos.Count) return null;
            return _datos[i];
        }

        private void NuevaOrden()
        {
            if (!PermisoHelper.Asegurar(_s, this, "lavado.ordenes", "Crear orden de lavado"))
                return;
            // The list is reloaded only when the dialog returns OK.
            using (var f = new NuevaOrdenLavadoForm(_s))
                if (f.ShowDialog(this) == DialogResult.OK) Refrescar();
        }

        private void Iniciar()
        {
            if (!PermisoHelper.Asegurar(_s, this, "lavado.ordenes", "Iniciar orden")) return;
            EjecutarSeleccion("iniciar", o => _s.OrdenesLavado.Iniciar(o.Id));
        }

        private void MarcarLista()
        {
            if (!PermisoHelper.Asegurar(_s, this, "lavado.ordenes", "Marcar orden lista")) return;
            EjecutarSeleccion("marcar lista", o => _s.OrdenesLavado.MarcarLista(o.Id));
        }

        /// <summary>
        /// The selection is read once here for the confirmation text, and EjecutarSeleccion reads
        /// it again before acting.
        /// </summary>
        private void CancelarOrden()
        {
            if (!PermisoHelper.Asegurar(_s, this, "lavado.ordenes", "Cancelar orden")) return;
            var o = Sel();
            if (o == null) return;
            if (MessageBox.Show("¿Cancelar la orden " + o.Folio + "?", "AllaLia", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;
            EjecutarSeleccion("cancelar", orden => _s.OrdenesLavado.Cancelar(orden.Id));
        }

        /// <summary>
        /// Runs a state change on the selected order and then audits it. The action text becomes
        /// part of the audit key with spaces turned into underscores, so "marcar lista" becomes
        /// "lavado.orden.marcar_lista". Nothing is audited when the call throws.
        /// </summary>
        private void EjecutarSeleccion(string accion, Action<OrdenLavado> ejecutar)
        {
            var orden = Sel();
            if (orden == null) { MessageBox.Show("Seleccione una orden.", "AllaLia"); return; }
            try
            {
                ejecutar(orden);
                // Requires a current user, since its Id is read directly.
                _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "lavado.orden." + accion.Replace(" ", "_"), "ordenes_lavado", orden.Id.ToString(), orden.Folio);
                Refrescar();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning); Refrescar(); }
        }

        /// <summary>Cobro unificado de la orden seleccionada.</summary>
        private void Cobrar()
        {
            // Checks run in order: permission, a selected row, an open register, then a fresh copy
            // of the order in the "lista" state. Only after that is the unified charge dialog
            // shown.
            if (!PermisoHelper.Asegurar(_s, this, "lavado.ordenes", "Cobrar orden de lavado")) return;
            var seleccion = Sel();
            if (seleccion == null) { MessageBox.Show("Seleccione una orden.", "AllaLia"); return; }
            // With no open register the opening dialog is offered, and cancelling it aborts the
            // charge.
            if (_s.Session.CajaActual == null && !AbrirAperturaCaja()) return;
            try
            {
                // The order is re-read from the service rather than taken from the grid row, so a
                // deletion or state change since the last refresh is caught.
                var orden = _s.OrdenesLavado.ObtenerPorId(seleccion.Id);
                if (orden == null) { MessageBox.Show("La orden ya no existe.", "AllaLia"); return; }
                if (orden.Estado != "lista")
                {
                    MessageBox.Show("Marque la orden como LISTA antes de cobrarla.", "AllaLia");
                    return;
                }
                using (var cobro = new CobroOrdenUnificadoForm(_s, orden))
                {
                    if (cobro.ShowDialog(this) != DialogResult.OK) return;
                    // Products and payments entered in the dialog are charged against the current
                    // user and register. The result provides the sale for the ticket and the
                    // change given back.
                    var resultado = _s.OrdenesLavado.Cobrar(orden.Id, cobro.Productos, cobro.Pagos,
                        _s.Session.UsuarioActual.Id, _s.Session.CajaActual.Id);
                    var ticket = _s.Ventas.ConstruirTicket(resultado.Venta, _s.Session.UsuarioActual.Nombre,
                        cobro.EfectivoRecibido, resultado.Cambio);
                    _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "lavado.orden.cobrar",
                        "ordenes_lavado", orden.Id.ToString(), resultado.Venta.Folio);
                    using (var t = new TicketPreviewForm(_s, ticket, "Orden cobrada y entregada"))
                        t.ShowDialog(this);
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            // Reached after a successful charge or a caught exception. The returns inside the try
            // skip it, so a cancelled dialog or a wrong state leaves the grid unchanged.
            Refrescar();
        }

        /// <summary>
        /// Loads the full order with its service lines and shows them one per line with their
        /// prices. Notes are appended only when they are not blank.
        /// </summary>
        private void VerDetalle()
        {
            var o = Sel();
            if (o == null) return;
            var detalle = _s.OrdenesLavado.ObtenerPorId(o.Id);
            if (detalle == null) { MessageBox.Show("La orden ya no existe.", "AllaLia"); return; }
            string servicios = string.Join("\n", detalle.Detalles.Select(d => "• " + d.ServicioNombre + "  " + UiTheme.Money(d.Precio)));
            MessageBox.Show(detalle.Folio + "\n\nVehículo: " + detalle.VehiculoPlaca + " " + detalle.VehiculoDescripcion +
                "\nEstado: " + EstadosOrdenLavado.Nombre(detalle.Estado) + "\nResponsable: " + detalle.Empleado +
                "\n\n" + servicios + "\n\nTOTAL: " + UiTheme.Money(detalle.Total) +
                (string.IsNullOrWhiteSpace(detalle.Observaciones) ? "" : "\n\nNotas: " + detalle.Observaciones),
                "Detalle de orden", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Returns whether a register was opened. On success the session register is re-read, and
        /// the status bar is refreshed either way.
        /// </summary>
        private bool AbrirAperturaCaja()
        {
            using (var f = new AperturaCajaForm(_s))
            {
                bool ok = f.ShowDialog(this) == DialogResult.OK;
                if (ok) _s.Session.CajaActual = _s.Caja.ObtenerAbiertaDeUsuario(_s.Session.UsuarioActual.Id);
                Refrescar();
                return ok;
            }
        }

        private void AbrirVentaProductos()
        {
            if (_s.Session.CajaActual == null && !AbrirAperturaCaja()) return;
            Abrir(new VentaForm(_s));
        }

        /// <summary>
        /// With no open register only the opening dialog is shown; the movement form needs another
        /// click once a register is open.
        /// </summary>
        private void AbrirCaja()
        {
            if (_s.Session.CajaActual == null) { AbrirAperturaCaja(); return; }
            Abrir(new MovimientoCajaForm(_s));
        }

        /// <summary>
        /// The register check comes before the permission check. After the dialog closes, whatever
        /// its result, the session register is re-read so the status bar reflects the state the
        /// cash-up left.
        /// </summary>
        private void AbrirCorte()
        {
            if (_s.Session.CajaActual == null) { MessageBox.Show("No hay caja abierta.", "AllaLia"); return; }
            if (!PermisoHelper.Asegurar(_s, this, "caja.corte", "Corte de caja")) return;
            using (var f = new CorteCajaForm(_s)) f.ShowDialog(this);
            _s.Session.CajaActual = _s.Caja.ObtenerAbiertaDeUsuario(_s.Session.UsuarioActual.Id);
            Refrescar();
        }

        /// <summary>
        /// Takes ownership of the form, disposes it when the dialog closes, and then reloads the
        /// list.
        /// </summary>
        private void Abrir(Form f)
        {
            using (f) f.ShowDialog(this);
            Refrescar();
        }

        /// <summary>
        /// The factory runs only after the permission check passes, so a denied user never causes
        /// the form to be constructed.
        /// </summary>
        private void AbrirConPermiso(string permiso, string accion, Func<Form> crear)
        {
            if (!PermisoHelper.Asegurar(_s, this, permiso, accion)) return;
            Abrir(crear());
        }

        /// <summary>
        /// The flag is set before Close so it is already true when the caller inspects the closed
        /// form. The logout audit entry carries no entity data.
        /// </summary>
        private void CerrarSesion()
        {
            CerrarSesionSolicitado = true;
            _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "logout", null, null, null);
            Close();
        }

        /// <summary>
        /// Setting Handled marks the key as consumed by the form so it is not processed further.
        /// </summary>
        private void Atajos(object s, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F2) { NuevaOrden(); e.Handled = true; }
            else if (e.KeyCode == Keys.F3) { AbrirVentaProductos(); e.Handled = true; }
            else if (e.KeyCode == Keys.F5) { Refrescar(); e.Handled = true; }
            else if (e.KeyCode == Keys.F12) { Cobrar(); e.Handled = true; }
        }

        /// <summary>
        /// Colored badge used for the state counters; Refrescar rewrites its text later.
        /// </summary>
        private static Label Contador(string texto, Color color, int left)
        {
            return new Label
            {
                Text = texto, Left = left, Top = 13, Width = 110, Height = 34,
                BackColor = color, ForeColor = Color.White,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter
            };
        }

        /// <summary>
        /// Fixed-height action button with the theme style for the given color, wired to run the
        /// given action on click.
        /// </summary>
        private static Button Boton(string texto, Color color, Action accion, int ancho)
        {
            var b = new Button { Text = texto, Width = ancho, Height = 44, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, color);
            b.Click += (a, e) => accion();
            return b;
        }

        /// <summary>
        /// Sorting is disabled because a user sort would reorder rows away from _datos and make Sel
        /// return the wrong order.
        /// </summary>
        private static DataGridViewTextBoxColumn Col(string nombre, string texto, int ancho, bool fill = false)
        {
            var c = new DataGridViewTextBoxColumn
            {
                Name = nombre, HeaderText = texto, Width = ancho, SortMode = DataGridViewColumnSortMode.NotSortable
            };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            return c;
        }

        /// <summary>
        /// Background tint per order state. Any other state, including "entregada", falls back to
        /// white.
        /// </summary>
        private static Color ColorEstado(string estado)
        {
            if (estado == "lista") return Color.FromArgb(220, 248, 228);
            if (estado == "en_proceso") return Color.FromArgb(224, 238, 252);
            if (estado == "espera") return Color.FromArgb(255, 244, 220);
            if (estado == "cancelada") return Color.FromArgb(250, 225, 225);
            return Color.White;
        }
    }
}
