using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using Dapper;
using Kodomo.Access;
using Kodomo.Access.Transfers;
using AllaLia.Core.Interfaces;

namespace AllaLia.Data.Repositories
{
    /// <summary>
    /// Local transfer state, outbox and receipts (tables in transfers-schema.sql). Payloads are
    /// stored as JSON together with the lower-case hex SHA-256 of their UTF-8 bytes.
    /// </summary>
    public sealed class TransferRepository : RepositoryBase
    {
        public TransferRepository(IDbConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// The hash is checked before anything is deserialised, so an altered payload never
        /// reaches the caller.
        /// </summary>
        public static T Decode<T>(string payload, string payloadHash)
        {
            if (payload == null || AccessTokens.Hash(payload) != payloadHash)
                throw new InvalidDataException("El contenido guardado del traspaso no coincide con su huella; no se usará.");
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(payload)))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
        }

        /// <summary>The JSON of the value and, in payloadHash, the huella that Decode checks.</summary>
        public static string Encode<T>(T value, out string payloadHash)
        {
            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(ms, value);
                string json = Encoding.UTF8.GetString(ms.ToArray());
                payloadHash = AccessTokens.Hash(json);
                return json;
            }
        }

        /// <summary>The single state row; an empty, disabled state while transfers were never enabled.</summary>
        public TransferLocalState Estado()
        {
            using (var c = Open())
                return c.QueryFirstOrDefault<TransferLocalState>("SELECT * FROM transfer_local_state WHERE id = 1") ?? new TransferLocalState();
        }

        /// <summary>Enables transfers for the branch of the context. Another branch starts its sync from zero.</summary>
        public void Habilitar(TransferContext x)
        {
            using (var c = Open())
                c.Execute(@"INSERT INTO transfer_local_state (id, account_id, business_id, branch_id, database_id, device_id, generation, enabled)
                            VALUES (1, @AccountId, @BusinessId, @BranchId, @DatabaseId, @DeviceId, @Generation, 1)
                            ON CONFLICT(id) DO UPDATE SET sync_cursor = CASE WHEN branch_id = excluded.branch_id THEN sync_cursor ELSE 0 END,
                              account_id = excluded.account_id, business_id = excluded.business_id, branch_id = excluded.branch_id,
                              database_id = excluded.database_id, device_id = excluded.device_id, generation = excluded.generation,
                              enabled = 1, blocked_reason = NULL", x);
        }

        /// <summary>Entries the server has not acknowledged yet, in the order they were recorded.</summary>
        public List<TransferOutboxEntry> Pendientes()
        {
            using (var c = Open())
                return c.Query<TransferOutboxEntry>(@"SELECT o.* FROM transfer_outbox o JOIN transfer_local_state s ON s.id = 1
                                                      WHERE o.local_sequence > s.server_ack_sequence ORDER BY o.local_sequence").AsList();
        }

        /// <summary>The line of an active product that has a clave or barcode, or null.</summary>
        public TransferLine Linea(int productoId, decimal cantidad)
        {
            using (var c = Open())
            {
                var l = c.QueryFirstOrDefault<TransferLine>(@"SELECT COALESCE(NULLIF(clave, ''), codigo_barras) AS product_code, nombre AS product_name
                    FROM productos WHERE id = @productoId AND activo = 1 AND COALESCE(NULLIF(clave, ''), NULLIF(codigo_barras, '')) IS NOT NULL", new { productoId });
                if (l != null) l.Quantity = cantidad;
                return l;
            }
        }

        /// <summary>
        /// Records a local operation in one transaction: the outbox entry with the next local
        /// sequence, the stock moves by product code (clave or barcode) and the cached document.
        /// With a receipt the stock enters as its lines say ('traspaso_entrada'); without one the
        /// document's lines leave ('traspaso_salida'). Stock never goes below zero.
        /// </summary>
        public void Registrar(TransferOutboxEntry op, TransferDocument doc, TransferLocalReceipt recibo, int usuarioId)
        {
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                op.LocalSequence = c.ExecuteScalar<long>("SELECT local_stock_sequence + 1 FROM transfer_local_state WHERE id = 1", null, tx);
                c.Execute("UPDATE transfer_local_state SET local_stock_sequence = @LocalSequence WHERE id = 1", op, tx);
                c.Execute(@"INSERT INTO transfer_outbox (operation_id, operation_type, document_id, receipt_id, payload, payload_hash, request_hash, local_sequence, return_of_transfer_id)
                            VALUES (@OperationId, @OperationType, @DocumentId, @ReceiptId, @Payload, @PayloadHash, @RequestHash, @LocalSequence, @devolucion)",
                          new { op.OperationId, op.OperationType, op.DocumentId, op.ReceiptId, op.Payload, op.PayloadHash, op.RequestHash, op.LocalSequence,
                                devolucion = recibo == null ? doc.ReturnOfTransferId : null }, tx);
                var movimientos = recibo != null ? recibo.Request.Lines.Select(l => (l.ProductCode, l.ReceivedQuantity))
                    : doc.Lines.Select(l => (l.ProductCode, -l.Quantity));
                var fecha = DateTime.Now;
                foreach (var (codigo, cantidad) in movimientos)
                {
                    int? id = c.ExecuteScalar<int?>("SELECT id FROM productos WHERE clave = @codigo OR codigo_barras = @codigo ORDER BY activo DESC, id LIMIT 1", new { codigo }, tx);
                    if (id == null) throw new InvalidOperationException("No hay un producto con la clave o código " + codigo + " en esta sucursal. Dalo de alta con ese código y vuelve a intentar.");
                    // Throwing here also undoes the move, because the transaction is never committed.
                    if (VentaRepository.MoverStock(c, tx, id.Value, cantidad, cantidad < 0 ? "traspaso_salida" : "traspaso_entrada",
                            cantidad < 0 ? (doc.ReturnOfTransferId == null ? "Traspaso enviado" : "Devolución de traspaso") : "Traspaso recibido",
                            doc.Id, usuarioId, fecha) < 0)
                        throw new InvalidOperationException("No hay existencia suficiente de " + codigo + ".");
                }
                if (recibo != null)
                    c.Execute(@"INSERT INTO transfer_receipts (id, document_id, payload, payload_hash, phase, local_sequence, user_id)
                                VALUES (@Id, @DocumentId, @Payload, @PayloadHash, @Phase, @seq, @UserId)",
                              new { recibo.Id, recibo.DocumentId, recibo.Payload, recibo.PayloadHash, recibo.Phase, seq = op.LocalSequence, recibo.UserId }, tx);
                Guardar(c, tx, doc);
                tx.Commit();
            }
        }

        /// <summary>The server accepted the entry: it is acknowledged, its receipt marked sent and its document cached as the server returned it.</summary>
        public void Confirmar(TransferOutboxEntry op, TransferDocument resultado)
        {
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                c.Execute("UPDATE transfer_local_state SET server_ack_sequence = @LocalSequence, blocked_reason = NULL WHERE id = 1 AND server_ack_sequence < @LocalSequence", op, tx);
                c.Execute("UPDATE transfer_receipts SET phase = 'enviado' WHERE local_sequence = @LocalSequence", op, tx);
                if (resultado != null) Guardar(c, tx, resultado);
                tx.Commit();
            }
        }

        /// <summary>
        /// Caches the documents pulled from the server and moves the cursor past them. Skipped while
        /// local operations are unacknowledged, so a pull never hides a local change.
        /// </summary>
        public void Sincronizar(List<TransferDocument> documentos)
        {
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                if (c.ExecuteScalar<long>(@"SELECT COUNT(*) FROM transfer_outbox o JOIN transfer_local_state s ON s.id = 1
                                            WHERE o.local_sequence > s.server_ack_sequence", null, tx) > 0) return;
                foreach (var d in documentos ?? new List<TransferDocument>()) Guardar(c, tx, d);
                long cursor = documentos?.Count > 0 ? documentos.Max(d => d.Sequence) : 0;
                c.Execute("UPDATE transfer_local_state SET sync_cursor = MAX(sync_cursor, @cursor), blocked_reason = NULL WHERE id = 1", new { cursor }, tx);
                tx.Commit();
            }
        }

        public void Bloquear(string motivo)
        {
            using (var c = Open())
                c.Execute("UPDATE transfer_local_state SET blocked_reason = @motivo WHERE id = 1", new { motivo });
        }

        /// <summary>Every cached document, sent and received; each payload is checked against its huella.</summary>
        public List<TransferDocument> Documentos()
        {
            using (var c = Open())
                return c.Query<(string Payload, string PayloadHash)>("SELECT payload, payload_hash FROM transfer_documents")
                    .Select(d => Decode<TransferDocument>(d.Payload, d.PayloadHash)).ToList();
        }

        static void Guardar(IDbConnection c, IDbTransaction tx, TransferDocument doc)
        {
            string payload = Encode(doc, out string hash);
            c.Execute(@"INSERT INTO transfer_documents (id, payload, payload_hash) VALUES (@id, @payload, @hash)
                        ON CONFLICT(id) DO UPDATE SET payload = excluded.payload, payload_hash = excluded.payload_hash", new { id = doc.Id, payload, hash }, tx);
        }
    }
}
