/*
 * Keeps shared supplier-invoice receptions in SQLite, where several tills add lines to one open
 * reception until one of them turns it into a purchase, and also does CRUD for car-wash services.
 * Every reception write opens its own connection and transaction. It first checks the OperacionRed
 * log, so a repeated request returns the stored result, and then records the operation before
 * commit. The revision counter on the reception header goes up on each real change. CambiarPartida
 * and Confirmar reject a stale revision, and ExigirAbierta blocks any edit once compra_id is set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using AllaLia.Core.Interfaces;
using AllaLia.Core.Models;
using Dapper;
using Microsoft.Data.Sqlite;

namespace AllaLia.Data.Repositories
{
    /// <summary>
    /// Each public write method runs as a single transaction: look up the prior operation, read the
    /// header, check its state, change the lines, bump the revision, log the operation, then
    /// commit.
    /// </summary>
    public sealed class RecepcionCompartidaRepository : RepositoryBase
    {
        /// <summary>
        /// Caps distinct products per reception; only checked when a new line would be inserted, so
        /// existing lines can still grow.
        /// </summary>
        private const int MaxPartidas = 300;
        /// <summary>
        /// Upper bound shared by quantity and unit cost in ValidarCantidad.
        /// </summary>
        private static readonly decimal MaxNumero = 999999999m;
        public RecepcionCompartidaRepository(IDbConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// Ends with a trailing space so callers can append a WHERE clause directly.
        /// </summary>
        private const string Encabezado =
            @"SELECT r.id, r.proveedor_id AS ProveedorId, p.nombre AS Proveedor,
            r.folio, r.revision, r.compra_id AS CompraId
            FROM recepciones_compartidas r JOIN proveedores p ON p.id=r.proveedor_id ";

        private const string Partidas =
            @"SELECT l.producto_id AS ProductoId, p.nombre, p.unidad, p.activo,
            l.cantidad, l.costo_unitario AS CostoUnitario
            FROM recepciones_partidas l JOIN productos p ON p.id=l.producto_id WHERE l.recepcion_id=@id ";

        /// <summary>
        /// Lists only receptions with no purchase yet, newest id first, capped at 60 rows.
        /// </summary>
        public List<RecepcionCompartida> Pendientes()
        {
            using var c = Open();
            return c.Query<RecepcionCompartida>(Encabezado +
                "WHERE r.compra_id IS NULL ORDER BY r.id DESC LIMIT 60").AsList();
        }

        /// <summary>Abre una factura estable o devuelve la que ya tiene el proveedor y folio.</summary>
        public int Abrir(int proveedorId, string folio)
        {
            // Trimming happens before the checks, so a folio of only spaces counts as empty.
            folio = folio?.Trim();
            if (proveedorId <= 0 || string.IsNullOrEmpty(folio) || folio.Length > 100 ||
                folio.Any(char.IsControl))
                throw new ArgumentException("Selecciona un proveedor e ingresa el folio de su factura (hasta 100 caracteres).");
            // Lookup uses the upper-cased folio, so "abc-1" and "ABC-1" from the same supplier
            // open the same reception, while the folio column keeps the casing as typed.
            var datos = new { proveedorId, folio, normalizado = folio.ToUpperInvariant() };
            using var c = Open();
            using var tx = c.BeginTransaction();
            // An existing reception is returned even if the supplier has since been deactivated;
            // the active check applies only to new receptions.
            var existente = c.ExecuteScalar<int?>(
                @"SELECT id FROM recepciones_compartidas WHERE proveedor_id=@proveedorId AND folio_normalizado=@normalizado",
                datos, tx);
            if (existente != null) return existente.Value;
            if (c.ExecuteScalar<int>(
                "SELECT COUNT(*) FROM proveedores WHERE id=@proveedorId AND activo=1", datos, tx) != 1)
                throw new ArgumentException("Selecciona un proveedor activo.");
            // The INSERT and last_insert_rowid run on the same connection inside the transaction,
            // so the id returned is that of this row.
            int id = c.ExecuteScalar<int>(@"INSERT INTO recepciones_compartidas (proveedor_id,folio,folio_normalizado)
                    VALUES (@proveedorId,@folio,@normalizado); SELECT last_insert_rowid();", datos, tx);
            tx.Commit();
            return id;
        }

        public RecepcionCompartida Obtener(int id)
        {
            using var c = (SqliteConnection)Open();
            // The cast reaches the SqliteConnection overload that opens a deferred transaction, so
            // the header and lines are read together without taking a write lock up front.
            using var tx = c.BeginTransaction(deferred: true);
            var recepcion = LeerEncabezado(c, tx, id);
            recepcion.Lineas = LeerPartidas(c, tx, id);
            return recepcion;
        }

        /// <summary>
        /// Resolves the scanned text to a product id and adds one piece for non-bulk products; bulk
        /// ("granel") products get a line at quantity zero for the weight to be typed later.
        /// </summary>
        public int Escanear(int id, string codigo, OperacionRed operacion)
        {
            codigo = codigo?.Trim();
            if (string.IsNullOrEmpty(codigo) || codigo.Length > 100 || codigo.Any(char.IsControl))
                throw new ArgumentException("Escanea un código de barras o captura una clave válida.");
            return GuardarPartida(id, operacion, (c, tx) =>
            {
                // An exact barcode match among active products wins over a SKU match.
                var barras = c.ExecuteScalar<int?>(
                    "SELECT id FROM productos WHERE activo=1 AND codigo_barras=@codigo", new { codigo }, tx);
                if (barras != null) return barras.Value;
                // LIMIT 2 is enough to tell a single SKU match from an ambiguous one without
                // reading every duplicate.
                var claves = c.Query<int>("SELECT id FROM productos WHERE activo=1 AND clave=@codigo LIMIT 2",
                    new { codigo }, tx).AsList();
                if (claves.Count == 0) throw new ArgumentException("Código sin producto activo. Da de alta el producto o vuelve a escanear cuando esté disponible.");
                if (claves.Count > 1) throw new ArgumentException("Esa clave identifica varias fichas. Escanea el código de barras o elige el producto en Buscar producto.");
                return claves[0];
            }, escaneo: true);
        }

        /// <summary>
        /// Adds the chosen product with no increment: a new line starts at quantity 0, and an
        /// existing line is left unchanged.
        /// </summary>
        public int Agregar(int id, int productoId, OperacionRed operacion) =>
            GuardarPartida(id, operacion, (c, tx) => productoId, escaneo: false);

        public int AltaProducto(int id, Producto producto, OperacionRed operacion)
        {
            return GuardarPartida(id, operacion, (c, tx) =>
            {
                // A code or SKU is refused if it matches either column of any product, active or
                // not, ignoring case; a null value skips its half of the check.
                if (c.ExecuteScalar<int>(@"SELECT COUNT(*) FROM productos
                    WHERE (@CodigoBarras IS NOT NULL AND (codigo_barras=@CodigoBarras COLLATE NOCASE OR clave=@CodigoBarras COLLATE NOCASE))
                       OR (@Clave IS NOT NULL AND (codigo_barras=@Clave COLLATE NOCASE OR clave=@Clave COLLATE NOCASE))",
                    producto, tx) > 0)
                    throw new ArgumentException("El código o el SKU ya pertenece a un producto. Búscalo en el catálogo.");
                return ProductoRepository.Crear(c, tx, producto);
            }, escaneo: false);
        }

        /// <summary>
        /// The resolver runs inside the transaction after the open-state check, so product lookup
        /// or creation is rolled back if any later step throws. Whatever the resolver returns is
        /// still checked for being active.
        /// </summary>
        private int GuardarPartida(int id, OperacionRed operacion,
            Func<IDbConnection, IDbTransaction, int> resolver, bool escaneo)
        {
            using var c = Open();
            using var tx = c.BeginTransaction();
            // A repeated operation returns its earlier result before the reception state is
            // checked, so a retry succeeds even if the reception has since been confirmed.
            var previa = OperacionesRedRepository.Buscar(c, tx, operacion);
            if (previa != null) return (int)previa.Value;
            var recepcion = LeerEncabezado(c, tx, id);
            ExigirAbierta(recepcion);
            int productoId = resolver(c, tx);
            // Reads the product's current unit and catalogue cost; a new line takes this cost as
            // its unit cost.
            var producto = c.QuerySingleOrDefault<LineaRecepcion>("SELECT unidad,costo AS CostoUnitario,activo FROM productos WHERE id=@productoId", new { productoId }, tx);
            if (producto?.Activo != true) throw new ArgumentException("El producto ya no está activo.");
            var actual = c.ExecuteScalar<decimal?>(
                "SELECT cantidad FROM recepciones_partidas WHERE recepcion_id=@id AND producto_id=@productoId", new { id, productoId }, tx);
            // Example: scanning a piece product whose line holds 4 gives 5, while scanning a
            // granel product or calling Agregar gives 0 and changes nothing on an existing line.
            int incremento = escaneo && producto.Unidad != "granel" ? 1 : 0;
            if (actual == null)
            {
                // Counted only for new lines, so the limit is on distinct products, not on scans.
                if (c.ExecuteScalar<int>("SELECT COUNT(*) FROM recepciones_partidas WHERE recepcion_id=@id", new { id }, tx) >= MaxPartidas)
                    throw new ArgumentException("La recepción admite hasta 300 productos distintos.");
                c.Execute("INSERT INTO recepciones_partidas (recepcion_id,producto_id,cantidad,costo_unitario) VALUES (@id,@productoId,@incremento,@CostoUnitario)",
                    new { id, productoId, incremento, producto.CostoUnitario }, tx);
                AvanzarRevision(c, tx, id);
            }
            else if (incremento != 0)
            {
                // ValidarCantidad guards the incremented value against MaxNumero before the
                // UPDATE.
                var nueva = actual.Value + incremento;
                ValidarCantidad(nueva, producto.CostoUnitario, producto.Unidad);
                c.Execute("UPDATE recepciones_partidas SET cantidad=@cantidad WHERE recepcion_id=@id AND producto_id=@productoId",
                    new { id, productoId, cantidad = nueva }, tx);
                AvanzarRevision(c, tx, id);
            }
            // The operation is logged even when nothing changed, so a retry of this request
            // returns the same product id.
            OperacionesRedRepository.Registrar(c, tx, operacion, productoId, operacion.Accion, "recepciones_compartidas", id, productoId.ToString());
            tx.Commit();
            return productoId;
        }

        /// <summary>
        /// Edits or removes one line, but only against the revision the caller last saw. A
        /// concurrent edit from another till makes ExigirRevision throw, and the caller then has to
        /// reload.
        /// </summary>
        public int CambiarPartida(int id, int revision, int productoId, decimal cantidad,
            decimal costoUnitario, bool quitar, OperacionRed operacion)
        {
            using var c = Open();
            using var tx = c.BeginTransaction();
            var previa = OperacionesRedRepository.Buscar(c, tx, operacion);
            if (previa != null) return (int)previa.Value;
            var recepcion = LeerEncabezado(c, tx, id);
            ExigirAbierta(recepcion);
            // Checked after ExigirAbierta, so a confirmed reception reports that state rather than
            // a revision conflict.
            ExigirRevision(recepcion, revision);
            var linea = c.QuerySingleOrDefault<LineaRecepcion>(Partidas + "AND l.producto_id=@productoId",
                new { id, productoId }, tx);
            if (linea == null) throw new ArgumentException("La partida ya no está en la recepción.");
            if (quitar)
                c.Execute("DELETE FROM recepciones_partidas WHERE recepcion_id=@id AND producto_id=@productoId",
                    new { id, productoId }, tx);
            else
            {
                ValidarCantidad(cantidad, costoUnitario, linea.Unidad);
                c.Execute(@"UPDATE recepciones_partidas SET cantidad=@cantidad,costo_unitario=@costoUnitario
                        WHERE recepcion_id=@id AND producto_id=@productoId",
                    new { id, productoId, cantidad, costoUnitario }, tx);
            }
            // Advanced for both removal and update so other tills holding the old revision are
            // rejected.
            AvanzarRevision(c, tx, id);
            OperacionesRedRepository.Registrar(c, tx, operacion, productoId, operacion.Accion, "recepciones_compartidas", id, productoId.ToString());
            tx.Commit();
            return productoId;
        }

        /// <summary>
        /// Turns the open reception into a purchase through CompraRepository, logs the operation
        /// against the new purchase id, and stores that id on the header, which closes it to edits
        /// and removes it from Pendientes.
        /// </summary>
        public int Confirmar(int id, int revision, bool actualizarCosto, OperacionRed operacion)
        {
            using var c = Open();
            using var tx = c.BeginTransaction();
            var previa = OperacionesRedRepository.Buscar(c, tx, operacion);
            if (previa != null) return (int)previa.Value;
            var recepcion = LeerEncabezado(c, tx, id);
            // A reception already confirmed returns its purchase id without a revision check, so a
            // second till confirming the same invoice gets the existing purchase.
            if (recepcion.CompraId != null) return recepcion.CompraId.Value;
            ExigirRevision(recepcion, revision);
            var lineas = LeerPartidas(c, tx, id);
            // Rejects an empty reception, any zero-quantity line (such as one scanned bulk line
            // with no weight entered) and any line whose product was deactivated.
            if (lineas.Count == 0 || lineas.Any(l => l.Cantidad <= 0m || !l.Activo))
                throw new ArgumentException("Captura una cantidad positiva para cada producto activo o quita las partidas pendientes.");
            foreach (var l in lineas) ValidarCantidad(l.Cantidad, l.CostoUnitario, l.Unidad);
            var compra = new Compra
            {
                ProveedorId = recepcion.ProveedorId,
                UsuarioId = operacion.UsuarioId,
                Nota = "Factura " + recepcion.Folio,
                Total = lineas.Sum(l => l.Subtotal),
                Detalles = lineas.Select(l => new DetalleCompra
                {
                    ProductoId = l.ProductoId, Cantidad = l.Cantidad,
                    CostoUnitario = l.CostoUnitario, Subtotal = l.Subtotal
                }).ToList()
            };
            // Purchase and header update share the transaction, so a failure leaves the reception
            // open with no purchase row.
            int compraId = CompraRepository.Registrar(c, tx, compra, actualizarCosto, DateTime.Now);
            OperacionesRedRepository.Registrar(c, tx, operacion, compraId, "compra", "compras", compraId, compra.Nota);
            // Bumping the revision here also makes any pending CambiarPartida with the old
            // revision fail.
            c.Execute("UPDATE recepciones_compartidas SET compra_id=@compraId,revision=revision+1 WHERE id=@id",
                new { id, compraId }, tx);
            tx.Commit();
            return compraId;
        }

        /// <summary>
        /// Missing receptions surface as ArgumentException rather than null.
        /// </summary>
        private static RecepcionCompartida LeerEncabezado(IDbConnection c, IDbTransaction tx, int id) =>
            c.QuerySingleOrDefault<RecepcionCompartida>(Encabezado + "WHERE r.id=@id", new { id }, tx)
            ?? throw new ArgumentException("No se encontró esa recepción.");

        /// <summary>
        /// Ordered by product id so Obtener and Confirmar list lines in a stable order.
        /// </summary>
        private static List<LineaRecepcion> LeerPartidas(IDbConnection c, IDbTransaction tx, int id) =>
            c.Query<LineaRecepcion>(Partidas + "ORDER BY l.producto_id", new { id }, tx).AsList();

        /// <summary>
        /// A non-null CompraId means the reception was confirmed.
        /// </summary>
        private static void ExigirAbierta(RecepcionCompartida recepcion)
        {
            if (recepcion.CompraId != null)
                throw new InvalidOperationException("Esta factura ya se confirmó en otra caja.");
        }

        /// <summary>
        /// Exact match only; the caller must send the revision read with the reception.
        /// </summary>
        private static void ExigirRevision(RecepcionCompartida recepcion, int revision)
        {
            if (recepcion.Revision != revision)
                throw new InvalidOperationException("Otra caja modificó la recepción. Revisa las cantidades actualizadas y vuelve a intentar.");
        }

        /// <summary>
        /// Quantities allow up to 3 decimals and must be whole for any unit other than "granel";
        /// costs allow up to 6 decimals. Example: 2.5 fails for pieces, 1.2345 fails for granel,
        /// 1.234 passes for granel.
        /// </summary>
        private static void ValidarCantidad(decimal cantidad, decimal costo, string unidad)
        {
            // Comparing with the rounded value rejects extra decimals without altering the input.
            if (cantidad < 0m || cantidad > MaxNumero || decimal.Round(cantidad, 3) != cantidad ||
                (unidad != "granel" && cantidad != decimal.Truncate(cantidad)))
                throw new ArgumentException("Revisa la cantidad. Las piezas deben ser enteras y el peso admite hasta tres decimales.");
            if (costo < 0m || costo > MaxNumero || decimal.Round(costo, 6) != costo)
                throw new ArgumentException("Revisa el costo unitario. Debe ser positivo o cero y admite hasta seis decimales.");
        }

        /// <summary>
        /// Callers must pass their open transaction so the bump commits or rolls back with the line
        /// change.
        /// </summary>
        private static void AvanzarRevision(IDbConnection c, IDbTransaction tx, int id) =>
            c.Execute("UPDATE recepciones_compartidas SET revision=revision+1 WHERE id=@id", new { id }, tx);
    }

    /// <summary>
    /// Holds the connection factory; each Open call returns a new open connection that the caller
    /// disposes.
    /// </summary>
    public abstract class RepositoryBase
    {
        protected readonly IDbConnectionFactory Factory;

        protected RepositoryBase(IDbConnectionFactory factory)
        {
            Factory = factory;
        }

        protected IDbConnection Open() => Factory.CreateOpenConnection();
    }

    public class ServicioLavadoRepository : RepositoryBase, IServicioLavadoRepository
    {
        public ServicioLavadoRepository(IDbConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// The WHERE fragment comes from a fixed literal chosen by the flag, so no input reaches
        /// the interpolated SQL.
        /// </summary>
        public List<ServicioLavado> Listar(bool soloActivos)
        {
            string where = soloActivos ? "WHERE activo = 1 " : "";
            using var c = Open();
            return c.Query<ServicioLavado>(
                $"SELECT id, nombre, descripcion, precio_auto, precio_suv_pickup, precio_moto, duracion_minutos, activo FROM servicios_lavado {where}ORDER BY nombre").AsList();
        }

        public ServicioLavado? ObtenerPorId(int id)
        {
            using var c = Open();
            return c.QueryFirstOrDefault<ServicioLavado>(
                "SELECT id, nombre, descripcion, precio_auto, precio_suv_pickup, precio_moto, duracion_minutos, activo FROM servicios_lavado WHERE id = @id", new { id });
        }

        /// <summary>
        /// The bool is stored as 1 or 0, and the new row id is returned through last_insert_rowid
        /// on the same connection.
        /// </summary>
        public int Crear(ServicioLavado x)
        {
            using var c = Open();
            return c.ExecuteScalar<int>(
                @"INSERT INTO servicios_lavado (nombre, descripcion, precio_auto, precio_suv_pickup, precio_moto, duracion_minutos, activo)
                  VALUES (@Nombre, @Descripcion, @PrecioAuto, @PrecioSuvPickup, @PrecioMoto, @DuracionMinutos, @Activo);
                  SELECT last_insert_rowid();",
                new { x.Nombre, x.Descripcion, x.PrecioAuto, x.PrecioSuvPickup, x.PrecioMoto, x.DuracionMinutos, Activo = x.Activo ? 1 : 0 });
        }

        /// <summary>
        /// Rewrites every column of the row matching x.Id; an id with no row updates nothing and
        /// raises no error.
        /// </summary>
        public void Actualizar(ServicioLavado x)
        {
            using var c = Open();
            c.Execute(
                @"UPDATE servicios_lavado SET nombre=@Nombre, descripcion=@Descripcion, precio_auto=@PrecioAuto, precio_suv_pickup=@PrecioSuvPickup, precio_moto=@PrecioMoto,
                  duracion_minutos=@DuracionMinutos, activo=@Activo WHERE id=@Id",
                new { x.Nombre, x.Descripcion, x.PrecioAuto, x.PrecioSuvPickup, x.PrecioMoto, x.DuracionMinutos, Activo = x.Activo ? 1 : 0, x.Id });
        }

        public void Eliminar(int id)
        {
            // Soft delete: no borramos el registro, solo lo desactivamos.
            using var c = Open();
            c.Execute("UPDATE servicios_lavado SET activo=0 WHERE id=@id", new { id });
        }

        /// <summary>
        /// Counts every row, inactive ones included.
        /// </summary>
        public int Contar()
        {
            using var c = Open(); return c.ExecuteScalar<int>("SELECT COUNT(1) FROM servicios_lavado");
        }
    }
}
