/*
 * Sits between the screens and the repositories for products, categories and stock. It trims and
 * validates products, and it revives inactive categories and products that match by name or
 * barcode instead of inserting duplicates. A scanned value is resolved by barcode first and then
 * by key, and only sellable items are kept. Manual adjustments and internal-supply consumption are
 * recorded as movements through the inventory repository's AplicarMovimiento; neither one edits
 * Existencia on the loaded product. CSV import runs each row through CrearCategoria, Normalizar,
 * Validar and Crear, so imported rows follow the same rules as manual edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using AllaLia.Core.Dtos;
using AllaLia.Core.Interfaces;
using AllaLia.Core.Models;

namespace AllaLia.Services
{
    public class ProductoService
    {
        private readonly IProductoRepository  _productos;
        private readonly ICategoriaRepository _categorias;
        private readonly IInventarioRepository _inventario;

        public ProductoService(IProductoRepository productos,
                               ICategoriaRepository categorias,
                               IInventarioRepository inventario)
        {
            _productos  = productos;
            _categorias = categorias;
            _inventario = inventario;
        }

        public List<Categoria> ListarCategorias(bool soloActivas = true)
            => _categorias.Listar(soloActivas);

        public int CrearCategoria(string nombre)
        {
            if (string.IsNullOrWhiteSpace(nombre)) throw new ArgumentException("El nombre de la categoría es obligatorio.");
            // Trimming before the lookup means "  Jabón " and "Jabón" are searched and stored as
            // the same name.
            nombre = nombre.Trim();
            // reactiva si existe (aunque esté inactiva); si existe activa, lanza duplicado
            var existente = _categorias.ObtenerPorNombreIncluyendoInactivas(nombre);
            if (existente != null)
            {
                if (existente.Activo) throw new ArgumentException("Ya existe una categoría con ese nombre.");
                // The stored name is replaced with the caller's trimmed spelling when an inactive
                // category is revived.
                existente.Activo = true; existente.Nombre = nombre;
                _categorias.Actualizar(existente);
                return existente.Id;
            }
            // New categories are created active, and the repository's return value is handed back
            // as the id.
            return _categorias.Crear(new Categoria { Nombre = nombre, Activo = true });
        }
        public void ActualizarCategoria(Categoria c)    => _categorias.Actualizar(c);
        public void EliminarCategoria(int id)           => _categorias.Eliminar(id);

        public List<Producto> Listar(bool soloActivos = true) => _productos.Listar(soloActivos);
        public List<Producto> Buscar(string termino, int limite = 50) => _productos.Buscar(termino, limite);
        public List<Producto> ListarVendibles(bool soloActivos = true)
            => _productos.Listar(soloActivos).Where(p => p.EsVendible).ToList();
        public List<Producto> ListarInsumos(bool soloActivos = true)
            => _productos.Listar(soloActivos).Where(p => p.EsInsumo).ToList();
        /// <summary>
        /// Filtering happens in memory after the repository call, so the limit applies before
        /// filtering: a search limited to 50 can return fewer than 50 sellable items even when more
        /// match.
        /// </summary>
        public List<Producto> BuscarVendibles(string termino, int limite = 50)
            => _productos.Buscar(termino, limite).Where(p => p.EsVendible).ToList();
        public List<Producto> BuscarInsumos(string termino, int limite = 50)
            => _productos.Buscar(termino, limite).Where(p => p.EsInsumo).ToList();
        public List<Producto> ListarBajoStock() => _productos.ListarBajoStock();

        public Producto ObtenerPorId(int id) => _productos.ObtenerPorId(id);

        // Para la Caja: busca por código exacto, luego por clave.
        public Producto BuscarParaVenta(string codigoOClave)
        {
            // Blank input returns null without querying.
            if (string.IsNullOrWhiteSpace(codigoOClave)) return null;
            codigoOClave = codigoOClave.Trim();
            // The barcode wins: if a value is one product's barcode and another product's key, the
            // barcode product is chosen.
            var p = _productos.ObtenerPorCodigo(codigoOClave) ??
                    _productos.ObtenerPorClave(codigoOClave);
            // A match that is not sellable, such as a supply-only item, comes back null, the same
            // as no match.
            return p != null && p.EsVendible ? p : null;
        }

        /// <summary>
        /// Interpreta un valor escaneado en Caja.
        /// </summary>
        public EscaneoResultado InterpretarEscaneo(string codigo)
        {
            // The method never returns null; for blank input the result's Producto is simply left
            // unassigned.
            var resultado = new EscaneoResultado();
            if (string.IsNullOrWhiteSpace(codigo))
                return resultado;

            resultado.Producto = BuscarParaVenta(codigo.Trim());
            return resultado;
        }

        /// <summary>
        /// Throws ArgumentException with a user-facing message on the first rule that fails and
        /// leaves the product unchanged.
        /// </summary>
        public void Validar(Producto p)
        {
            if (p == null) throw new ArgumentNullException("p");
            if (string.IsNullOrWhiteSpace(p.Nombre)) throw new ArgumentException("El nombre del producto es obligatorio.");
            if (p.PrecioVenta < 0 || p.Costo < 0) throw new ArgumentException("Los precios no pueden ser negativos.");
            if (p.PrecioMayoreo.HasValue && p.PrecioMayoreo.Value < 0) throw new ArgumentException("El precio de mayoreo no puede ser negativo.");
            if (p.Existencia < 0) throw new ArgumentException("La existencia no puede ser negativa.");
            if (p.StockMinimo < 0) throw new ArgumentException("El stock mínimo no puede ser negativo.");
            // At least one of EsVendible and EsInsumo must be set, and both together is allowed.
            if (!p.EsVendible && !p.EsInsumo) throw new ArgumentException("Selecciona si el artículo es producto de venta, insumo interno o ambos.");
            // The product's own Id is passed so that updating a product does not clash with its
            // own barcode; a blank barcode skips the check.
            if (!string.IsNullOrWhiteSpace(p.CodigoBarras) && _productos.ExisteCodigo(p.CodigoBarras.Trim(), p.Id))
                throw new ArgumentException("Ya existe un producto con ese código de barras.");
        }

       public int Crear(Producto p, int? usuarioId = null)
        {
            if (p == null) throw new ArgumentNullException("p");
            // Normalizing before the lookup lets a barcode with surrounding spaces find the stored
            // product.
            Normalizar(p);
            // Si el código ya existe pero está desactivado, reactívalo (actualizando) en vez de fallar.
            var viejo = string.IsNullOrWhiteSpace(p.CodigoBarras) ? null : _productos.ObtenerPorCodigoIncluyendoInactivos(p.CodigoBarras);
            // The incoming data takes over the inactive product's Id and overwrites it through the
            // variant that also receives the user id and a reason text.
            if (viejo != null && !viejo.Activo)
            {
                p.Id = viejo.Id; p.Activo = true;
                Validar(p);
                _productos.ActualizarIncluyendoExistencia(p, usuarioId, "Reactivación de producto", p.CodigoBarras);
                return p.Id;
            }
            // An active product with the same barcode is not handled here; the ExisteCodigo check
            // inside Validar is what stops it.
            Validar(p);
            // Activo is forced to true after validation, so a caller cannot create an inactive
            // product.
            p.Activo = true;
            return _productos.Crear(p);
        }

        public void Actualizar(Producto p)
        {
            if (p == null) throw new ArgumentNullException("p");
            Normalizar(p);
            Validar(p);
            // This uses plain Actualizar, not the IncluyendoExistencia variant used by
            // reactivation and import.
            _productos.Actualizar(p);
        }

        public void Eliminar(int id) => _productos.Eliminar(id);

        /// <summary>
        /// Blank barcode and key become null rather than empty strings. Unidad falls back to
        /// "pieza" only when null or empty, so a whitespace-only unit is kept. Nombre is trimmed
        /// but may stay null, which Validar then rejects.
        /// </summary>
        private static void Normalizar(Producto p)
        {
            p.Nombre        = p.Nombre?.Trim();
            p.CodigoBarras  = string.IsNullOrWhiteSpace(p.CodigoBarras) ? null : p.CodigoBarras.Trim();
            p.Clave         = string.IsNullOrWhiteSpace(p.Clave) ? null : p.Clave.Trim();
            if (string.IsNullOrEmpty(p.Unidad)) p.Unidad = "pieza";
        }

        // ---------------- INVENTARIO ----------------
        // Ajuste MANUAL (entrada/merma/corrección). Se valida que el producto exista y que la
        // existencia resultante no quede negativa.
        public decimal AjustarInventario(int productoId, decimal delta, string tipo, string motivo, int usuarioId)
        {
            // Tipo defaults to "ajuste" when null or empty, and the reason is trimmed before it is
            // saved.
            if (string.IsNullOrWhiteSpace(motivo)) throw new ArgumentException("El motivo del ajuste es obligatorio.");
            var p = _productos.ObtenerPorId(productoId);
            if (p == null) throw new ArgumentException("El producto no existe.");
            // Delta is signed. With Existencia 5, a delta of -7 gives -2 and is refused, while -5
            // gives exactly 0 and is allowed. Unlike RegistrarConsumoInsumo, Activo and EsInsumo
            // are not checked here.
            if (p.Existencia + delta < 0) throw new ArgumentException("La existencia resultante no puede ser negativa.");
            var mov = new InventarioMovimiento
            {
                ProductoId = productoId,
                Tipo       = string.IsNullOrEmpty(tipo) ? "ajuste" : tipo,
                Cantidad   = delta,
                Motivo     = motivo.Trim(),
                UsuarioId  = usuarioId,
                Fecha      = DateTime.Now
            };
            // The returned decimal is whatever AplicarMovimiento returns; the stock change happens
            // there, not on p.
            return _inventario.AplicarMovimiento(mov);
        }


        /// <summary>
        /// Descuenta un insumo interno (detergente, suavitel, etc.) sin pasar por una venta ni por Caja.
        /// No genera recibo y queda registrado en el kardex.
        /// </summary>
        public decimal RegistrarConsumoInsumo(int productoId, decimal cantidad, string referencia, string motivo, int usuarioId)
        {
            // Quantity arrives positive and is stored negated. Consuming 2.5 with Existencia 3
            // records -2.5. With Existencia 2 the call throws and shows the available amount with
            // up to three decimals.
            if (cantidad <= 0) throw new ArgumentException("La cantidad consumida debe ser mayor a cero.");
            var p = _productos.ObtenerPorId(productoId);
            // Inactive items are rejected, and so are items not marked as supplies.
            if (p == null || !p.Activo) throw new ArgumentException("El insumo no existe o está inactivo.");
            if (!p.EsInsumo) throw new ArgumentException("El artículo seleccionado no está clasificado como insumo interno.");
            if (p.Existencia < cantidad)
                throw new ArgumentException("Existencia insuficiente de '" + p.Nombre + "'. Disponible: " + p.Existencia.ToString("0.###") + ".");

            // A blank reason gets a default text, and a blank reference is stored as null.
            var motivoFinal = string.IsNullOrWhiteSpace(motivo) ? "Consumo operativo del lavado" : motivo.Trim();
            var mov = new InventarioMovimiento
            {
                ProductoId = productoId,
                Tipo       = "consumo_lavado",
                Cantidad   = -cantidad,
                Motivo     = motivoFinal,
                Referencia = string.IsNullOrWhiteSpace(referencia) ? null : referencia.Trim(),
                UsuarioId  = usuarioId,
                Fecha      = DateTime.Now
            };
            return _inventario.AplicarMovimiento(mov);
        }
        // Kárdex de un producto (movimientos = histórico de su existencia)
        public List<InventarioMovimiento> HistorialInventario(int productoId, int limite = 100)
            => _inventario.ListarPorProducto(productoId, limite);

        // ---------------- IMPORTAR / EXPORTAR CSV ----------------
        // Columnas (en orden): codigo_barras;nombre;precio_venta;costo;existencia;categoria;clave
        public ResultadoImport ImportarProductos(string ruta, int? usuarioId = null)
        {
            // Rows are processed one by one, so each row either updates a product matched by
            // barcode (active or not) or creates one through Crear. Failures are counted per row
            // and do not stop the import.
            var r = new ResultadoImport();
            // The whole file is read at once; an empty file returns zero counts without loading
            // categories.
            var lineas = System.IO.File.ReadAllLines(ruta);
            if (lineas.Length == 0) return r;

            // detectar separador por la primera fila
            char sep = lineas[0].Contains(";") ? ';' : ',';

            // Active categories are loaded once into a case-insensitive map, and categories
            // created during the import are added to it. Later rows that reuse a name therefore
            // skip the repository.
            var mapaCat = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var c in _categorias.Listar(true))
                if (!mapaCat.ContainsKey(c.Nombre)) mapaCat[c.Nombre] = c.Id;

            // saltar encabezado si no es numérico
            int inicio = 0;
            {
                var primeraFila = PartirCsv(lineas[0], sep);
                // The first row is skipped as a header only when it has at least two columns and
                // its third column (price) does not parse as a number after "$" and spaces are
                // removed.
                if (primeraFila.Length >= 2 && !decimal.TryParse(Limpia(Columna(primeraFila, 2)), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out _)) inicio = 1;
            }

            for (int i = inicio; i < lineas.Length; i++)
            {
                // Blank lines are skipped and are not counted as errors.
                var linea = (lineas[i] ?? "").Trim();
                if (linea.Length == 0) continue;
                var cols = PartirCsv(linea, sep);
                try
                {
                    string codigo   = Columna(cols, 0);
                    string nombre   = Columna(cols, 1);
                    // i + 1 is the 1-based line of the file, counting the header.
                    if (string.IsNullOrWhiteSpace(nombre)) { r.Errores++; Mensaje(r, "Fila " + (i + 1) + ": sin nombre."); continue; }

                    // Price is required. Cost, stock, wholesale price and minimum stock are null
                    // when blank, and below null means "keep the current value" on update and "use
                    // 0" on create.
                    decimal precio  = ParseDecRequerido(Columna(cols, 2), "precio");
                    decimal? costo  = ParseDecOpcional(Columna(cols, 3), "costo");
                    decimal? exist  = ParseDecOpcional(Columna(cols, 4), "existencia");
                    string categoria = Columna(cols, 5);
                    string clave = Columna(cols, 6);

                    // Columnas 7+ (opcionales): precio_mayoreo;stock_minimo
                    decimal? mayoreo = ParseDecOpcional(Columna(cols, 7), "precio mayoreo");
                    decimal? stockMin = ParseDecOpcional(Columna(cols, 8), "stock mínimo");

                    int? categoriaId = null;
                    if (!string.IsNullOrWhiteSpace(categoria))
                    {
                        categoria = categoria.Trim();
                        int catId;
                        // An unknown name goes through CrearCategoria, which may revive an
                        // inactive category instead of inserting a new one.
                        if (!mapaCat.TryGetValue(categoria, out catId)) { catId = CrearCategoria(categoria); mapaCat[categoria] = catId; }
                        categoriaId = catId;
                    }

                    // Rows without a barcode never match and always create a new product.
                    var existente = string.IsNullOrWhiteSpace(codigo) ? null : _productos.ObtenerPorCodigoIncluyendoInactivos(codigo.Trim());
                    if (existente != null)
                    {
                        existente.Nombre = nombre.Trim();
                        existente.PrecioVenta = precio;
                        if (costo.HasValue) existente.Costo = costo.Value;
                        if (exist.HasValue) existente.Existencia = exist.Value;
                        if (categoriaId.HasValue) existente.CategoriaId = categoriaId;
                        if (!string.IsNullOrWhiteSpace(clave)) existente.Clave = clave.Trim();
                        // A wholesale price of 0 or less clears it to null, while a blank cell
                        // leaves the current value.
                        if (mayoreo.HasValue) existente.PrecioMayoreo = mayoreo.Value > 0 ? (decimal?)mayoreo.Value : null;
                        if (stockMin.HasValue) existente.StockMinimo = stockMin.Value;
                        // Any matched row reactivates the product.
                        existente.Activo = true;
                        Validar(existente);
                        Normalizar(existente);
                        // The file name alone, not the full path, is passed as the movement
                        // reference.
                        _productos.ActualizarIncluyendoExistencia(existente, usuarioId, "Importación CSV", System.IO.Path.GetFileName(ruta));
                        r.Actualizados++;
                    }
                    else
                    {
                        var n = new Producto
                        {
                            CodigoBarras = string.IsNullOrWhiteSpace(codigo) ? null : codigo.Trim(),
                            Clave        = string.IsNullOrWhiteSpace(clave) ? null : clave.Trim(),
                            Nombre = nombre.Trim(),
                            CategoriaId = categoriaId,
                            PrecioVenta = precio,
                            Costo = costo ?? 0,
                            Existencia = exist ?? 0,
                            StockMinimo = stockMin ?? 0,
                            PrecioMayoreo = (mayoreo.HasValue && mayoreo.Value > 0) ? (decimal?)mayoreo.Value : null,
                            Unidad = "pieza"
                        };
                        // Crear applies Normalizar and Validar, so a duplicate active barcode or a
                        // negative value fails the row.
                        Crear(n, usuarioId);
                        r.Creados++;
                    }
                }
                catch (Exception ex)
                {
                    // Rows saved before a failing row stay saved.
                    r.Errores++;
                    Mensaje(r, "Fila " + (i + 1) + ": " + ex.Message);
                }
            }
            return r;
        }

        /// <summary>
        /// Only the first 15 messages are kept, but Errores still counts every failed row.
        /// </summary>
        private static void Mensaje(ResultadoImport r, string m) { if (r.Mensajes.Count < 15) r.Mensajes.Add(m); }
        /// <summary>
        /// Missing columns read as "", so short rows behave as if their optional fields were blank.
        /// </summary>
        private static string Columna(string[] cols, int i) { return (i < 0 || i >= cols.Length) ? "" : cols[i].Trim(); }
        private static string Limpia(string s) { return (s ?? "").Replace("$", "").Replace(" ", "").Trim(); }
        private static decimal ParseDecRequerido(string s, string campo)
        {
            s = Limpia(s);
            if (string.IsNullOrEmpty(s)) throw new FormatException("El " + campo + " es obligatorio.");
            // The comma becomes the decimal point after "$" and spaces are removed: "$ 12,50" →
            // "12,50" → "12.50" → 12.50.
            s = s.Replace(",", ".");
            decimal v;
            if (!decimal.TryParse(s, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out v))
                throw new FormatException("El " + campo + " no es un número válido.");
            return v;
        }
        /// <summary>
        /// A blank value gives null; any other value follows the same parsing and errors as a
        /// required field.
        /// </summary>
        private static decimal? ParseDecOpcional(string s, string campo)
        {
            s = Limpia(s);
            if (string.IsNullOrEmpty(s)) return null;
            return ParseDecRequerido(s, campo);
        }
        /// <summary>
        /// Quotes toggle a quoted state and are dropped, and separators inside quotes stay in the
        /// field. With ';', the line "a;b";3 splits into a;b and 3. Every line yields at least one
        /// field.
        /// </summary>
        private static string[] PartirCsv(string linea, char sep)
        {
            var lista = new System.Collections.Generic.List<string>();
            var actual = new System.Text.StringBuilder();
            bool enComillas = false;
            foreach (char ch in linea)
            {
                if (ch == '"') { enComillas = !enComillas; continue; }
                if (ch == sep && !enComillas) { lista.Add(actual.ToString()); actual.Length = 0; continue; }
                actual.Append(ch);
            }
            lista.Add(actual.ToString());
            return lista.ToArray();
        }
    }

    /// <summary>
    /// Running totals for one import: Creados, Actualizados and Errores counted per row, plus the
    /// capped list of error messages.
    /// </summary>
    public class ResultadoImport
    {
        public int Creados { get; set; }
        public int Actualizados { get; set; }
        public int Errores { get; set; }
        public System.Collections.Generic.List<string> Mensajes { get; } = new System.Collections.Generic.List<string>();
    }
}
