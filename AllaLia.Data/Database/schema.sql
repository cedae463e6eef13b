-- Esquema local de AllaLia. Se ejecuta en CADA inicio, también sobre bases antiguas y antes de
-- las migraciones 2-7, así que sólo usa CREATE TABLE/INDEX IF NOT EXISTS e INSERT OR IGNORE.
-- Las tablas ya incluyen las columnas de las migraciones (sus ALTER quedan sin efecto), pero
-- ningún índice ni dato inicial nombra esas columnas: en una base v1-v5 aún no existen aquí.
-- Los índices únicos sobre tablas existentes los crea DbInitializer.AsegurarIndicesUnicos.
-- Las llaves foráneas siguen el orden de borrado de MantenimientoRepository: una tabla sólo
-- apunta a tablas que se vacían después que ella o que no se vacían.
-- Dinero y cantidades: TEXT (decimal); fechas: TEXT; banderas: INTEGER 0/1.

CREATE TABLE IF NOT EXISTS configuracion (
    clave TEXT PRIMARY KEY,
    valor TEXT
);

CREATE TABLE IF NOT EXISTS roles (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    nombre TEXT NOT NULL UNIQUE,
    descripcion TEXT
);

CREATE TABLE IF NOT EXISTS permisos (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    clave TEXT NOT NULL UNIQUE,
    descripcion TEXT
);

CREATE TABLE IF NOT EXISTS rol_permisos (
    rol_id INTEGER NOT NULL REFERENCES roles(id),
    permiso_id INTEGER NOT NULL REFERENCES permisos(id),
    PRIMARY KEY (rol_id, permiso_id)
);

CREATE TABLE IF NOT EXISTS usuarios (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    nombre TEXT NOT NULL,
    usuario TEXT NOT NULL COLLATE NOCASE UNIQUE,
    password_hash TEXT NOT NULL,
    salt TEXT NOT NULL,
    pin_hash TEXT,
    rol_id INTEGER NOT NULL REFERENCES roles(id),
    activo INTEGER NOT NULL DEFAULT 1,
    fecha_creacion TEXT NOT NULL,
    intentos_fallidos INTEGER NOT NULL DEFAULT 0,
    bloqueado_hasta TEXT
);

CREATE TABLE IF NOT EXISTS usuario_permisos (
    usuario_id INTEGER NOT NULL REFERENCES usuarios(id),
    permiso_id INTEGER NOT NULL REFERENCES permisos(id),
    permitido INTEGER NOT NULL,
    PRIMARY KEY (usuario_id, permiso_id)
);

CREATE TABLE IF NOT EXISTS categorias (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    nombre TEXT NOT NULL COLLATE NOCASE,
    activo INTEGER NOT NULL DEFAULT 1
);

-- Sin UNIQUE en codigo_barras/clave: DbInitializer agrega los índices normalizados y los triggers.
CREATE TABLE IF NOT EXISTS productos (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    codigo_barras TEXT,
    clave TEXT,
    nombre TEXT NOT NULL,
    categoria_id INTEGER REFERENCES categorias(id),
    costo TEXT NOT NULL DEFAULT '0',
    precio_venta TEXT NOT NULL DEFAULT '0',
    precio_mayoreo TEXT,
    existencia TEXT NOT NULL DEFAULT '0',
    stock_minimo TEXT NOT NULL DEFAULT '0',
    unidad TEXT NOT NULL DEFAULT 'pieza',
    imagen_path TEXT,
    es_vendible INTEGER NOT NULL DEFAULT 1,
    es_insumo INTEGER NOT NULL DEFAULT 0,
    activo INTEGER NOT NULL DEFAULT 1,
    fecha_creacion TEXT NOT NULL,
    fecha_modificacion TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_productos_codigo_barras ON productos(codigo_barras);
CREATE INDEX IF NOT EXISTS ix_productos_clave ON productos(clave);

-- Referencia es texto libre (folio, compra): sin FK a ventas ni compras.
CREATE TABLE IF NOT EXISTS inventario_movimientos (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    producto_id INTEGER NOT NULL REFERENCES productos(id),
    tipo TEXT NOT NULL,
    cantidad TEXT NOT NULL,
    existencia_resultante TEXT NOT NULL,
    motivo TEXT,
    referencia TEXT,
    usuario_id INTEGER REFERENCES usuarios(id),
    fecha TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_inventario_movimientos_producto ON inventario_movimientos(producto_id, id);

CREATE TABLE IF NOT EXISTS proveedores (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    nombre TEXT NOT NULL,
    contacto TEXT,
    telefono TEXT,
    direccion TEXT,
    notas TEXT,
    activo INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS compras (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    proveedor_id INTEGER REFERENCES proveedores(id),
    fecha TEXT NOT NULL,
    total TEXT NOT NULL DEFAULT '0',
    usuario_id INTEGER NOT NULL REFERENCES usuarios(id),
    nota TEXT
);
CREATE INDEX IF NOT EXISTS ix_compras_fecha ON compras(fecha);

CREATE TABLE IF NOT EXISTS detalle_compras (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    compra_id INTEGER NOT NULL REFERENCES compras(id),
    producto_id INTEGER NOT NULL REFERENCES productos(id),
    cantidad TEXT NOT NULL,
    costo_unitario TEXT NOT NULL,
    subtotal TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS promociones (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    nombre TEXT NOT NULL,
    producto_id INTEGER NOT NULL REFERENCES productos(id),
    precio_promo TEXT NOT NULL,
    activa INTEGER NOT NULL DEFAULT 1,
    desde TEXT,
    hasta TEXT
);

CREATE TABLE IF NOT EXISTS pendientes (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    numero INTEGER NOT NULL,
    usuario_id INTEGER NOT NULL REFERENCES usuarios(id),
    fecha TEXT NOT NULL,
    etiqueta TEXT,
    descuento_general TEXT NOT NULL DEFAULT '0'
);

-- producto_id NULL para servicios y productos comunes.
CREATE TABLE IF NOT EXISTS pendientes_detalle (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    pendiente_id INTEGER NOT NULL REFERENCES pendientes(id),
    producto_id INTEGER REFERENCES productos(id),
    codigo_barras TEXT,
    descripcion TEXT,
    cantidad TEXT NOT NULL,
    precio_unitario TEXT NOT NULL,
    precio_normal TEXT NOT NULL DEFAULT '0',
    precio_mayoreo TEXT,
    mayoreo INTEGER NOT NULL DEFAULT 0,
    es_promocion INTEGER NOT NULL DEFAULT 0,
    descuento TEXT NOT NULL DEFAULT '0',
    unidad TEXT,
    imagen_path TEXT,
    producto_fecha_modificacion TEXT
);

-- estado: 'abierta' / 'cerrada'. Una abierta por usuario (ux_caja_abierta_usuario, en DbInitializer).
CREATE TABLE IF NOT EXISTS caja_sesiones (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    usuario_id INTEGER NOT NULL REFERENCES usuarios(id),
    estado TEXT NOT NULL DEFAULT 'abierta',
    fecha_apertura TEXT NOT NULL,
    monto_inicial TEXT NOT NULL DEFAULT '0',
    fecha_cierre TEXT
);

-- estado: 'completada' / 'cancelada'. Sin FK a ordenes_lavado: la orden apunta a la venta.
CREATE TABLE IF NOT EXISTS ventas (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    folio TEXT NOT NULL UNIQUE,
    fecha TEXT NOT NULL,
    estado TEXT NOT NULL DEFAULT 'completada',
    usuario_id INTEGER NOT NULL REFERENCES usuarios(id),
    caja_sesion_id INTEGER REFERENCES caja_sesiones(id),
    subtotal TEXT NOT NULL DEFAULT '0',
    descuento TEXT NOT NULL DEFAULT '0',
    impuesto TEXT NOT NULL DEFAULT '0',
    total TEXT NOT NULL DEFAULT '0',
    cambio TEXT NOT NULL DEFAULT '0',
    fecha_cancelacion TEXT,
    usuario_cancelacion_id INTEGER REFERENCES usuarios(id),
    motivo_cancelacion TEXT
);
CREATE INDEX IF NOT EXISTS ix_ventas_fecha ON ventas(fecha);

CREATE TABLE IF NOT EXISTS detalle_ventas (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    venta_id INTEGER NOT NULL REFERENCES ventas(id),
    producto_id INTEGER REFERENCES productos(id),
    descripcion TEXT NOT NULL,
    cantidad TEXT NOT NULL,
    precio_unitario TEXT NOT NULL,
    descuento TEXT NOT NULL DEFAULT '0',
    subtotal TEXT NOT NULL,
    costo_unitario TEXT NOT NULL DEFAULT '0'
);
CREATE INDEX IF NOT EXISTS ix_detalle_ventas_venta ON detalle_ventas(venta_id);

-- metodo: 'efectivo' / 'tarjeta' / 'transferencia'; el efectivo se guarda tal como se recibió.
CREATE TABLE IF NOT EXISTS pagos_venta (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    venta_id INTEGER NOT NULL REFERENCES ventas(id),
    metodo TEXT NOT NULL,
    monto TEXT NOT NULL
);

-- tipo: 'entrada' / 'salida' / 'devolucion'. Referencia es texto libre (sin FK a ventas).
CREATE TABLE IF NOT EXISTS movimientos_caja (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    caja_sesion_id INTEGER NOT NULL REFERENCES caja_sesiones(id),
    usuario_id INTEGER NOT NULL REFERENCES usuarios(id),
    tipo TEXT NOT NULL,
    monto TEXT NOT NULL,
    motivo TEXT,
    referencia TEXT,
    fecha TEXT NOT NULL
);

-- Un corte por sesión (ux_corte_por_caja, en DbInitializer).
CREATE TABLE IF NOT EXISTS cortes_caja (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    caja_sesion_id INTEGER NOT NULL REFERENCES caja_sesiones(id),
    usuario_id INTEGER REFERENCES usuarios(id),
    fecha TEXT NOT NULL,
    monto_inicial TEXT NOT NULL DEFAULT '0',
    total_ventas TEXT NOT NULL DEFAULT '0',
    total_efectivo TEXT NOT NULL DEFAULT '0',
    total_tarjeta TEXT NOT NULL DEFAULT '0',
    total_transferencia TEXT NOT NULL DEFAULT '0',
    total_entradas TEXT NOT NULL DEFAULT '0',
    total_salidas TEXT NOT NULL DEFAULT '0',
    total_devoluciones TEXT NOT NULL DEFAULT '0',
    efectivo_esperado TEXT NOT NULL DEFAULT '0',
    efectivo_real TEXT NOT NULL DEFAULT '0',
    diferencia TEXT NOT NULL DEFAULT '0',
    numero_ventas INTEGER,
    notas TEXT
);

CREATE TABLE IF NOT EXISTS clientes (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    nombre TEXT NOT NULL,
    telefono TEXT,
    correo TEXT,
    notas TEXT,
    activo INTEGER NOT NULL DEFAULT 1,
    fecha_registro TEXT
);

-- tipo: 'auto' / 'suv_pickup' / 'moto'. La placa es única aun entre vehículos inactivos.
CREATE TABLE IF NOT EXISTS vehiculos (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    cliente_id INTEGER REFERENCES clientes(id),
    placa TEXT NOT NULL COLLATE NOCASE UNIQUE,
    marca TEXT,
    modelo TEXT,
    color TEXT,
    tipo TEXT NOT NULL DEFAULT 'auto',
    notas TEXT,
    activo INTEGER NOT NULL DEFAULT 1,
    fecha_registro TEXT NOT NULL
);

-- El catálogo inicial lo siembra ServicioLavadoService cuando está vacío.
CREATE TABLE IF NOT EXISTS servicios_lavado (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    nombre TEXT NOT NULL,
    descripcion TEXT,
    precio_auto TEXT NOT NULL DEFAULT '0',
    precio_suv_pickup TEXT NOT NULL DEFAULT '0',
    precio_moto TEXT NOT NULL DEFAULT '0',
    duracion_minutos INTEGER NOT NULL DEFAULT 0,
    activo INTEGER NOT NULL DEFAULT 1
);

-- estado: 'espera' / 'en_proceso' / 'lista' / 'entregada' / 'cancelada'. El folio único respalda
-- el marcador temporal 'TMP-...' de OrdenLavadoRepository.
CREATE TABLE IF NOT EXISTS ordenes_lavado (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    folio TEXT NOT NULL UNIQUE,
    vehiculo_id INTEGER NOT NULL REFERENCES vehiculos(id),
    cliente_id INTEGER REFERENCES clientes(id),
    usuario_id INTEGER NOT NULL REFERENCES usuarios(id),
    caja_sesion_id INTEGER REFERENCES caja_sesiones(id),
    venta_id INTEGER REFERENCES ventas(id),
    fecha_ingreso TEXT NOT NULL,
    fecha_inicio TEXT,
    fecha_lista TEXT,
    fecha_entrega TEXT,
    estado TEXT NOT NULL DEFAULT 'espera',
    empleado TEXT,
    observaciones TEXT,
    subtotal TEXT NOT NULL DEFAULT '0',
    impuesto TEXT NOT NULL DEFAULT '0',
    total TEXT NOT NULL DEFAULT '0'
);
CREATE INDEX IF NOT EXISTS ix_ordenes_lavado_estado ON ordenes_lavado(estado, fecha_ingreso);

CREATE TABLE IF NOT EXISTS detalle_ordenes_lavado (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    orden_id INTEGER NOT NULL REFERENCES ordenes_lavado(id),
    servicio_id INTEGER NOT NULL REFERENCES servicios_lavado(id),
    servicio_nombre TEXT NOT NULL,
    precio TEXT NOT NULL,
    cantidad TEXT NOT NULL DEFAULT '1'
);

-- usuario_id sin FK: también llegan usuarios de la cuenta en línea. entidad_id es texto.
CREATE TABLE IF NOT EXISTS auditoria (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    usuario_id INTEGER,
    accion TEXT NOT NULL,
    entidad TEXT,
    entidad_id TEXT,
    detalle TEXT,
    fecha TEXT NOT NULL
);

-- Recepción de mercancía compartida por la red local.
CREATE TABLE IF NOT EXISTS recepciones_compartidas (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    proveedor_id INTEGER NOT NULL REFERENCES proveedores(id),
    folio TEXT NOT NULL,
    folio_normalizado TEXT NOT NULL,
    revision INTEGER NOT NULL DEFAULT 0,
    compra_id INTEGER REFERENCES compras(id),
    UNIQUE (proveedor_id, folio_normalizado)
);

CREATE TABLE IF NOT EXISTS recepciones_partidas (
    recepcion_id INTEGER NOT NULL REFERENCES recepciones_compartidas(id),
    producto_id INTEGER NOT NULL REFERENCES productos(id),
    cantidad TEXT NOT NULL DEFAULT '0',
    costo_unitario TEXT NOT NULL DEFAULT '0',
    PRIMARY KEY (recepcion_id, producto_id)
);

-- Una fila por (equipo, operacion): la operación repetida devuelve su primer resultado.
CREATE TABLE IF NOT EXISTS red_operaciones (
    equipo TEXT NOT NULL,
    operacion TEXT NOT NULL,
    accion TEXT NOT NULL,
    contenido TEXT NOT NULL,
    usuario_id INTEGER NOT NULL REFERENCES usuarios(id),
    resultado TEXT NOT NULL,
    PRIMARY KEY (equipo, operacion)
);

-- Equipos enlazados a la recepción en red (no los borra el restablecimiento).
CREATE TABLE IF NOT EXISTS recepcion_equipos (
    equipo TEXT PRIMARY KEY,
    nombre TEXT NOT NULL,
    token_hash TEXT NOT NULL,
    revocado INTEGER NOT NULL DEFAULT 0
);

-- Datos iniciales. INSERT OR IGNORE: los cambios del usuario sobreviven a cada inicio.
INSERT OR IGNORE INTO roles (id, nombre, descripcion) VALUES
    (1, 'Administrador', 'Acceso total al sistema'),
    (2, 'Encargado', 'Opera el negocio: ventas, caja, catálogo, compras, lavado y reportes'),
    (3, 'Cajero', 'Cobra, registra órdenes y vehículos, retiros de caja y recepción de mercancía');

INSERT OR IGNORE INTO permisos (clave, descripcion) VALUES
    ('traspasos.ver', 'Ver traspasos entre sucursales'),
    ('traspasos.devolver', 'Devolver traspasos recibidos'),
    ('traspasos.enviar', 'Enviar traspasos a otra sucursal'),
    ('traspasos.recibir', 'Recibir traspasos de otra sucursal'),
    ('traspasos.configurar', 'Configurar las sucursales participantes'),
    ('venta.cancelar', 'Cancelar ventas'),
    ('venta.descuento', 'Aplicar descuentos en la venta'),
    ('productos.administrar', 'Administrar productos, categorías y promociones'),
    ('producto.eliminar', 'Dar de baja productos'),
    ('inventario.ajustar', 'Ajustar inventario y registrar consumos'),
    ('caja.salida', 'Registrar retiros de caja'),
    ('caja.corte', 'Hacer el corte de caja'),
    ('usuarios.administrar', 'Administrar usuarios y permisos'),
    ('configuracion.editar', 'Editar la configuración'),
    ('reportes.ver', 'Ver reportes'),
    ('respaldo.administrar', 'Administrar respaldos'),
    ('sucursales.stock.ver', 'Ver existencias de otras sucursales'),
    ('compras.productos.capturar', 'Dar de alta productos al recibir mercancía'),
    ('compras.administrar', 'Recibir mercancía y administrar compras'),
    ('proveedores.administrar', 'Administrar el catálogo de proveedores'),
    ('lavado.ordenes', 'Registrar y administrar órdenes de lavado'),
    ('lavado.servicios', 'Administrar el catálogo de servicios de lavado'),
    ('lavado.vehiculos', 'Administrar el catálogo de vehículos');

-- Administrador: todos los permisos.
INSERT OR IGNORE INTO rol_permisos (rol_id, permiso_id) SELECT 1, id FROM permisos;

-- Encargado: todo salvo dar de baja productos (sólo administrador), usuarios, configuración,
-- respaldos y alta de sucursales.
INSERT OR IGNORE INTO rol_permisos (rol_id, permiso_id)
    SELECT 2, id FROM permisos WHERE clave IN (
        'traspasos.ver', 'traspasos.devolver', 'traspasos.enviar', 'traspasos.recibir',
        'venta.cancelar', 'venta.descuento', 'productos.administrar', 'inventario.ajustar',
        'caja.salida', 'caja.corte', 'reportes.ver', 'sucursales.stock.ver', 'compras.productos.capturar',
        'compras.administrar', 'proveedores.administrar', 'lavado.ordenes', 'lavado.servicios', 'lavado.vehiculos');

-- Cajero: registra retiros pero no hace el corte; recibe mercancía sin dar de alta productos ni
-- editar proveedores; atiende órdenes y vehículos.
INSERT OR IGNORE INTO rol_permisos (rol_id, permiso_id)
    SELECT 3, id FROM permisos WHERE clave IN (
        'caja.salida', 'compras.administrar', 'lavado.ordenes', 'lavado.vehiculos');

-- La siguiente venta usa folio.consecutivo (MantenimientoRepository lo reinicia a '1').
INSERT OR IGNORE INTO configuracion (clave, valor) VALUES ('folio.consecutivo', '1');
