/*
 * Creates a car-wash order for one vehicle. Typing in the search box reloads the vehicle combo,
 * and a vehicle change reloads the services priced for that vehicle's type. Each tick change
 * recomputes the total through the sales totals calculation. The vehicle and service lists in
 * fields are read by index alongside the combo and the checked list, so each must be replaced
 * together with its control's items. Saving sends the vehicle Id and ticked service Ids to the
 * order service, audits the order and closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AllaLia.Core.Dtos;
using AllaLia.Core.Models;

namespace AllaLia.UI.Forms
{
    /// <summary>
    /// Alta de una orden de lavado: vehículo (buscado o nuevo), servicios con el precio de su tipo,
    /// responsable y observaciones. OK = orden creada.
    /// </summary>
    public class NuevaOrdenLavadoForm : Form
    {
        private readonly AppServices _s;
        private TextBox _buscar, _empleado, _obs;
        private ComboBox _vehiculo;
        private CheckedListBox _servicios;
        private Label _lblTotal;
        // Listas paralelas a los elementos del combo y de la lista de servicios.
        private List<Vehiculo> _vehiculos = new List<Vehiculo>();
        private List<ServicioLavado> _mostrados = new List<ServicioLavado>();
        /// <summary>
        /// Active services loaded once when the form opens; each vehicle change filters this list
        /// instead of asking the service again.
        /// </summary>
        private readonly List<ServicioLavado> _catalogo;

        public NuevaOrdenLavadoForm(AppServices s)
        {
            _s = s; _catalogo = s.ServiciosLavado.Listar(true);
            Text = "Nueva orden de lavado"; Icon = UiTheme.AppIcon; StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(540, 640); BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            Etiqueta("Buscar vehículo (placa, marca, modelo o cliente)", 16);
            // Every keystroke reloads from the vehicle service and passes 0, so the first match is
            // selected unless a vehicle has Id 0.
            _buscar = new TextBox { Left = 20, Top = 40, Width = 330 }; _buscar.TextChanged += (a, b) => CargarVehiculos(0);
            var nuevo = new Button { Text = "+ Nuevo vehículo", Left = 360, Top = 36, Width = 160 };
            UiTheme.EstiloBoton(nuevo, UiTheme.Acento); nuevo.Height = 32; nuevo.Click += (a, b) => NuevoVehiculo();
            _vehiculo = new ComboBox { Left = 20, Top = 78, Width = 500, DropDownStyle = ComboBoxStyle.DropDownList };
            _vehiculo.SelectedIndexChanged += (a, b) => CargarServicios();
            Etiqueta("Servicios", 116);
            _servicios = new CheckedListBox { Left = 20, Top = 140, Width = 500, Height = 220, CheckOnClick = true };
            // ItemCheck llega antes de cambiar la marca: se pasa el estado nuevo de esa fila.
            _servicios.ItemCheck += (a, e) => ActualizarTotal(e.Index, e.NewValue == CheckState.Checked);
            _lblTotal = new Label { Left = 20, Top = 366, Width = 500, Height = 28, Font = UiTheme.FuenteGrande, ForeColor = UiTheme.ExitoOscuro };
            Etiqueta("Responsable", 400);
            _empleado = new TextBox { Left = 20, Top = 424, Width = 500 };
            Etiqueta("Observaciones", 460);
            _obs = new TextBox { Left = 20, Top = 484, Width = 500, Height = 70, Multiline = true, ScrollBars = ScrollBars.Vertical };

            var ok = new Button { Text = "Crear orden", Left = 230, Top = 578, Width = 150, Height = 44 };
            var cancel = new Button { Text = "Cancelar", Left = 390, Top = 578, Width = 130, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(ok); UiTheme.EstiloBoton(cancel, UiTheme.TextoSuave); ok.Click += (a, b) => Guardar();
            Controls.AddRange(new Control[] { _buscar, nuevo, _vehiculo, _servicios, _lblTotal, _empleado, _obs, ok, cancel });
            CancelButton = cancel;
            CargarVehiculos(0);
        }

        private void Etiqueta(string texto, int top) { Controls.Add(new Label { Text = texto, Left = 20, Top = top, Width = 500 }); }

        /// <summary>Rellena el combo con la búsqueda y deja marcado el vehículo idMarcar (o el primero).</summary>
        private void CargarVehiculos(int idMarcar)
        {
            _vehiculos = _s.Vehiculos.Listar(_buscar.Text.Trim(), true);
            _vehiculo.Items.Clear();
            foreach (var v in _vehiculos)
                _vehiculo.Items.Add(v.Placa + "  ·  " + (v.Marca + " " + v.Modelo).Trim() + "  ·  " + TiposVehiculo.Nombre(v.Tipo)
                    + (string.IsNullOrEmpty(v.ClienteNombre) ? "" : "  ·  " + v.ClienteNombre));
            // When idMarcar is not among the results, the first vehicle is chosen if there is one;
            // with an empty list the index stays -1.
            int i = _vehiculos.FindIndex(v => v.Id == idMarcar);
            if (i < 0 && _vehiculos.Count > 0) i = 0;
            _vehiculo.SelectedIndex = i;
            // Selecting a vehicle raises SelectedIndexChanged, which reloads the services. Setting
            // -1 on an already cleared combo raises nothing, so the service list is emptied by a
            // direct call.
            if (i < 0) CargarServicios();
        }

        private Vehiculo VehiculoSel() { int i = _vehiculo.SelectedIndex; return i < 0 || i >= _vehiculos.Count ? null : _vehiculos[i]; }

        private void NuevoVehiculo()
        {
            using (var f = new VehiculoEditForm(_s, null))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                var v = _s.Vehiculos.ObtenerPorId(f.VehiculoId);
                // La búsqueda pasa a la placa nueva para que el combo la contenga y la marque.
                _buscar.Text = v == null ? "" : v.Placa;
                // Setting the search text above already reloaded with 0 through TextChanged; this
                // second load selects the new vehicle by its Id.
                CargarVehiculos(f.VehiculoId);
            }
        }

        /// <summary>
        /// Sólo se listan los servicios con precio para el tipo del vehículo; los que ya estaban
        /// marcados siguen marcados al cambiar de vehículo.
        /// </summary>
        private void CargarServicios()
        {
            // The ticked ids are read through the old displayed list before it is replaced,
            // because the checked indices only make sense against that list.
            var marcados = new HashSet<int>(_servicios.CheckedIndices.Cast<int>().Select(i => _mostrados[i].Id));
            var v = VehiculoSel();
            // A service priced at zero or less for this vehicle type is left out. With no vehicle
            // the list is empty, so no ticked index ever reaches v.Tipo.
            _mostrados = v == null ? new List<ServicioLavado>() : _catalogo.Where(x => x.PrecioPara(v.Tipo) > 0).ToList();
            _servicios.Items.Clear();
            foreach (var x in _mostrados)
                _servicios.Items.Add(x.Nombre + "   " + UiTheme.Money(x.PrecioPara(v.Tipo)), marcados.Contains(x.Id));
            ActualizarTotal();
        }

        /// <summary>
        /// cambia and marcado carry the row being toggled and its new state, because the checked
        /// indices do not include that change yet; with no arguments the method totals the current
        /// ticks. For example, with rows 0 and 2 ticked, unticking row 2 passes cambia 2 and
        /// marcado false, leaving only row 0 in the total.
        /// </summary>
        private void ActualizarTotal(int cambia = -1, bool marcado = false)
        {
            var v = VehiculoSel();
            var idx = _servicios.CheckedIndices.Cast<int>().Where(i => i != cambia).ToList();
            if (marcado) idx.Add(cambia);
            // Each ticked service becomes a one-unit sale line at the vehicle-type price, and 0m
            // is passed as the second argument to the totals calculation.
            var lineas = idx.Select(i => new VentaLinea { PrecioUnitario = _mostrados[i].PrecioPara(v.Tipo), Cantidad = 1 }).ToList();
            _lblTotal.Text = "Total: " + UiTheme.Money(_s.Ventas.CalcularTotales(lineas, 0m).Total);
        }

        private void Guardar()
        {
            var v = VehiculoSel();
            // Only a vehicle is required here; the ticked services, responsible person and notes
            // go to the order service as entered.
            if (v == null) { MessageBox.Show("Seleccione o registre el vehículo.", "AllaLia"); return; }
            try
            {
                var ids = _servicios.CheckedIndices.Cast<int>().Select(i => _mostrados[i].Id).ToList();
                int id = _s.OrdenesLavado.Crear(v.Id, ids, _empleado.Text, _obs.Text, _s.Session.UsuarioActual.Id);
                var orden = _s.OrdenesLavado.ObtenerPorId(id);
                // The audit detail uses the new order's folio, or the plate when the order cannot
                // be read back.
                _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "lavado.orden.crear", "ordenes_lavado", id.ToString(), orden == null ? v.Placa : orden.Folio);
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }
}
