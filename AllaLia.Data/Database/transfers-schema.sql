-- Traspasos entre sucursales (migración 7; corre una sola vez, dentro de su transacción).
-- Las columnas siguen TransferRows.cs en snake_case.

-- TransferLocalState: una sola fila (id = 1).
CREATE TABLE IF NOT EXISTS transfer_local_state (
    id INTEGER PRIMARY KEY CHECK (id = 1),
    account_id TEXT,
    business_id TEXT,
    branch_id TEXT,
    database_id TEXT,
    device_id TEXT,
    generation INTEGER NOT NULL DEFAULT 0,
    enabled INTEGER NOT NULL DEFAULT 0,
    local_stock_sequence INTEGER NOT NULL DEFAULT 0,
    server_ack_sequence INTEGER NOT NULL DEFAULT 0,
    sync_cursor INTEGER NOT NULL DEFAULT 0,
    blocked_reason TEXT
);

-- TransferOutboxEntry: operaciones pendientes de enviar, en orden de local_sequence.
CREATE TABLE IF NOT EXISTS transfer_outbox (
    operation_id TEXT PRIMARY KEY,
    operation_type TEXT NOT NULL,
    document_id TEXT,
    receipt_id TEXT,
    payload TEXT NOT NULL,
    payload_hash TEXT NOT NULL,
    request_hash TEXT NOT NULL,
    local_sequence INTEGER NOT NULL UNIQUE
);

-- TransferLocalReceipt: recepciones capturadas en esta caja (payload verificado por payload_hash).
CREATE TABLE IF NOT EXISTS transfer_receipts (
    id TEXT PRIMARY KEY,
    document_id TEXT NOT NULL,
    payload TEXT NOT NULL,
    payload_hash TEXT NOT NULL,
    phase TEXT NOT NULL,
    local_sequence INTEGER UNIQUE,
    user_id INTEGER NOT NULL
);

-- TransferDocument de esta sucursal (enviados y recibidos): caché para listas y alertas.
CREATE TABLE IF NOT EXISTS transfer_documents (
    id TEXT PRIMARY KEY,
    payload TEXT NOT NULL,
    payload_hash TEXT NOT NULL
);
