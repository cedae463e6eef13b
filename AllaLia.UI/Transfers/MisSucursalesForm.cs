/*
 * Shows this branch's transfer documents in a grid beside the list of other branches, and runs
 * send, receive-all, partial-receive and return actions through the adapter, each shown only with
 * its permission. Construir builds either the workspace or a link notice. Cargar refills branches,
 * documents and alerts, and runs first on Shown. Ejecutar finishes each action by calling Cargar
 * with its success text. Grid rows follow the order of _datos, which is how Seleccionado maps the
 * current row back to a document. Sumar, Capturadas and PorRecibir hold the counting, parsing and
 * receivability rules.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using AllaLia.Core.Models;
using AllaLia.Services;
using AllaLia.UI.Forms;
using Kodomo.Access.Transfers;

namespace AllaLia.UI.Transfers
{
    /// <summary>
    /// Traspasos de mercancía con las otras sucursales: envíos, recepciones (completas o en parte),
    /// devoluciones y sus alertas. Cada acción aparece solo con su permiso. Mientras la sucursal no
    /// está vinculada o sin traspasos activos, muestra un aviso con el acceso a Cuenta y sucursales.
    /// </summary>
    public class MisSucursalesForm : Form
    {
        private readonly TransferWorkspaceAdapter _a;
        private readonly Action<IWin32Window> _abrirCuenta;
        private readonly Label _estado = TransferUi.Copy("", 10, false);
        private readonly Label _alertas = TransferUi.Copy("", 10, true);
        private readonly ListBox _lista = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, BorderStyle = BorderStyle.None };
        private readonly DataGridView _grid = new DataGridView { Dock = DockStyle.Fill };
        /// <summary>
        /// Replaced only when the read in Cargar succeeds, so a failed refresh rebuilds the grid
        /// from the previous list.
        /// </summary>
        private List<TransferDocument> _datos = new List<TransferDocument>();
        /// <summary>
        /// Feeds the branch list, the names shown by Nombre and the destinations offered by Enviar;
        /// like _datos, it keeps its old value when its read fails.
        /// </summary>
        private List<TransferContext> _sucursales = new List<TransferContext>();
        /// <summary>
        /// Taken from Estado when the workspace is built; every test of direction (incoming,
        /// outgoing, own branch excluded) compares against it.
        /// </summary>
        private string _sucursalId;
        /// <summary>
        /// _listo is true only when the workspace, not the notice, was built; _ocupado stays set
        /// while Cargar awaits its reads, so an overlapping refresh returns at once.
        /// </summary>
        private bool _listo, _ocupado;

        /// <summary>
        /// abrirCuenta abre Cuenta y sucursales sobre la ventana dada. La pantalla es la que pide
        /// LavadoForm (avanzado: false, esQuioscoLector: true): sin la columna de id y, al enviar, el
        /// cuadro de escaneo primero.
        /// </summary>
        public MisSucursalesForm(TransferWorkspaceAdapter adapter, Action<IWin32Window> abrirCuenta, bool avanzado, bool esQuioscoLector)
        {
            _a = adapter; _abrirCuenta = abrirCuenta;
            TransferUi.Setup(this, "Mis sucursales", 1040, 620);
            FormBorderStyle = FormBorderStyle.Sizable; MaximizeBox = true;
            Construir();
            // The first load waits until the window is on screen; in notice mode Cargar returns
            // immediately because _listo is false.
            Shown += async (s, e) => await Cargar(null);
        }

        // The workspace is built once the branch is linked and its transfers are on; until then, the notice.
        private void Construir()
        {
            // Clearing first lets AbrirCuenta rebuild the whole form after the account dialog,
            // turning the notice into the workspace once link and enablement hold.
            Controls.Clear();
            var e = _a.Estado();
            // Both must hold: a linked branch whose transfers are disabled still gets the notice,
            // with the second message.
            _listo = _a.Vinculada && e.Enabled;
            var header = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Header };
            header.Controls.Add(new Label { Text = "  Mis sucursales" + (_listo ? " · " + _a.NombreSucursal : ""), ForeColor = Color.White,
                Font = UiTheme.FuenteTitulo, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });
            if (!_listo)
            {
                var aviso = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(30) };
                aviso.Controls.Add(TransferUi.Copy(_a.Vinculada ? "Los traspasos de esta sucursal no están activos."
                    : "Esta computadora aún no está vinculada a una sucursal de tu cuenta.", 14, true));
                aviso.Controls.Add(TransferUi.Copy(_a.Vinculada ? "Actívalos confirmando la cuenta del dueño en Cuenta y sucursales."
                    : "Vincúlala en Cuenta y sucursales para enviar y recibir mercancía entre tus sucursales.", 10, false));
                if (_a.PuedeConfigurar) aviso.Controls.Add(TransferUi.Action("Abrir Cuenta y sucursales", "AbrirCuentaSucursales", AbrirCuenta, 240));
                else aviso.Controls.Add(TransferUi.Copy("Pide a un usuario con permiso para configurar traspasos que la vincule.", 10, false));
                // The status label also sits in the notice, so an exception from the account
                // dialog has somewhere to appear.
                aviso.Controls.Add(_estado);
                Controls.Add(aviso); Controls.Add(header);
                return;
            }
            _sucursalId = e.BranchId;

            UiTheme.EstiloGrid(_grid);
            // Columns are cleared because Construir can run again on the same grid instance.
            _grid.Columns.Clear();
            foreach (var (nombre, ancho) in new[] { ("Fecha", 110), ("Movimiento", 130), ("Sucursal", 130), ("Productos", 260), ("Estado", 120), ("Alerta", 200) })
                _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = nombre, FillWeight = ancho });

            var izquierda = new Panel { Dock = DockStyle.Left, Width = 210, Padding = new Padding(8) };
            izquierda.Controls.Add(_lista);
            var titulo = TransferUi.Copy("Otras sucursales", 10, true); titulo.Dock = DockStyle.Top;
            izquierda.Controls.Add(titulo);

            var info = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(8, 4, 8, 4) };
            _alertas.ForeColor = UiTheme.Peligro;
            info.Controls.Add(_estado); info.Controls.Add(_alertas);

            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(8) };
            // Refresh passes null, so the status shows the time of the update instead of an action
            // message.
            bar.Controls.Add(TransferUi.Action("⟳ Actualizar", "ActualizarTraspasos", async () => await Cargar(null), 130));
            if (_a.PuedeEnviar) bar.Controls.Add(TransferUi.Action("Enviar mercancía", "EnviarTraspaso", Enviar, 160));
            if (_a.PuedeRecibir)
            {
                bar.Controls.Add(TransferUi.Action("Recibir todo", "RecibirTraspaso", RecibirTodo, 130));
                bar.Controls.Add(TransferUi.Action("Recibir en parte", "RecibirParteTraspaso", RecibirParte, 150));
            }
            if (_a.PuedeDevolver) bar.Controls.Add(TransferUi.Action("Devolver", "DevolverTraspaso", Devolver, 110));
            if (_a.PuedeVerStock) bar.Controls.Add(TransferUi.Action("Existencias", "ExistenciasSucursales", () =>
            {
                // The stock dialog gets only the search delegate and is disposed when it closes.
                using (var f = new StockSucursalesForm(_a.BuscarStock)) f.ShowDialog(this);
            }, 120));
            var cerrar = TransferUi.Action("Cerrar", "CerrarMisSucursales", Close, 100);
            cerrar.BackColor = UiTheme.TextoSuave;
            bar.Controls.Add(cerrar);

            // Docked controls added later are laid out first, so the header stays at the top and
            // the grid, added first, fills whatever the other panels leave.
            Controls.Add(_grid); Controls.Add(izquierda); Controls.Add(info); Controls.Add(bar); Controls.Add(header);
        }

        private async void AbrirCuenta()
        {
            // A failure from the account dialog is shown and the form is left as it was, without a
            // rebuild or reload.
            try { _abrirCuenta(this); }
            catch (Exception ex) { _estado.Text = ex.Message; return; }
            Construir();
            await Cargar(null);
        }

        /// <summary>
        /// Sincroniza y vuelve a llenar la lista de sucursales, los documentos y las alertas. Una
        /// carga en curso hace que otra no haga nada. hecho es el texto a mostrar si todo salió bien.
        /// </summary>
        private async Task Cargar(string hecho)
        {
            // Does nothing in notice mode or while a refresh is already awaiting its reads.
            if (!_listo || _ocupado) return;
            _ocupado = true;
            _estado.Text = "Actualizando…";
            string error = null;
            // Each read has its own try, so a failure in one still lets the other refresh; the
            // first error message found is the one kept.
            try { _datos = await _a.DocumentosAsync(); }
            catch (Exception ex) { error = ex.Message; }
            try { _sucursales = await _a.SucursalesAsync(); }
            catch (Exception ex) { error = error ?? "No se pudieron leer las otras sucursales: " + ex.Message; }
            // Cleared before the disposed check so it never stays set; the form can close while
            // the reads are awaited, and then nothing below may touch its controls.
            _ocupado = false;
            if (IsDisposed) return;
            List<TransferAlert> alertas;
            // A failure reading alerts leaves an empty alert list, so the branch list and grid
            // still fill.
            try { alertas = _a.Alertas(); } catch (Exception ex) { alertas = new List<TransferAlert>(); error = error ?? ex.Message; }

            _lista.Items.Clear();
            // Only the other branches are listed; this branch's own entry is skipped.
            foreach (var b in _sucursales.Where(x => x.BranchId != _sucursalId)) _lista.Items.Add(b.BranchName);
            _grid.Rows.Clear();
            // Rows are added in _datos order, so the row index is the list index.
            foreach (var d in _datos)
            {
                // The Sucursal column shows the other end: the destination for documents sent from
                // here, the origin otherwise. Products read like "Name ×2.5", and 3.000 prints as
                // "×3" because of the 0.### format. The Alerta column takes the Kind of the first
                // alert whose TransferId matches.
                _grid.Rows.Add(Fecha(d.CreatedUtc), Movimiento(d, _sucursalId), Nombre(d.FromBranchId == _sucursalId ? d.ToBranchId : d.FromBranchId),
                    string.Join(", ", (d.Lines ?? new List<TransferLine>()).Select(l => l.ProductName + " ×" + l.Quantity.ToString("0.###"))),
                    EstadoTexto(d.Status), alertas.FirstOrDefault(x => x.TransferId == d.Id)?.Kind ?? "");
            }
            // Every alert message gets its own line here, including those the grid shows only by
            // Kind.
            _alertas.Text = string.Join("\n", alertas.Select(x => "⚠ " + x.Message));
            // Status is hecho followed by the first of: the error, the block reason, or the update
            // time when hecho is null. Example: "Recepción registrada." with no error and no block
            // stays as that text after Trim; no hecho and nothing wrong gives "Actualizado a las
            // 14:05."; a failed refresh after an action shows both texts.
            var bloqueo = _a.Estado().BlockedReason;
            // A completed action stays in view even when the refresh that follows fails.
            _estado.Text = ((hecho ?? "") + " " + (error ?? (!string.IsNullOrEmpty(bloqueo) ? "No se pudo sincronizar: " + bloqueo
                : hecho == null ? "Actualizado a las " + DateTime.Now.ToString("HH:mm") + "." : ""))).Trim();
        }

        private TransferDocument Seleccionado()
        {
            // No current row gives -1; the bounds check also covers an index past the list, and
            // each caller treats the null it returns as nothing selected.
            int i = _grid.CurrentRow?.Index ?? -1;
            return i < 0 || i >= _datos.Count ? null : _datos[i];
        }

        /// <summary>
        /// Falls back to the first eight characters of an id missing from _sucursales, e.g.
        /// "a1b2c3d4e5f6" shows as "a1b2c3d4"; a shorter id is shown whole and null gives an empty
        /// string.
        /// </summary>
        private string Nombre(string sucursalId) =>
            _sucursales.FirstOrDefault(x => x.BranchId == sucursalId)?.BranchName ?? (sucursalId == null ? "" : sucursalId.Substring(0, Math.Min(8, sucursalId.Length)));

        // Synchronous actions run here: a failure goes to the label, a success reloads.
        private async void Ejecutar(Action accion, string hecho)
        {
            // An exception leaves its message in the label and skips the reload. RecibirParte,
            // Devolver and Enviar pass an empty action because their work already ran inside their
            // dialogs.
            try { accion(); }
            catch (Exception ex) { _estado.Text = ex.Message; return; }
            await Cargar(hecho);
        }

        private void RecibirTodo()
        {
            var d = Seleccionado();
            // Only documents addressed to this branch that are still in transit or partly received
            // pass; anything else leaves a hint and makes no call.
            if (d == null || !PorRecibir(d, _sucursalId)) { _estado.Text = "Elige un traspaso en tránsito hacia esta sucursal."; return; }
            if (MessageBox.Show(this, "¿Recibir todo lo pendiente del envío de " + Nombre(d.FromBranchId) + "?", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // A null quantity map asks the adapter to receive everything still pending.
            Ejecutar(() => _a.Recibir(d.Id, null), "Traspaso recibido; la mercancía ya está en tu inventario.");
        }

        private void RecibirParte()
        {
            var d = Seleccionado();
            if (d == null || !PorRecibir(d, _sucursalId)) { _estado.Text = "Elige un traspaso en tránsito hacia esta sucursal."; return; }
            // Each row starts at what is still pending, e.g. 10 sent and 4 received starts at 6;
            // the reload runs only after the dialog reports that _a.Recibir succeeded.
            if (PedirCantidades(d, "Recibir en parte", "Recibe ahora", l => l.Quantity - l.ReceivedQuantity, c => _a.Recibir(d.Id, c)))
                Ejecutar(() => { }, "Recepción registrada.");
        }

        private void Devolver()
        {
            var d = Seleccionado();
            // Returnable means addressed here with at least one line already received, whatever
            // the status.
            if (d == null || !Devolvible(d, _sucursalId)) { _estado.Text = "Elige un traspaso que esta sucursal haya recibido."; return; }
            // Return rows start at 0 so only what is typed goes back; the title and the success
            // message name the document's origin branch.
            if (PedirCantidades(d, "Devolver a " + Nombre(d.FromBranchId), "Devolver", l => 0m, c => _a.Devolver(d.Id, c)))
                Ejecutar(() => { }, "Devolución registrada; sale de tu inventario hacia " + Nombre(d.FromBranchId) + ".");
        }

        /// <summary>
        /// One row per line with the quantity to type in the last column. aplicar runs with the captured
        /// quantities; its error stays in the dialog so it can be corrected. True once it succeeds.
        /// </summary>
        private bool PedirCantidades(TransferDocument d, string titulo, string columna, Func<TransferLine, decimal> inicial, Action<Dictionary<string, decimal>> aplicar)
        {
            // A document without lines gives an empty grid and, on accept, an empty quantity map.
            var lineas = d.Lines ?? new List<TransferLine>();
            using (var f = new Form())
            {
                TransferUi.Setup(f, titulo, 640, 400);
                var grid = new DataGridView { Dock = DockStyle.Fill };
                UiTheme.EstiloGrid(grid);
                foreach (var c in new[] { "Producto", "Enviado", "Recibido", columna }) grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = c });
                // Only the last column is typed into; a click on it starts editing.
                grid.ReadOnly = false; grid.SelectionMode = DataGridViewSelectionMode.CellSelect; grid.EditMode = DataGridViewEditMode.EditOnEnter;
                // Capturadas reads only column 3, so the product, sent and received columns are
                // locked.
                for (int i = 0; i < 3; i++) grid.Columns[i].ReadOnly = true;
                foreach (var l in lineas) grid.Rows.Add(l.ProductName, l.Quantity.ToString("0.###"), l.ReceivedQuantity.ToString("0.###"), inicial(l).ToString("0.###"));
                var aviso = TransferUi.Copy("Escribe la cantidad de cada producto; deja 0 en los que no apliquen.", 10, false);
                aviso.Dock = DockStyle.Top;
                var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(8) };
                bar.Controls.Add(TransferUi.Action("Aceptar", "AceptarCantidades", () =>
                {
                    try
                    {
                        // EndEdit commits the cell still being edited; without it a number typed
                        // but not yet left would be missing from the values read.
                        grid.EndEdit();
                        // Rows were added in the order of lineas, so row i belongs to line i and
                        // its ProductCode keys the typed text; an empty or cleared cell is skipped
                        // by Capturadas.
                        aplicar(Capturadas(lineas.Select((l, i) => new KeyValuePair<string, string>(l.ProductCode, grid.Rows[i].Cells[3].Value as string))));
                        // Setting DialogResult closes the modal dialog; after an exception it is
                        // not set, so the dialog stays open with the message in place of the hint.
                        f.DialogResult = DialogResult.OK;
                    }
                    catch (Exception ex) { aviso.Text = ex.Message; }
                }, 120));
                var cancelar = TransferUi.Action("Cancelar", "CancelarCantidades", f.Close, 110);
                cancelar.BackColor = UiTheme.TextoSuave;
                bar.Controls.Add(cancelar);
                f.Controls.Add(grid); f.Controls.Add(aviso); f.Controls.Add(bar);
                // True only when aplicar succeeded; Cancelar or closing the window returns false.
                return f.ShowDialog(this) == DialogResult.OK;
            }
        }

        private void Enviar()
        {
            // Destinations exclude this branch, and the combo is filled in the same order, so its
            // index maps straight back into destinos.
            var destinos = _sucursales.Where(x => x.BranchId != _sucursalId).ToList();
            if (destinos.Count == 0) { _estado.Text = "No hay otras sucursales a las que enviar. Actualiza o revisa la conexión."; return; }
            var productos = new List<Producto>();
            // cantidades sums by product id while productos keeps the order of scanning, which is
            // the grid order Quitar relies on.
            var cantidades = new Dictionary<int, decimal>();
            // Set only after _a.Enviar returns, so the reload and the success message run just for
            // a registered shipment.
            bool enviado = false;
            using (var f = new Form())
            {
                TransferUi.Setup(f, "Enviar mercancía", 660, 480);
                var destino = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280, AccessibleName = "Sucursal que recibe" };
                destino.Items.AddRange(destinos.Select(x => x.BranchName).ToArray());
                // At least one destination exists at this point, so the first one is preselected.
                destino.SelectedIndex = 0;
                var codigo = new TextBox { Width = 260, MaxLength = 100, AccessibleName = "Código, clave o nombre del producto" };
                // Quantity can never be zero or negative; it goes back to 1 after each product is
                // added.
                var cantidad = new NumericUpDown { Width = 90, DecimalPlaces = 3, Minimum = 0.001m, Maximum = 1000000m, Value = 1, AccessibleName = "Cantidad" };
                var grid = new DataGridView { Dock = DockStyle.Fill };
                UiTheme.EstiloGrid(grid);
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Producto", FillWeight = 300 });
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Cantidad", FillWeight = 100 });
                var aviso = TransferUi.Copy("Escanea cada producto; se suma la cantidad indicada.", 10, false);
                void Llenar()
                {
                    grid.Rows.Clear();
                    foreach (var p in productos) grid.Rows.Add(p.Nombre, cantidades[p.Id].ToString("0.###"));
                }
                void Agregar()
                {
                    // BuscarProducto gives null both when nothing matches and when several names
                    // match without an exact code, so one message covers both cases.
                    var p = _a.BuscarProducto(codigo.Text);
                    // Selecting the text lets the next scan or typing replace it.
                    if (p == null) { aviso.Text = "No se encontró un solo producto con «" + codigo.Text.Trim() + "»."; codigo.SelectAll(); return; }
                    // A product scanned again is not listed twice; Sumar adds to its total, e.g. 1
                    // and then 2.5 of the same id gives 3.5.
                    if (!cantidades.ContainsKey(p.Id)) productos.Add(p);
                    Sumar(cantidades, p.Id, cantidad.Value);
                    aviso.Text = p.Nombre + ": " + cantidades[p.Id].ToString("0.###");
                    cantidad.Value = 1; codigo.Clear(); codigo.Focus(); Llenar();
                }
                // Enter, as sent at the end of a reader scan, adds the product; SuppressKeyPress
                // keeps the key from going on as a keystroke.
                codigo.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Agregar(); } };

                var arriba = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(8) };
                var filaDestino = TransferUi.Row();
                filaDestino.Controls.AddRange(new Control[] { TransferUi.Copy("Sucursal que recibe", 10, false), destino });
                var filaCodigo = TransferUi.Row();
                filaCodigo.Controls.AddRange(new Control[] { TransferUi.Copy("Producto", 10, false), codigo, TransferUi.Copy("Cantidad", 10, false), cantidad,
                    TransferUi.Action("Agregar", "AgregarProductoTraspaso", Agregar, 100) });
                // With a reader the product is scanned first and the branch picked afterwards.
                arriba.Controls.AddRange(new Control[] { filaCodigo, filaDestino, aviso });

                var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(8) };
                bar.Controls.Add(TransferUi.Action("Quitar", "QuitarProductoTraspaso", () =>
                {
                    int i = grid.CurrentRow?.Index ?? -1;
                    // The grid row index equals the productos index because Llenar writes rows in
                    // that order.
                    if (i < 0 || i >= productos.Count) return;
                    cantidades.Remove(productos[i].Id); productos.RemoveAt(i); Llenar();
                }, 100));
                bar.Controls.Add(TransferUi.Action("Enviar", "ConfirmarEnvioTraspaso", () =>
                {
                    // On failure the dialog stays open with the message and keeps everything
                    // already scanned.
                    try { _a.Enviar(destinos[destino.SelectedIndex].BranchId, cantidades); enviado = true; f.Close(); }
                    catch (Exception ex) { aviso.Text = ex.Message; }
                }, 110));
                var cancelar = TransferUi.Action("Cancelar", "CancelarEnvioTraspaso", f.Close, 110);
                cancelar.BackColor = UiTheme.TextoSuave;
                bar.Controls.Add(cancelar);
                f.Controls.Add(grid); f.Controls.Add(arriba); f.Controls.Add(bar);
                f.ActiveControl = codigo;
                f.ShowDialog(this);
            }
            // The reload runs only after the modal form has been disposed.
            if (enviado) Ejecutar(() => { }, "Envío registrado; la mercancía ya salió de tu inventario.");
        }

        /// <summary>Escanear otra vez el mismo producto suma su cantidad a la línea que ya tiene.</summary>
        public static void Sumar(IDictionary<int, decimal> cantidades, int productoId, decimal cantidad) =>
            cantidades[productoId] = (cantidades.TryGetValue(productoId, out var q) ? q : 0) + cantidad;

        /// <summary>
        /// Cantidades capturadas por clave de producto: solo las mayores a cero; un texto que no es
        /// número o es negativo se rechaza.
        /// </summary>
        public static Dictionary<string, decimal> Capturadas(IEnumerable<KeyValuePair<string, string>> filas)
        {
            var r = new Dictionary<string, decimal>();
            foreach (var f in filas)
            {
                // Null cell values and blank text are skipped rather than treated as zero.
                var t = f.Value?.Trim();
                if (string.IsNullOrEmpty(t)) continue;
                // Parsed with the current culture, so separators follow the machine's settings;
                // "3" gives 3, while "abc" or "-1" throws and cancels the whole capture.
                if (!decimal.TryParse(t, NumberStyles.Number, CultureInfo.CurrentCulture, out var q) || q < 0)
                    throw new ArgumentException("Escribe cantidades válidas: números de cero en adelante.");
                // Zero is dropped, and a repeated key keeps its last positive value; a later 0 for
                // the same key does not remove an earlier one.
                if (q > 0) r[f.Key] = q;
            }
            return r;
        }

        /// <summary>Un envío hacia esta sucursal que aún tiene algo por recibir.</summary>
        public static bool PorRecibir(TransferDocument d, string sucursalId) =>
            d.ToBranchId == sucursalId && (d.Status == "en_transito" || d.Status == "recibido_parcial");

        /// <summary>Un traspaso que llegó a esta sucursal y del que ya se recibió algo.</summary>
        private static bool Devolvible(TransferDocument d, string sucursalId) =>
            d.ToBranchId == sucursalId && (d.Lines ?? new List<TransferLine>()).Any(l => l.ReceivedQuantity > 0);

        private static string Movimiento(TransferDocument d, string sucursalId)
        {
            // A non-empty ReturnOfTransferId marks a return, and direction comes from whether this
            // branch is the origin: a return sent from here reads "Devolución enviada", one
            // arriving reads "Devolución recibida".
            bool devolucion = !string.IsNullOrEmpty(d.ReturnOfTransferId);
            return d.FromBranchId == sucursalId ? (devolucion ? "Devolución enviada" : "Envío") : (devolucion ? "Devolución recibida" : "Recepción");
        }

        private static string EstadoTexto(string status)
        {
            // Statuses not listed are shown with their raw text.
            switch (status)
            {
                case "draft": return "Por confirmar";
                case "pending_send": return "Por sincronizar";
                case "en_transito": return "En tránsito";
                case "recibido_parcial": return "Recibido en parte";
                case "recibido": return "Recibido";
                case "cancelado": return "Cancelado";
                default: return status;
            }
        }

        /// <summary>
        /// Text without an offset is taken as UTC and converted to local time; text that does not
        /// parse is shown unchanged.
        /// </summary>
        private static string Fecha(string utc) =>
            DateTimeOffset.TryParse(utc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var f) ? f.ToLocalTime().ToString("dd/MM/yyyy HH:mm") : utc;
    }
}
