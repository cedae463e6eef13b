/*
 * Looks up one product's stock across branches through the injected search delegate and fills a
 * six-column grid with the reply. Buscar runs from the button or from Enter in the text box. It
 * cancels the previous token source before starting a new one, and only the search whose source is
 * still current may write results or errors.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AllaLia.UI.Forms;
using Kodomo.Access.BranchStock;

namespace AllaLia.UI.Transfers
{
    /// <summary>
    /// Existencias de un producto en las otras sucursales. Una búsqueda nueva o el cierre cancelan
    /// la anterior, y una respuesta que llega tarde se descarta.
    /// </summary>
    public class StockSucursalesForm : Form
    {
        private readonly Func<StockQuery, CancellationToken, Task<StockSearchReply>> _buscar;
        private readonly TextBox _texto = new TextBox { Width = 420, MaxLength = 100, AccessibleName = "Producto a buscar" };
        private readonly DataGridView _grid = new DataGridView { Dock = DockStyle.Fill };
        private readonly Label _estado = TransferUi.Copy("Escribe la clave, el código o el nombre del producto.", 10, false);
        /// <summary>
        /// Source of the newest search; each search compares its own source against it to tell
        /// whether its reply is stale.
        /// </summary>
        private CancellationTokenSource _cts;

        public StockSucursalesForm(Func<StockQuery, CancellationToken, Task<StockSearchReply>> buscar)
        {
            _buscar = buscar;
            TransferUi.Setup(this, "Existencias en sucursales", 760, 480);
            UiTheme.EstiloGrid(_grid);
            foreach (var (nombre, ancho) in new[] { ("Sucursal", 150), ("Clave", 90), ("Código", 120), ("Producto", 220), ("Unidad", 70), ("Existencia", 90) })
                _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = nombre, FillWeight = ancho });
            _grid.Columns[5].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;

            var fila = TransferUi.Row();
            fila.Dock = DockStyle.Top; fila.Padding = new Padding(10, 6, 10, 0);
            fila.Controls.Add(_texto);
            fila.Controls.Add(TransferUi.Action("Buscar", "BuscarStockSucursales", Buscar, 110));
            _estado.Dock = DockStyle.Bottom; _estado.Padding = new Padding(10, 0, 0, 8);
            Controls.Add(_grid); Controls.Add(_estado); Controls.Add(fila);
            // Sin AcceptButton: Enter llega al KeyDown del cuadro (también el del lector).
            _texto.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Buscar(); } };
            // Closing cancels any search still running so its reply is never applied.
            FormClosed += (s, e) => _cts?.Cancel();
        }

        private async void Buscar()
        {
            _cts?.Cancel();
            // The local copy identifies this search after the await, when _cts may already belong
            // to a newer one.
            var cts = _cts = new CancellationTokenSource();
            _estado.Text = "Buscando…";
            try
            {
                // Cancellation comes back as OperationCanceledException and is ignored; any other
                // error is shown only if this search is still current and the form is open.
                var reply = await _buscar(new StockQuery { Text = _texto.Text.Trim() }, cts.Token);
                // A reply from a superseded search, or one arriving after the form is disposed, is
                // dropped.
                if (cts != _cts || IsDisposed) return;
                // A null reply or a null row list counts as no results.
                var filas = reply?.Rows ?? new List<StockRow>();
                _grid.Rows.Clear();
                foreach (var r in filas) _grid.Rows.Add(r.BranchName, r.Code, r.Barcode, r.Name, r.Unit, r.Quantity.ToString("0.###"));
                _estado.Text = filas.Count == 0 ? "Ninguna sucursal tiene ese producto." : filas.Count + " resultado(s).";
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (cts == _cts && !IsDisposed) _estado.Text = ex.Message; }
        }
    }
}
