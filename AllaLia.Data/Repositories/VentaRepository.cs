/*
 * Records sales, cancels them and builds sales reports on the ventas, detalle_ventas, pagos_venta
 * and productos tables. Registrar and Cancelar run everything on one connection and one
 * transaction, so the folio counter, stock moves, payments, cash moves and the order lock are
 * committed together or not at all. Stock always goes through MoverStock, which updates existencia
 * and adds an inventory movement row; TransferRepository calls it as well. The reports always
 * filter with Rango, so only completed sales in the date range count. Cash is reported net of the
 * change given.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Dapper;
using AllaLia.Core.Dtos;
using AllaLia.Core.Enums;
using AllaLia.Core.Interfaces;
using AllaLia.Core.Models;

namespace AllaLia.Data.Repositories
{
    public class VentaRepository : RepositoryBase, IVentaRepository
    {
        // Ventas completadas del rango: es lo único que cuentan los reportes (igual que ConceptosVentaReporte).
        private const string Rango = "v.estado='completada' AND v.fecha BETWEEN @desde AND @hasta";
        /// <summary>
        /// The SQL ends in "WHERE ", so every caller must append a condition. GenerarReporte
        /// appends Rango, while ListarTickets appends only the date range.
        /// </summary>
        private const string SqlResumen = "SELECT v.id, v.folio, v.fecha, u.nombre AS UsuarioNombre, v.descuento, v.total, v.estado " +
                                          "FROM ventas v LEFT JOIN usuarios u ON u.id=v.usuario_id WHERE ";
        /// <summary>
        /// Indexed by the value of strftime('%w'), where 0 is Sunday.
        /// </summary>
        private static readonly string[] Dias = { "Domingo", "Lunes", "Martes", "Miércoles", "Jueves", "Viernes", "Sábado" };
        /// <summary>
        /// Indexed by Month − 1, so January is Meses[0].
        /// </summary>
        private static readonly string[] Meses = { "Enero", "Febrero", "Marzo", "Abril", "Mayo", "Junio", "Julio",
                                                   "Agosto", "Septiembre", "Octubre", "Noviembre", "Diciembre" };

        public VentaRepository(IDbConnectionFactory factory) : base(factory) { }

        // ------------------------------------------------------------------
        // Registrar: folio, encabezado, partidas, pagos, inventario y la orden
        // de lavado cobrada, todo en una sola transacción.
        // ------------------------------------------------------------------
        public Venta Registrar(Venta venta)
        {
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                // One timestamp is shared by the header, the stock moves and the delivered order,
                // so they all carry the same fecha.
                var ahora = DateTime.Now;
                // folio.consecutivo guarda el SIGUIENTE número; se usa y se guarda n+1 (la fila se crea si falta).
                long n;
                // A missing row gives null, and that, a non-numeric text or a value below 1 all
                // restart at 1. For example, "42" uses 42 and stores 43.
                if (!long.TryParse(Config(c, tx, ConfigKeys.FolioConsecutivo), out n) || n < 1) n = 1;
                var prefijo = Config(c, tx, ConfigKeys.FolioPrefijo);
                // With prefijo "A" and n = 42 the folio is "A 000000042"; a blank prefix gives
                // "Folio 000000042". D9 only pads, so numbers with more than nine digits come out
                // longer.
                var folio = (string.IsNullOrWhiteSpace(prefijo) ? "Folio" : prefijo) + " " + n.ToString("D9");
                // The counter is written inside the transaction, so when a later step throws, the
                // rollback gives the number back and no folio is used up.
                c.Execute(@"INSERT INTO configuracion (clave, valor) VALUES (@clave, @valor)
                            ON CONFLICT(clave) DO UPDATE SET valor = excluded.valor",
                    new { clave = ConfigKeys.FolioConsecutivo, valor = (n + 1).ToString(CultureInfo.InvariantCulture) }, tx);

                // The new id is read with last_insert_rowid() on the same connection, and the
                // detail and payment rows are linked to it.
                var id = c.ExecuteScalar<int>(@"INSERT INTO ventas (folio, fecha, estado, usuario_id, caja_sesion_id, subtotal, descuento, impuesto, total, cambio)
                        VALUES (@folio, @ahora, 'completada', @UsuarioId, @CajaSesionId, @Subtotal, @Descuento, @Impuesto, @Total, @Cambio);
                        SELECT last_insert_rowid();",
                    new { folio, ahora, venta.UsuarioId, venta.CajaSesionId, venta.Subtotal, venta.Descuento, venta.Impuesto, venta.Total, venta.Cambio }, tx);

                // Servicios y productos comunes llegan sin producto (la FK está activa) y no mueven inventario.
                foreach (var d in venta.Detalles)
                {
                    // CostoUnitario is stored with each line because Productos later uses it to
                    // work out the profit.
                    c.Execute(@"INSERT INTO detalle_ventas (venta_id, producto_id, descripcion, cantidad, precio_unitario, descuento, subtotal, costo_unitario)
                                VALUES (@id, @ProductoId, @Descripcion, @Cantidad, @PrecioUnitario, @Descuento, @Subtotal, @CostoUnitario)",
                        new { id, d.ProductoId, d.Descripcion, d.Cantidad, d.PrecioUnitario, d.Descuento, d.Subtotal, d.CostoUnitario }, tx);
                    // The stock falls by the quantity sold, and the folio is the reference. The
                    // existencia that comes back is not checked here, so a sale is recorded even
                    // when the stock ends below zero.
                    if (d.ProductoId.HasValue)
                        MoverStock(c, tx, d.ProductoId.Value, -d.Cantidad, "venta", "Venta", folio, venta.UsuarioId, ahora);
                }

                // El efectivo se guarda tal como se recibió; el cambio queda en ventas.cambio.
                foreach (var p in venta.Pagos)
                    c.Execute("INSERT INTO pagos_venta (venta_id, metodo, monto) VALUES (@id, @metodo, @Monto)",
                        new { id, metodo = p.Metodo.ToString().ToLowerInvariant(), p.Monto }, tx);

                // Candado en la base: una orden sólo se cobra una vez aunque dos ventanas lo intenten.
                if (venta.OrdenLavadoId.HasValue &&
                    c.Execute(@"UPDATE ordenes_lavado SET venta_id=@id, estado='entregada', fecha_entrega=@ahora, caja_sesion_id=@CajaSesionId
                                WHERE id=@orden AND estado='lista' AND venta_id IS NULL",
                        new { id, ahora, venta.CajaSesionId, orden = venta.OrdenLavadoId.Value }, tx) != 1)
                    throw new InvalidOperationException("La orden ya fue cobrada.");

                // Id, Folio and Fecha are set on venta only after the commit, so a failed sale
                // leaves them as they were.
                tx.Commit();
                venta.Id = id;
                venta.Folio = folio;
                venta.Fecha = ahora;
                return venta;
            }
        }

        /// <summary>
        /// Returns null for an unknown id. The details read back hold only descripcion, cantidad,
        /// prices, descuento and subtotal, so ProductoId and CostoUnitario stay unset.
        /// </summary>
        public Venta ObtenerPorId(int id)
        {
            using (var c = Open())
            {
                var venta = c.QueryFirstOrDefault<Venta>(
                    @"SELECT v.id, v.folio, v.fecha, u.nombre AS UsuarioNombre, v.subtotal, v.descuento, v.impuesto, v.total, v.cambio, v.estado
                      FROM ventas v LEFT JOIN usuarios u ON u.id = v.usuario_id WHERE v.id = @id", new { id });
                if (venta == null) return null;
                venta.Detalles = c.Query<DetalleVenta>(
                    @"SELECT descripcion, cantidad, precio_unitario, descuento, subtotal
                      FROM detalle_ventas WHERE venta_id = @id ORDER BY id", new { id }).AsList();
                // Enum.Parse throws if a stored metodo is not the name of a MetodoPago value.
                venta.Pagos = Pagos(c, null, id).Select(p => new PagoInput(
                    (MetodoPago)Enum.Parse(typeof(MetodoPago), p.Metodo, true), p.Monto)).ToList();
                return venta;
            }
        }

        // ------------------------------------------------------------------
        // Cancelar: marca la venta, reintegra inventario y devuelve lo cobrado
        // por método. El efectivo es el neto que quedó en caja (recibido − cambio).
        // ------------------------------------------------------------------
        public DevolucionResultado Cancelar(int ventaId, int usuarioId, string motivo, bool reintegrarStock, int? cajaSesionDevolucionId)
        {
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                var ahora = DateTime.Now;
                // The state check in the WHERE acts as the lock: a second cancel, or an unknown
                // id, updates 0 rows and throws before anything else changes.
                if (c.Execute(@"UPDATE ventas SET estado='cancelada', usuario_cancelacion_id=@usuarioId, fecha_cancelacion=@ahora,
                                motivo_cancelacion=@motivo WHERE id=@ventaId AND estado='completada'",
                        new { ventaId, usuarioId, ahora, motivo }, tx) != 1)
                    throw new InvalidOperationException("La venta no existe o ya fue cancelada.");
                // Folio is the reference for the stock and cash moves. Cambio is the change handed
                // back, and it is taken off the cash.
                var venta = c.QueryFirst<Venta>("SELECT folio, cambio FROM ventas WHERE id = @ventaId", new { ventaId }, tx);

                // Only lines with a product are restocked, each with its positive quantity, which
                // reverses the sale's move under type "devolucion".
                if (reintegrarStock)
                    foreach (var d in c.Query<DetalleVenta>("SELECT producto_id, cantidad FROM detalle_ventas WHERE venta_id = @ventaId AND producto_id IS NOT NULL",
                                 new { ventaId }, tx).AsList())
                        MoverStock(c, tx, d.ProductoId.Value, d.Cantidad, "devolucion", "Cancelación de venta", venta.Folio, usuarioId, ahora);

                // Example: a sale of 150 paid with 200 in cash and 50 of change gives Efectivo
                // 150. A card-only sale gives Efectivo 0, and then no cash move is written.
                var pagos = Pagos(c, tx, ventaId);
                var r = new DevolucionResultado
                {
                    Efectivo = Suma(pagos, "efectivo") - venta.Cambio,
                    Tarjeta = Suma(pagos, "tarjeta"),
                    Transferencia = Suma(pagos, "transferencia")
                };
                // El efectivo devuelto sale de la caja abierta en ese momento (si la hay).
                if (cajaSesionDevolucionId.HasValue && r.Efectivo > 0)
                    c.Execute(@"INSERT INTO movimientos_caja (caja_sesion_id, usuario_id, tipo, monto, motivo, referencia, fecha)
                                VALUES (@caja, @usuarioId, 'devolucion', @monto, @motivo, @folio, @ahora)",
                        new { caja = cajaSesionDevolucionId.Value, usuarioId, monto = r.Efectivo, motivo, folio = venta.Folio, ahora }, tx);
                // Nothing is saved unless this line is reached; any exception above rolls back the
                // state change and the restocking.
                tx.Commit();
                return r;
            }
        }

        // ------------------------------------------------------------------
        // Reportes
        // ------------------------------------------------------------------
        public ReporteVentas GenerarReporte(DateTime desde, DateTime hasta, int topProductos)
        {
            using (var c = Open())
            {
                // The same desde and hasta values fill the parameters of every query that uses
                // Rango.
                var p = new { desde, hasta };
                var r = new ReporteVentas { Desde = desde, Hasta = hasta };
                // The completed sales of the range come newest first. NumeroVentas, TotalVendido
                // and TotalDescuentos are added up from this list in memory.
                r.Ventas = c.Query<VentaResumen>(SqlResumen + Rango + " ORDER BY v.fecha DESC", p).AsList();
                ConceptosVentaReporte.Cargar(c, desde, hasta, r.Ventas);
                r.NumeroVentas = r.Ventas.Count;
                r.TotalVendido = r.Ventas.Sum(v => v.Total);
                r.TotalDescuentos = r.Ventas.Sum(v => v.Descuento);

                // Productos is already sorted by quantity sold, so taking the first entries gives
                // the best sellers; a negative topProductos is clamped to 0 and gives an empty
                // list.
                var productos = Productos(c, desde, hasta);
                r.UtilidadEstimada = productos.Sum(x => x.UtilidadEstimada);
                r.MasVendidos = productos.Take(Math.Max(0, topProductos)).ToList();

                var pagos = c.Query<Pago>("SELECT p.metodo, SUM(p.monto) AS monto FROM pagos_venta p JOIN ventas v ON v.id = p.venta_id WHERE " +
                                          Rango + " GROUP BY p.metodo", p).AsList();
                // The cash total is the cash received minus all the change given in the range, the
                // same net value Cancelar returns. Card and transfer totals are taken as they are.
                r.TotalEfectivo = Suma(pagos, "efectivo") - c.ExecuteScalar<decimal>("SELECT COALESCE(SUM(v.cambio), 0) FROM ventas v WHERE " + Rango, p);
                r.TotalTarjeta = Suma(pagos, "tarjeta");
                r.TotalTransferencia = Suma(pagos, "transferencia");

                // The rows are grouped by usuario_id. With the LEFT JOIN, sales whose user is
                // missing still count, under a null name.
                r.PorUsuario = c.Query<VentaPorUsuario>("SELECT u.nombre AS UsuarioNombre, COUNT(*) AS NumeroVentas, SUM(v.total) AS Total " +
                    "FROM ventas v LEFT JOIN usuarios u ON u.id = v.usuario_id WHERE " + Rango + " GROUP BY v.usuario_id ORDER BY Total DESC", p).AsList();
                return r;
            }
        }

        public ResumenNegocio GenerarResumenNegocio(DateTime desde, DateTime hasta, DateTime refMes)
        {
            using (var c = Open())
            {
                var r = new ResumenNegocio();
                // strftime('%w') da 0 = domingo … 6 = sábado; la lista va de lunes a domingo con los siete días.
                var porDia = c.Query<VentaPorDiaSemana>("SELECT strftime('%w', v.fecha) AS Nombre, COUNT(*) AS NumeroVentas, SUM(v.total) AS Total " +
                    "FROM ventas v WHERE " + Rango + " GROUP BY 1", new { desde, hasta }).ToDictionary(d => d.Nombre);
                // The order 1…6, 0 gives the week Monday to Sunday. A day without sales gets an
                // empty entry, so the list always has all seven days.
                foreach (var i in new[] { 1, 2, 3, 4, 5, 6, 0 })
                {
                    VentaPorDiaSemana d;
                    if (!porDia.TryGetValue(i.ToString(CultureInfo.InvariantCulture), out d)) d = new VentaPorDiaSemana();
                    d.Nombre = Dias[i];
                    r.PorDiaSemana.Add(d);
                }
                r.NumeroVentas = r.PorDiaSemana.Sum(d => d.NumeroVentas);
                var total = r.PorDiaSemana.Sum(d => d.Total);
                // Only days with sales are ranked. On a tie, the stable sort keeps the earlier day
                // in Monday-to-Sunday order, and with no sales MejorDiaNombre is null and
                // MejorDiaTotal is 0.
                var mejor = r.PorDiaSemana.Where(d => d.Total > 0).OrderByDescending(d => d.Total).FirstOrDefault();
                r.MejorDiaNombre = mejor?.Nombre;
                r.MejorDiaTotal = mejor?.Total ?? 0m;

                var productos = Productos(c, desde, hasta);
                r.UtilidadEstimada = productos.Sum(x => x.UtilidadEstimada);
                // For example, a total of 1000 over 8 sales gives 125.00; with no sales the result
                // is 0 and no division happens.
                r.TicketPromedio = r.NumeroVentas > 0 ? Math.Round(total / r.NumeroVentas, 2) : 0m;
                // For example, a profit of 250 on 1000 sold gives 25.00.
                r.MargenPorcentaje = total > 0 ? Math.Round(r.UtilidadEstimada / total * 100m, 2) : 0m;
                // The star product is the one with the most units sold, with revenue breaking
                // ties, as Productos orders them.
                var estrella = productos.FirstOrDefault();
                r.ProductoEstrella = estrella?.Nombre;
                r.ProductoEstrellaCantidad = estrella?.CantidadVendida ?? 0m;
                r.ProductoEstrellaImporte = estrella?.ImporteTotal ?? 0m;

                // Mes de refMes contra el mes anterior.
                var mes = new DateTime(refMes.Year, refMes.Month, 1);
                // AddMonths rolls back across the year, so January is compared with December of
                // the year before.
                var anterior = mes.AddMonths(-1);
                r.MesActualNombre = Meses[mes.Month - 1];
                r.MesAnteriorNombre = Meses[anterior.Month - 1];
                // The month runs from day 1 at 00:00 to its last tick, and BETWEEN includes both
                // ends. These totals follow refMes, not desde and hasta.
                r.MesActualTotal = TotalVendido(c, mes, mes.AddMonths(1).AddTicks(-1));
                r.MesAnteriorTotal = TotalVendido(c, anterior, mes.AddTicks(-1));
                // For example, 1200 against 1000 gives 20.00; when the previous month is 0, the
                // result is 0.
                r.VariacionPorcentaje = r.MesAnteriorTotal > 0
                    ? Math.Round((r.MesActualTotal - r.MesAnteriorTotal) / r.MesAnteriorTotal * 100m, 2) : 0m;
                return r;
            }
        }

        /// <summary>
        /// There is no estado filter, so cancelled tickets are listed too. Sales with the same
        /// fecha are ordered by id, newest first.
        /// </summary>
        public List<VentaResumen> ListarTickets(DateTime desde, DateTime hasta)
        {
            using (var c = Open())
                return c.Query<VentaResumen>(SqlResumen + "v.fecha BETWEEN @desde AND @hasta ORDER BY v.fecha DESC, v.id DESC",
                    new { desde, hasta }).AsList();
        }

        // ------------------------------------------------------------------
        // Auxiliares
        // ------------------------------------------------------------------
        private static string Config(IDbConnection c, IDbTransaction tx, string clave) =>
            c.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave = @clave", new { clave }, tx);

        /// <summary>
        /// Suma cantidad (con signo) a la existencia y deja el movimiento de inventario, como CompraRepository.
        /// Devuelve la existencia resultante (TransferRepository la usa para no dejarla en negativo).
        /// </summary>
        internal static decimal MoverStock(IDbConnection c, IDbTransaction tx, int productoId, decimal cantidad, string tipo,
            string motivo, string referencia, int usuarioId, DateTime ahora)
        {
            // The stock is read, changed and written back inside the caller's transaction. For
            // example, existencia 10 with cantidad −3 becomes 7, and the movement row records −3
            // and 7.
            var nueva = c.ExecuteScalar<decimal>("SELECT existencia FROM productos WHERE id = @productoId", new { productoId }, tx) + cantidad;
            c.Execute("UPDATE productos SET existencia = @nueva, fecha_modificacion = @ahora WHERE id = @productoId",
                new { nueva, ahora, productoId }, tx);
            // The movement row keeps the signed quantity and the stock that resulted, so the
            // inventory history can be followed row by row.
            c.Execute(@"INSERT INTO inventario_movimientos (producto_id, tipo, cantidad, existencia_resultante, motivo, referencia, usuario_id, fecha)
                        VALUES (@productoId, @tipo, @cantidad, @nueva, @motivo, @referencia, @usuarioId, @ahora)",
                new { productoId, tipo, cantidad, nueva, motivo, referencia, usuarioId, ahora }, tx);
            return nueva;
        }

        /// <summary>
        /// tx may be null, as in ObtenerPorId, which runs outside a transaction.
        /// </summary>
        private static List<Pago> Pagos(IDbConnection c, IDbTransaction tx, int ventaId) =>
            c.Query<Pago>("SELECT metodo, monto FROM pagos_venta WHERE venta_id = @ventaId ORDER BY id", new { ventaId }, tx).AsList();

        /// <summary>
        /// The match is exact and case-sensitive; a method with no rows adds up to 0.
        /// </summary>
        private static decimal Suma(IEnumerable<Pago> pagos, string metodo) =>
            pagos.Where(p => p.Metodo == metodo).Sum(p => p.Monto);

        /// <summary>
        /// Partidas agrupadas por descripción (los servicios no tienen producto), de más a menos vendida.
        /// Utilidad = importe − cantidad × costo; los servicios tienen costo 0, así que cuentan completos.
        /// </summary>
        private static List<ProductoVendido> Productos(IDbConnection c, DateTime desde, DateTime hasta) =>
            c.Query<ProductoVendido>(@"SELECT d.descripcion AS Nombre, SUM(d.cantidad) AS CantidadVendida, SUM(d.subtotal) AS ImporteTotal,
                                              SUM(d.subtotal - d.cantidad * d.costo_unitario) AS UtilidadEstimada
                                       FROM detalle_ventas d JOIN ventas v ON v.id = d.venta_id
                                       WHERE " + Rango + " GROUP BY d.descripcion ORDER BY CantidadVendida DESC, ImporteTotal DESC",
                new { desde, hasta }).AsList();

        /// <summary>
        /// Only completed sales count. With none, COALESCE returns 0 instead of null.
        /// </summary>
        private static decimal TotalVendido(IDbConnection c, DateTime desde, DateTime hasta) =>
            c.ExecuteScalar<decimal>("SELECT COALESCE(SUM(v.total), 0) FROM ventas v WHERE " + Rango, new { desde, hasta });

        /// <summary>
        /// Holds both the payment rows of a single sale and the per-method sums of the report, with
        /// Dapper mapping the metodo and monto columns.
        /// </summary>
        private sealed class Pago
        {
            public string Metodo { get; set; }
            public decimal Monto { get; set; }
        }
    }
}
