/*
 * Two Windows Forms dialogs for purchases and for linking this register to another one.
 * ComprasForm loads purchases from `_s.Compras.Listar` using the date pickers and the supplier
 * combo. It reloads the grid after Filtrar, after a new purchase, or after a confirmed shared
 * reception. A double-click shows the purchase detail in a message box. ConexionRecepcionForm
 * pairs this register with a main computer from a pasted base64 link and stores the result in
 * `conexion.json`. It logs in with branch credentials and opens reception or branch-stock dialogs
 * over a `Client`. For users with `configuracion.editar` it can also switch the network server on
 * or off, copy a link and revoke paired devices. Every action goes through `Ejecutar`, whose
 * `ocupado` flag blocks re-entry and closing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using AllaLia.Core.Models;
using AllaLia.UI.RecepcionRed;
using AllaLia.UI.Transfers;
using Kodomo.Access.BranchStock;

namespace AllaLia.UI.Forms
{
    /// <summary>Lista de compras con filtro por rango de fechas y proveedor.</summary>
    public class ComprasForm : Form
    {
        /// <summary>
        /// Shared services; every query, dialog and permission check in both forms goes through
        /// this object.
        /// </summary>
        private readonly AppServices _s;
        private DateTimePicker _dtDesde, _dtHasta;
        private ComboBox _cboProveedor;
        private DataGridView _grid;
        /// <summary>
        /// Rows from the last load, in grid row order, so `VerDetalle` can map a grid row index
        /// straight to a purchase.
        /// </summary>
        private List<Compra> _datos = new List<Compra>();

        public ComprasForm(AppServices s)
        {
            _s = s;
            // `ConstruirUi` must run first: `Cargar` reads the pickers and the combo, and
            // `ConstruirUi` selects the all-suppliers item, so the first load is unfiltered by
            // supplier.
            ConstruirUi();
            Cargar();
        }

        private void ConstruirUi()
        {
            Text = "Compras";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(820, 560);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            var tb = new Panel { Dock = DockStyle.Top, Height = 98, Padding = new Padding(8) };
            tb.Controls.Add(new Label { Text = "Del:", Left = 8, Top = 18, Width = 32 });
            // The default range covers the last 30 days up to today.
            _dtDesde = new DateTimePicker { Left = 44, Top = 14, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddDays(-30) };
            tb.Controls.Add(new Label { Text = "Al:", Left = 174, Top = 18, Width = 26 });
            _dtHasta = new DateTimePicker { Left = 202, Top = 14, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            tb.Controls.Add(_dtDesde); tb.Controls.Add(_dtHasta);
            _cboProveedor = new ComboBox { Left = 336, Top = 14, Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
            tb.Controls.Add(_cboProveedor);
            var bFiltrar = new Button { Text = "Filtrar", Left = 566, Top = 12, Width = 90, Height = 32 };
            // The height is set again after `EstiloBoton`, so the button keeps 32 pixels whatever
            // the style applies.
            UiTheme.EstiloBoton(bFiltrar, UiTheme.Acento); bFiltrar.Height = 32; bFiltrar.Click += (sender, e) => Cargar();
            var bNueva = new Button { Text = "Nueva compra", Left = 664, Top = 12, Width = 140, Height = 32 };
            UiTheme.EstiloBoton(bNueva); bNueva.Height = 32; bNueva.Click += (sender, e) => Nueva();
            tb.Controls.Add(bFiltrar); tb.Controls.Add(bNueva);
            var bRecepcion = new Button { Text = "Recepción compartida", Left = 8, Top = 52, Width = 175 };
            UiTheme.EstiloBoton(bRecepcion, UiTheme.Acento);
            bRecepcion.Click += delegate
            {
                try
                {
                    // Runs the shared reception in local mode: it gets the local executor, and
                    // both the terminal and the branch name are null. The list is reloaded only
                    // when the dialog reports a confirmed purchase.
                    using (var dialogo = new RecepcionCompartidaForm(_s.Recepciones.EjecutarLocal, null, null))
                    {
                        dialogo.ShowDialog(this);
                        if (dialogo.CompraConfirmada) Cargar();
                    }
                }
                catch (InvalidOperationException error)
                {
                    MessageBox.Show(this, error.Message, "Recepción compartida",
                        MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
            };
            var bRed = new Button { Text = "Caja vinculada", Left = 191, Top = 52, Width = 145 };
            UiTheme.EstiloBoton(bRed, UiTheme.Acento);
            bRed.Click += delegate
            {
                // Unlike the reception button, any exception from the connection dialog is caught
                // and shown as a warning.
                try { using (var dialogo = new ConexionRecepcionForm(_s)) dialogo.ShowDialog(this); }
                catch (Exception error)
                {
                    MessageBox.Show(this, error.Message, "Recepción en red",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            tb.Controls.Add(bRecepcion);
            tb.Controls.Add(bRed);

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            // Column widths stay fixed; only the Proveedor column, created with `fill` true,
            // stretches.
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Id", "#", 60));
            _grid.Columns.Add(Col("Fecha", "Fecha", 160));
            _grid.Columns.Add(Col("Proveedor", "Proveedor", 240, true));
            _grid.Columns.Add(Col("Usuario", "Registró", 160));
            _grid.Columns.Add(Col("Total", "Total", 140));
            // A negative `RowIndex` means a header double-click, which is ignored.
            _grid.CellDoubleClick += (sender, e) => { if (e.RowIndex >= 0) VerDetalle(); };

            // The Fill grid is added before the Top panel, so the panel docks first and the grid
            // takes only the space below it.
            Controls.Add(_grid);
            Controls.Add(tb);
            CargarProveedores();
        }

        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            // Only the column named "Total" is right-aligned, so amounts line up by their digits.
            if (name == "Total") c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return c;
        }

        private void CargarProveedores()
        {
            _cboProveedor.Items.Clear();
            // The first item has a null Id, and `Cargar` passes that null as "no supplier filter".
            _cboProveedor.Items.Add(new ItemProv(null, "(Todos los proveedores)"));
            foreach (var p in _s.Proveedores.Listar(true))
                _cboProveedor.Items.Add(new ItemProv(p.Id, p.Nombre));
            _cboProveedor.SelectedIndex = 0;
        }

        private void Cargar()
        {
            // Null when the all-suppliers item is selected or nothing is selected, so both cases
            // list every supplier.
            int? prov = (_cboProveedor.SelectedItem as ItemProv)?.Id;
            _datos = _s.Compras.Listar(_dtDesde.Value, _dtHasta.Value, prov);
            _grid.Rows.Clear();
            foreach (var r in _datos)
                _grid.Rows.Add(r.Id, r.Fecha.ToString("dd/MM/yyyy HH:mm"),
                    string.IsNullOrEmpty(r.ProveedorNombre) ? "(sin proveedor)" : r.ProveedorNombre,
                    r.UsuarioNombre, UiTheme.Money(r.Total));
        }

        private void Nueva()
        {
            using (var dlg = new NuevaCompraForm(_s))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    // `CargarProveedores` resets the combo to index 0, so the `Cargar` that
                    // follows lists every supplier, whatever filter was chosen before.
                    CargarProveedores();
                    Cargar();
                }
            }
        }

        private void VerDetalle()
        {
            int idx = _grid.CurrentRow.Index;
            // Guards against a current row that has no matching entry in `_datos`.
            if (idx < 0 || idx >= _datos.Count) return;
            // Fetches the purchase again by Id to get its `Detalles`. If it is no longer found,
            // nothing is shown.
            var c = _s.Compras.ObtenerPorId(_datos[idx].Id);
            if (c == null) return;
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Compra #" + c.Id + "   " + c.Fecha.ToString("dd/MM/yyyy HH:mm"));
            sb.AppendLine("Proveedor: " + (string.IsNullOrEmpty(c.ProveedorNombre) ? "(sin proveedor)" : c.ProveedorNombre));
            if (!string.IsNullOrWhiteSpace(c.Nota)) sb.AppendLine("Nota: " + c.Nota);
            sb.AppendLine();
            foreach (var d in c.Detalles)
                sb.AppendLine(d.ProductoNombre + "  x" + d.Cantidad.ToString("0.###") + "  @ " + UiTheme.Money(d.CostoUnitario) + "  = " + UiTheme.Money(d.Subtotal));
            sb.AppendLine();
            sb.AppendLine("TOTAL: " + UiTheme.Money(c.Total));
            MessageBox.Show(sb.ToString(), "Detalle de compra", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Combo entry that pairs an optional supplier Id with its name; `ToString` supplies the
        /// text the combo shows.
        /// </summary>
        private class ItemProv
        {
            public int? Id { get; private set; }
            public string Nombre { get; private set; }
            public ItemProv(int? id, string nombre) { Id = id; Nombre = nombre; }
            public override string ToString() { return Nombre; }
        }
    }

    /// <summary>
    /// Dialog for pairing with the main computer, logging in to the branch and, for editors,
    /// running the network server.
    /// </summary>
    internal sealed class ConexionRecepcionForm : Form
    {
        private readonly AppServices app;
        /// <summary>
        /// Status line for the result of the last action, for errors, and for the initial
        /// instructions.
        /// </summary>
        private readonly Label estado = TransferUi.Copy("", 10, false);
        private readonly FlowLayoutPanel principal = TransferUi.Row();
        private readonly FlowLayoutPanel caja = TransferUi.Row();
        /// <summary>
        /// Receives the base64 pairing link pasted from the main computer, up to 2000 characters.
        /// </summary>
        private readonly TextBox textoVinculo = new TextBox
        {
            Width = 375,
            MaxLength = 2000,
            AccessibleName = "Vínculo de recepción"
        };
        private readonly TextBox usuario = new TextBox
        {
            Width = 150,
            MaxLength = 100,
            AccessibleName = "Usuario de la sucursal"
        };
        private readonly TextBox password = new TextBox
        {
            Width = 150,
            MaxLength = 100,
            UseSystemPasswordChar = true,
            AccessibleName = "Contraseña de la sucursal"
        };
        /// <summary>
        /// Defaults to this machine's DNS name; `Generar` places this text into the copied link.
        /// </summary>
        private readonly TextBox host = new TextBox
        {
            Width = 215,
            Text = Dns.GetHostName(),
            AccessibleName = "Nombre o dirección IP de esta computadora"
        };
        private readonly ComboBox equipos = new ComboBox
        {
            Width = 210,
            DropDownStyle = ComboBoxStyle.DropDownList,
            AccessibleName = "Cajas vinculadas"
        };
        /// <summary>
        /// `activar`, `desactivar`, `generar` and `revocar` are only created when the user has
        /// `configuracion.editar`; otherwise they stay null, and `ActualizarBotones` stops early.
        /// </summary>
        private readonly Button activar;
        private readonly Button desactivar;
        private readonly Button generar;
        private readonly Button revocar;
        private readonly Button vincular;
        private readonly Button entrar;
        /// <summary>
        /// Current saved pairing, read from `conexion.json`; null until a pairing succeeds.
        /// </summary>
        private VinculoRecepcion vinculo;
        /// <summary>
        /// True while an action runs; it disables the buttons and cancels attempts to close the
        /// form.
        /// </summary>
        private bool ocupado;

        internal ConexionRecepcionForm(AppServices app)
        {
            this.app = app;
            // A null result means there is no pairing yet; the status text and the Entrar button
            // depend on it.
            vinculo = EstadoRecepcion.Read<VinculoRecepcion>("conexion.json");
            TransferUi.Setup(this, "Recepción y consulta en otra caja", 835, 435);
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(18),
                ColumnCount = 1,
            };
            Controls.Add(layout);
            var inicio = TransferUi.Row();
            inicio.Controls.AddRange(new Control[]
            {
                TransferUi.Copy("Usuario", 10, false), usuario, TransferUi.Copy("Contraseña", 10, false), password,
            });
            entrar = TransferUi.Action("Entrar a la sucursal", "EntrarRecepcionRemota",
                () => Ejecutar(Entrar), 155);
            inicio.Controls.Add(entrar);
            caja.Controls.AddRange(new Control[]
            {
                TransferUi.Copy("Vínculo de la caja principal", 10, false), textoVinculo,
            });
            vincular = TransferUi.Action("Vincular caja", "VincularRecepcionRemota",
                () => Ejecutar(Vincular), 135);
            caja.Controls.Add(vincular);
            layout.Controls.Add(caja);
            layout.Controls.Add(inicio);
            layout.Controls.Add(estado);
            // The server controls and the paired-device list are only built for users allowed to
            // edit configuration.
            if (app.Session.TienePermiso("configuracion.editar"))
            {
                layout.Controls.Add(TransferUi.Copy("Preparar esta computadora como principal", 14, true));
                layout.Controls.Add(principal);
                activar = TransferUi.Action("Activar red", "ActivarRedRecepcion", () =>
                    Ejecutar(() => Configurar(true)), 118);
                desactivar = TransferUi.Action("Desactivar", "DesactivarRedRecepcion", () =>
                    Ejecutar(() => Configurar(false)), 118);
                generar = TransferUi.Action("Copiar vínculo", "GenerarVinculoRecepcion",
                    () => Ejecutar(Generar), 130);
                principal.Controls.AddRange(new Control[]
                {
                    activar, desactivar, TransferUi.Copy("Equipo", 10, false), host, generar,
                });
                var acceso = TransferUi.Row();
                revocar = TransferUi.Action("Desvincular caja", "RevocarEquipoRecepcion",
                    () => Ejecutar(Revocar), 144);
                acceso.Controls.AddRange(new Control[]
                {
                    TransferUi.Copy("Cajas vinculadas", 10, false), equipos, revocar,
                });
                layout.Controls.Add(acceso);
            }
            var cerrar = TransferUi.Action("Cerrar", "CerrarConexionRecepcion", Close, 105);
            cerrar.DialogResult = DialogResult.Cancel;
            CancelButton = cerrar;
            layout.Controls.Add(cerrar);
            // Enter triggers login, the most common action once a pairing exists.
            AcceptButton = entrar;
            // Closing is refused while an action is awaiting, so `Ejecutar`'s `finally` never runs
            // against a closed dialog.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { e.Cancel = ocupado; };
            // A pending network error from the services takes precedence over the pairing
            // instructions.
            estado.Text = app.ErrorRecepcionRed ?? (vinculo == null
                ? "Pega el vínculo que generó la computadora principal de esta sucursal."
                : "Caja vinculada a " + vinculo.Sucursal + ". Entra con tu usuario de esa sucursal.");
            ActualizarBotones();
        }

        private async System.Threading.Tasks.Task Ejecutar(Func<System.Threading.Tasks.Task> accion)
        {
            // Re-entry guard. Every caller runs on the UI thread, so checking and setting the flag
            // cannot interleave.
            if (ocupado) return;
            ocupado = true;
            ActualizarBotones();
            try { await accion(); }
            catch (Exception error)
            {
                // Argument, invalid-operation and IO errors carry a message meant for the user.
                // Any other error is replaced by a generic hint about the network and the host
                // name.
                estado.Text = error is ArgumentException || error is InvalidOperationException || error is System.IO.IOException
                    ? error.Message
                    : "No se pudo conectar con la caja principal. Revisa la red privada y el nombre del equipo.";
            }
            finally
            {
                ocupado = false;
                // Skips touching controls if the form was disposed while the action was awaiting.
                if (!IsDisposed) ActualizarBotones();
            }
        }

        private void ActualizarBotones()
        {
            // Login needs an existing pairing; pairing is allowed whenever the form is idle.
            entrar.Enabled = !ocupado && vinculo != null;
            vincular.Enabled = !ocupado;
            if (activar == null) return;
            var encendido = app.ServidorRecepcion != null;
            activar.Enabled = !ocupado && !encendido;
            // Desactivar also stays enabled when the server is off but a network error is
            // recorded, so that error state can be reset.
            desactivar.Enabled = !ocupado && (encendido || app.ErrorRecepcionRed != null);
            generar.Enabled = revocar.Enabled = !ocupado && encendido;
            // The paired-device list is rebound only when idle, after an activation, deactivation
            // or revocation has finished.
            if (!ocupado) equipos.DataSource = app.ServidorRecepcion?.Equipos();
        }

        private Task Configurar(bool activarRed)
        {
            // Synchronous work wrapped in a completed task so it fits `Ejecutar`'s signature.
            app.ConfigurarRecepcionEnRed(activarRed);
            estado.Text = activarRed
                ? "Esta computadora ya recibe solicitudes de cajas vinculadas."
                : "Recepción en red desactivada.";
            return Task.CompletedTask;
        }

        private Task Generar()
        {
            // Switches network reception on before reading the link; the button is only enabled
            // while the server is already running.
            app.ConfigurarRecepcionEnRed(true);
            Clipboard.SetText(app.ServidorRecepcion.Vinculo(host.Text));
            estado.Text = "Vínculo copiado. Pégalo en la otra caja antes de cinco minutos.";
            return Task.CompletedTask;
        }

        private Task Revocar()
        {
            // With no device selected, nothing happens.
            if (!(equipos.SelectedItem is EquipoRecepcion seleccionado)) return Task.CompletedTask;
            if (MessageBox.Show(this, "¿Revocar el acceso de " + seleccionado.Nombre + "?", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)
                == DialogResult.Yes)
            {
                app.ServidorRecepcion.Revocar(seleccionado.Id);
                estado.Text = "Acceso revocado para " + seleccionado.Nombre + ".";
            }
            return Task.CompletedTask;
        }

        private async Task Vincular()
        {
            VinculoRecepcion nuevo;
            try
            {
                // Any failure in the base64 or `Wire` decoding becomes a single
                // `ArgumentException`, which `Ejecutar` shows as is.
                nuevo = Wire.Decode<VinculoRecepcion>(Convert.FromBase64String(textoVinculo.Text.Trim()));
            }
            catch (Exception)
            {
                throw new ArgumentException("El vínculo no es válido. Cópialo completo desde la caja principal.");
            }
            // The decoded link must carry the product tag, a 64-character Pin, a non-empty Codigo
            // and a recognisable host. For example, a null Host is checked as "" and yields
            // Unknown, so the link is rejected.
            if (nuevo?.Producto != "allalia-pos" || nuevo.Pin?.Length != 64 ||
                string.IsNullOrEmpty(nuevo.Codigo) || Uri.CheckHostName(nuevo.Host ?? "") == UriHostNameType.Unknown)
                throw new ArgumentException("El vínculo no corresponde a este POS.");
            // Replacing an existing pairing needs confirmation; answering No returns with nothing
            // changed.
            if (vinculo != null && MessageBox.Show(this, "¿Cambiar el vínculo con " + vinculo.Sucursal + "?",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)
                != DialogResult.Yes) return;
            // Re-pairing with the same main computer (same Pin) keeps the device id. Otherwise a
            // new 32-hex-digit GUID is generated.
            nuevo.Equipo = vinculo?.Pin == nuevo.Pin ? vinculo.Equipo : Guid.NewGuid().ToString("N");
            var cliente = new Client(nuevo);
            // `Send` is synchronous, so it runs on the thread pool to keep the UI responsive. If
            // it throws, nothing is saved and `vinculo` stays unchanged.
            var respuesta = await Task.Run(() => cliente.Send(new Request
            {
                Action = "pair",
                Code = nuevo.Codigo,
                Name = Environment.MachineName,
            }));
            nuevo.Token = respuesta.Token;
            nuevo.Sucursal = respuesta.Name;
            // The pairing code is cleared before saving, so it is not written to `conexion.json`.
            nuevo.Codigo = null;
            EstadoRecepcion.Save("conexion.json", nuevo);
            vinculo = nuevo;
            textoVinculo.Clear();
            estado.Text = "Caja vinculada a " + vinculo.Sucursal + ".";
        }

        private async Task Entrar()
        {
            var nombre = usuario.Text.Trim();
            var clave = password.Text;
            // The password box is cleared right away, even when validation then fails.
            password.Clear();
            if (nombre.Length == 0 || clave.Length == 0)
                throw new ArgumentException("Escribe el usuario y la contraseña de la sucursal vinculada.");
            var cliente = new Client(vinculo);
            var sesion = await Task.Run(() => cliente.Send(new Request
            {
                Action = "login",
                Name = nombre,
                Password = clave,
            }));
            // Delegate handed to the stock form: each query sends a "branch-stock" request on the
            // thread pool and returns the reply's `Stock`. The token can only stop the task before
            // it starts.
            Func<Kodomo.Access.BranchStock.StockQuery, System.Threading.CancellationToken, Task<Kodomo.Access.BranchStock.StockSearchReply>> consultarStock =
                async (query, cancel) => (await Task.Run(
                    () => cliente.Send(new Request { Action = "branch-stock", StockQuery = query }),
                    cancel)).Stock;
            try
            {
                using (var acciones = new Form())
                {
                    TransferUi.Setup(acciones, "Sucursal " + sesion.Name, 545, 187);
                    var botones = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14) };
                    // Buttons appear only for what the session allows; with neither capability,
                    // the dialog is empty.
                    if (sesion.CanUseReception)
                        botones.Controls.Add(TransferUi.Action("Recibir mercancía", "AbrirRecepcionVinculada", abrir, 175));
                    if (sesion.CanUseBranchStock)
                        botones.Controls.Add(TransferUi.Action("Existencias en sucursales", "AbrirStockVinculado", verStock, 195));
                    acciones.Controls.Add(botones);
                    acciones.ShowDialog(this);
                    // Local functions capture `cliente`, `sesion` and `acciones`, so each dialog
                    // reuses the logged-in connection.
                    void abrir()
                    {
                        try
                        {
                            // The terminal ties the session's user to this register's device id
                            // from the pairing.
                            var terminal = new RecepcionTerminal(cliente, sesion.UserId, vinculo.Equipo);
                            using (var formulario = new RecepcionCompartidaForm(cliente.Send, terminal, sesion.Name))
                                formulario.ShowDialog(acciones);
                        }
                        catch (Exception error)
                        {
                            // Errors while opening reception are shown over the actions dialog and
                            // leave it open.
                            MessageBox.Show(acciones, error.Message, acciones.Text);
                        }
                    }
                    void verStock()
                    {
                        using (var consulta = new AllaLia.UI.Transfers.StockSucursalesForm(consultarStock))
                            consulta.ShowDialog(acciones);
                    }
                }
            }
            finally
            {
                // Logout is always attempted once the actions dialog closes, and its failure is
                // ignored, so it cannot hide an earlier error.
                try { await Task.Run(() => cliente.Send(new Request { Action = "logout" })); }
                catch (Exception) { }
            }
        }
    }
}
