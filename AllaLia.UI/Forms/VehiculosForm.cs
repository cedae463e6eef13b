/*
 * A vehicle catalog. VehiculosForm lists vehicles matching its search text, requerying on each
 * keystroke, and opens VehiculoEditForm to create or edit the selected one. As in the user list,
 * _datos holds the vehicles in grid-row order so the current row index picks the object.
 * VehiculoEditForm translates between type combo positions and stored type codes. Its client
 * combo's first entry, with id 0, stands for no client. On save it copies the fields into the
 * given vehicle, or a new one, and creates or updates it through the vehicle service.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using AllaLia.Core.Models;

namespace AllaLia.UI.Forms
{
    /// <summary>Catálogo de vehículos y clientes.</summary>
    public class VehiculosForm : Form
    {
        private readonly AppServices _s;
        private DataGridView _grid;
        private TextBox _buscar;
        private List<Vehiculo> _datos = new List<Vehiculo>();

        public VehiculosForm(AppServices s)
        {
            _s = s; Text = "Vehículos"; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(900, 560); BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;
            var top = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = UiTheme.Header };
            top.Controls.Add(new Label { Text = "  Vehículos y clientes", Left = 0, Top = 0, Width = 900, Height = 50, ForeColor = Color.White, Font = UiTheme.FuenteTitulo, TextAlign = ContentAlignment.MiddleLeft });
            // Every change to the search text triggers a new query through Cargar.
            _buscar = new TextBox { Left = 20, Top = 54, Width = 420 }; _buscar.TextChanged += (_, __) => Cargar();
            top.Controls.Add(_buscar); top.Controls.Add(new Label { Text = "Buscar por placa, marca, modelo o cliente", Left = 450, Top = 58, Width = 350, ForeColor = Color.White });
            _grid = new DataGridView { Dock = DockStyle.Fill }; UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Placa", "Placa", 130)); _grid.Columns.Add(Col("Vehiculo", "Vehículo", 260, true));
            _grid.Columns.Add(Col("Tipo", "Tipo", 130)); _grid.Columns.Add(Col("Color", "Color", 120));
            _grid.Columns.Add(Col("Cliente", "Cliente", 210));
            _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Editar(); };
            var p = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(8) };
            p.Controls.Add(Boton("Nuevo vehículo", UiTheme.Primario, Nuevo)); p.Controls.Add(Boton("Editar", UiTheme.Acento, Editar)); p.Controls.Add(Boton("Desactivar", UiTheme.Peligro, Eliminar));
            // The grid is added first so it docks last and fills the space left between the bottom
            // button panel and the top header panel.
            Controls.Add(_grid); Controls.Add(p); Controls.Add(top); Cargar();
        }

        private void Cargar()
        {
            // The search text is passed unchanged, together with true, and the rows are rebuilt in
            // the returned order.
            _datos = _s.Vehiculos.Listar(_buscar == null ? "" : _buscar.Text, true);
            _grid.Rows.Clear();
            foreach (var v in _datos)
                _grid.Rows.Add(
                    v.Placa,
                    (v.Marca + " " + v.Modelo).Trim(),
                    TiposVehiculo.Nombre(v.Tipo),
                    v.Color,
                    v.ClienteNombre);
        }
        /// <summary>
        /// Returns null without a current row or when the index falls outside _datos.
        /// </summary>
        private Vehiculo Sel()
        {
            int i = _grid.CurrentRow == null ? -1 : _grid.CurrentRow.Index;
            return (i < 0 || i >= _datos.Count) ? null : _datos[i];
        }
        private void Nuevo() { using (var f = new VehiculoEditForm(_s, null)) if (f.ShowDialog(this) == DialogResult.OK) Cargar(); }
        // Reloads even on cancel: a failed save has already written the typed values into v.
        private void Editar() { var v = Sel(); if (v == null) return; using (var f = new VehiculoEditForm(_s, v)) f.ShowDialog(this); Cargar(); }
        /// <summary>
        /// Asks for confirmation first, and reloads only after Eliminar has been called.
        /// </summary>
        private void Eliminar() { var v = Sel(); if (v == null) return; if (MessageBox.Show("¿Desactivar el vehículo " + v.Placa + "?", "AllaLia", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) { _s.Vehiculos.Eliminar(v.Id); Cargar(); } }
        private static DataGridViewTextBoxColumn Col(string n, string h, int w, bool fill = false) { var c = new DataGridViewTextBoxColumn { Name = n, HeaderText = h, Width = w }; if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill; return c; }
        /// <summary>
        /// Adapts a parameterless action to the Click event and gives all buttons the same 165×42
        /// size.
        /// </summary>
        private static Button Boton(string t, Color c, Action a) { var b = new Button { Text = t, Width = 165, Height = 42, Margin = new Padding(4) }; UiTheme.EstiloBoton(b, c); b.Click += (_, __) => a(); return b; }
    }

    /// <summary>Alta/edición de vehículo con selección de cliente.</summary>
    public class VehiculoEditForm : Form
    {
        private readonly AppServices _s;
        private readonly Vehiculo _item;
        private TextBox _placa, _marca, _modelo, _color, _notas;
        private ComboBox _tipo, _cliente;
        /// <summary>
        /// Set by Guardar: the id Crear returns for a new vehicle, or the existing Id when editing.
        /// </summary>
        public int VehiculoId { get; private set; }

        public VehiculoEditForm(AppServices s, Vehiculo item)
        {
            _s = s; _item = item; Text = item == null ? "Nuevo vehículo" : "Editar vehículo";
            StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(520, 650); BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;
            int y = 18; _placa = Campo("Placa o identificador", ref y); _marca = Campo("Marca", ref y); _modelo = Campo("Modelo", ref y); _color = Campo("Color", ref y);
            Controls.Add(new Label { Text = "Tipo de vehículo", Left = 20, Top = y, Width = 475 }); y += 24;
            // Positions 0, 1 and 2 must stay in this order. Cargar and Guardar map them to "auto",
            // "suv_pickup" and "moto".
            _tipo = new ComboBox { Left = 20, Top = y, Width = 475, DropDownStyle = ComboBoxStyle.DropDownList }; _tipo.Items.AddRange(new object[] { "Automóvil", "SUV / Pickup", "Motocicleta" }); Controls.Add(_tipo); y += 52;
            Controls.Add(new Label { Text = "Cliente (opcional)", Left = 20, Top = y, Width = 475 }); y += 24;
            // Entry 0 is the "(sin cliente)" placeholder with Id 0. ClienteOpcion has no ToString,
            // so DisplayMember makes the combo show Nombre.
            _cliente = new ComboBox { Left = 20, Top = y, Width = 475, DropDownStyle = ComboBoxStyle.DropDownList }; _cliente.Items.Add(new ClienteOpcion { Id = 0, Nombre = "(sin cliente)" }); foreach (var c in _s.Clientes.Listar(true)) _cliente.Items.Add(new ClienteOpcion { Id = c.Id, Nombre = c.Nombre }); _cliente.DisplayMember = "Nombre"; Controls.Add(_cliente); y += 52;
            _notas = Campo("Notas", ref y);
            // The buttons have a fixed Top. The notes box starts at 498 after four 76-pixel fields
            // and two 76-pixel combo blocks from y=18, so the buttons clear it at 585.
            var ok = new Button { Text = "Guardar", Left = 220, Top = 585, Width = 135, Height = 44 }; var cancel = new Button { Text = "Cancelar", Left = 365, Top = 585, Width = 130, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(ok); UiTheme.EstiloBoton(cancel, UiTheme.TextoSuave); ok.Click += (_, __) => Guardar(); Controls.Add(ok); Controls.Add(cancel); AcceptButton = ok; CancelButton = cancel;
            // Defaults are set first and Cargar then overrides them, so a new vehicle starts as an
            // automobile with no client.
            _tipo.SelectedIndex = 0; _cliente.SelectedIndex = 0; if (item != null) Cargar(item);
        }
        private TextBox Campo(string etiqueta, ref int y) { Controls.Add(new Label { Text = etiqueta, Left = 20, Top = y, Width = 475 }); y += 24; var t = new TextBox { Left = 20, Top = y, Width = 475 }; Controls.Add(t); y += 52; return t; }
        /// <summary>
        /// Any type code other than "suv_pickup" or "moto" shows as position 0. A null ClienteId
        /// matches the placeholder, and a client id not in the list leaves the placeholder
        /// selected.
        /// </summary>
        private void Cargar(Vehiculo x) { _placa.Text = x.Placa; _marca.Text = x.Marca; _modelo.Text = x.Modelo; _color.Text = x.Color; _notas.Text = x.Notas; _tipo.SelectedIndex = x.Tipo == "suv_pickup" ? 1 : x.Tipo == "moto" ? 2 : 0; for (int i = 0; i < _cliente.Items.Count; i++) if (((ClienteOpcion)_cliente.Items[i]).Id == (x.ClienteId ?? 0)) { _cliente.SelectedIndex = i; break; } }
        private void Guardar()
        {
            try
            {
                var v = _item ?? new Vehiculo();
                var c = _cliente.SelectedItem as ClienteOpcion;
                v.Placa = _placa.Text;
                v.Marca = _marca.Text.Trim(); v.Modelo = _modelo.Text.Trim(); v.Color = _color.Text.Trim(); v.Notas = _notas.Text.Trim();
                // Positions are mapped back to codes. Position 0, or anything other than 1 or 2,
                // saves as "auto".
                v.Tipo = _tipo.SelectedIndex == 1 ? "suv_pickup" : (_tipo.SelectedIndex == 2 ? "moto" : "auto");
                // The placeholder, or any id of 0 or below, is stored as null.
                v.ClienteId = c == null || c.Id <= 0 ? (int?)null : c.Id;
                // Every save marks the vehicle active, including one being edited.
                v.Activo = true;
                // Create and update are split: a new vehicle goes to Crear, and an existing one
                // keeps its Id and goes to Actualizar.
                VehiculoId = _item == null ? _s.Vehiculos.Crear(v) : v.Id;
                if (_item != null) _s.Vehiculos.Actualizar(v);
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "AllaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
        /// <summary>
        /// Holds the id and display name of one client choice, with Id 0 meaning no client.
        /// </summary>
        private class ClienteOpcion { public int Id { get; set; } public string Nombre { get; set; } }
    }
}
