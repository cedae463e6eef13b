-- Servicios en línea: informes por correo, acceso por correo y respaldo en la nube
-- (migración 7; corre una sola vez, dentro de su transacción). Sin FK a tablas que
-- MantenimientoRepository vacía.

-- EmailReportSettings: una sola fila (id = 1).
CREATE TABLE IF NOT EXISTS email_report_settings (
    id INTEGER PRIMARY KEY CHECK (id = 1),
    enabled INTEGER NOT NULL DEFAULT 0,
    client_id TEXT,
    branch_id TEXT,
    database_id TEXT,
    business TEXT,
    branch TEXT,
    email TEXT,
    primary_machine TEXT,
    cuts INTEGER NOT NULL DEFAULT 1,
    daily INTEGER NOT NULL DEFAULT 1,
    weekly INTEGER NOT NULL DEFAULT 0,
    alerts INTEGER NOT NULL DEFAULT 1,
    hour INTEGER NOT NULL DEFAULT 8,
    last_day TEXT,
    last_cut INTEGER NOT NULL DEFAULT 0,
    last_week TEXT
);

-- EmailReportHistory: un informe por tipo y periodo (id = 'tipo:periodo').
CREATE TABLE IF NOT EXISTS email_report_history (
    id TEXT PRIMARY KEY,
    kind TEXT NOT NULL,
    period TEXT NOT NULL,
    state TEXT NOT NULL,
    attempts INTEGER NOT NULL DEFAULT 0,
    last_error TEXT,
    last_try TEXT
);

-- Avisos de acceso por correo pendientes de enviar (EmailAccessService.FlushNotifications).
CREATE TABLE IF NOT EXISTS email_access_outbox (
    id TEXT PRIMARY KEY,
    kind TEXT NOT NULL,
    payload TEXT NOT NULL,
    created TEXT NOT NULL,
    attempts INTEGER NOT NULL DEFAULT 0
);

-- Enlace de esta base con la cuenta en la nube: una sola fila (id = 1).
CREATE TABLE IF NOT EXISTS cloud_binding (
    id INTEGER PRIMARY KEY CHECK (id = 1),
    account_id TEXT,
    device_token TEXT,
    device_id TEXT,
    business_id TEXT,
    business TEXT,
    branch_id TEXT,
    branch TEXT,
    database_id TEXT,
    generation INTEGER NOT NULL DEFAULT 0,
    is_primary INTEGER NOT NULL DEFAULT 0,
    last_backup TEXT
);
