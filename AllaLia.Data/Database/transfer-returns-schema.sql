-- Devoluciones de traspasos (migración 7, justo después de transfers-schema.sql; corre una sola
-- vez, por eso el ALTER es seguro). Una devolución sale por transfer_outbox como un documento
-- nuevo; esta columna guarda el traspaso original que devuelve.
ALTER TABLE transfer_outbox ADD COLUMN return_of_transfer_id TEXT;
