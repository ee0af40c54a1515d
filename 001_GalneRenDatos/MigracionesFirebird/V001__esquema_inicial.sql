-- GalneRen: esquema inicial de la base Firebird 3 (dialecto 3, UTF8).
-- Lo aplica MigradorBaseDatos: una sentencia por ';', comentarios solo en lineas propias.
-- Identificadores sin comillas (Firebird los guarda en mayusculas, el codigo los escribe en minusculas).
-- Tipos: ids VARCHAR(36); banderas SMALLINT 0/1; dinero INTEGER en centavos (BIGINT donde el codigo usa long);
-- cantidades NUMERIC(18,4); fechas TIMESTAMP (UTC desde el codigo); textos largos BLOB SUB_TYPE TEXT.
-- Sin llaves foraneas: UPDATE OR INSERT ... MATCHING reescribe llaves sustitutas y la sincronizacion
-- y los borrados no siguen un orden de dependencias.

-- ==================== Configuracion y organizacion ====================

CREATE TABLE config_negocios (
    negocio_id      VARCHAR(36) NOT NULL,
    nombre          VARCHAR(200),
    rfc             VARCHAR(20),
    razon_social    VARCHAR(250),
    codigo_postal   VARCHAR(10),
    regimen_fiscal  VARCHAR(5),
    telefono        VARCHAR(30),
    logo_path       VARCHAR(500),
    moneda          VARCHAR(3),
    zona_horaria    VARCHAR(64),
    formato_fecha   VARCHAR(20),
    activo          SMALLINT DEFAULT 1,
    creado_en       TIMESTAMP,
    modificado_en   TIMESTAMP,
    eliminado_en    TIMESTAMP,
    CONSTRAINT pk_config_negocios PRIMARY KEY (negocio_id)
);

CREATE TABLE config_sucursales (
    sucursal_id              VARCHAR(36) NOT NULL,
    negocio_id               VARCHAR(36),
    nombre                   VARCHAR(100),
    prefijo                  VARCHAR(10),
    direccion                VARCHAR(300),
    telefono                 VARCHAR(30),
    es_principal             SMALLINT DEFAULT 0,
    activo                   SMALLINT DEFAULT 1,
    lista_precio_default_id  VARCHAR(36),
    creado_en                TIMESTAMP,
    modificado_en            TIMESTAMP,
    eliminado_en             TIMESTAMP,
    CONSTRAINT pk_config_sucursales PRIMARY KEY (sucursal_id)
);

CREATE TABLE config_cajas (
    caja_id        VARCHAR(36) NOT NULL,
    sucursal_id    VARCHAR(36),
    nombre         VARCHAR(100),
    prefijo        VARCHAR(10),
    secuencial     INTEGER DEFAULT 0,
    activo         SMALLINT DEFAULT 1,
    creado_en      TIMESTAMP,
    modificado_en  TIMESTAMP,
    eliminado_en   TIMESTAMP,
    CONSTRAINT pk_config_cajas PRIMARY KEY (caja_id)
);

CREATE TABLE config_impuestos (
    impuesto_id        VARCHAR(36) NOT NULL,
    negocio_id         VARCHAR(36),
    nombre             VARCHAR(100),
    codigo             VARCHAR(20),
    porcentaje         NUMERIC(9,4) DEFAULT 0,
    tasa               NUMERIC(9,4) DEFAULT 0,
    es_predeterminado  SMALLINT DEFAULT 0,
    activo             SMALLINT DEFAULT 1,
    creado_en          TIMESTAMP,
    modificado_en      TIMESTAMP,
    eliminado_en       TIMESTAMP,
    CONSTRAINT pk_config_impuestos PRIMARY KEY (impuesto_id)
);

CREATE TABLE config_preferencias (
    negocio_id      VARCHAR(36) NOT NULL,
    clave           VARCHAR(150) NOT NULL,
    valor           BLOB SUB_TYPE TEXT,
    actualizado_en  TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
    CONSTRAINT pk_config_preferencias PRIMARY KEY (negocio_id, clave)
);

CREATE TABLE config_secuenciales (
    prefijo        VARCHAR(20) NOT NULL,
    ambito_id      VARCHAR(36) NOT NULL,
    ultimo_numero  INTEGER DEFAULT 0,
    CONSTRAINT pk_config_secuenciales PRIMARY KEY (prefijo, ambito_id)
);

CREATE TABLE config_atajos_teclado (
    atajo_id       VARCHAR(36) NOT NULL,
    negocio_id     VARCHAR(36),
    clave_accion   VARCHAR(80),
    nombre_accion  VARCHAR(100),
    tecla          VARCHAR(30),
    contexto       VARCHAR(30),
    es_sistema     SMALLINT DEFAULT 0,
    activo         SMALLINT DEFAULT 1,
    descripcion    VARCHAR(255),
    orden          INTEGER DEFAULT 0,
    creado_en      TIMESTAMP,
    modificado_en  TIMESTAMP,
    CONSTRAINT pk_config_atajos_teclado PRIMARY KEY (atajo_id),
    CONSTRAINT uq_config_atajos_teclado UNIQUE (negocio_id, clave_accion, contexto)
);

CREATE TABLE config_pasarelas_pago (
    pasarela_id        VARCHAR(36) NOT NULL,
    negocio_id         VARCHAR(36),
    sucursal_id        VARCHAR(36),
    proveedor          VARCHAR(30),
    nombre_cuenta      VARCHAR(100),
    activo             SMALLINT DEFAULT 1,
    modo_pruebas       SMALLINT DEFAULT 0,
    credenciales_json  BLOB SUB_TYPE TEXT,
    creado_en          TIMESTAMP,
    modificado_en      TIMESTAMP,
    CONSTRAINT pk_config_pasarelas_pago PRIMARY KEY (pasarela_id)
);

-- ==================== Usuarios, roles y permisos ====================

CREATE TABLE auth_permisos (
    permiso_id   VARCHAR(36) NOT NULL,
    modulo       VARCHAR(30),
    clave        VARCHAR(80) NOT NULL,
    nombre       VARCHAR(100),
    descripcion  VARCHAR(255),
    CONSTRAINT pk_auth_permisos PRIMARY KEY (permiso_id),
    CONSTRAINT uq_auth_permisos_clave UNIQUE (clave)
);

CREATE TABLE auth_roles (
    rol_id         VARCHAR(36) NOT NULL,
    negocio_id     VARCHAR(36),
    clave          VARCHAR(50),
    nombre         VARCHAR(100),
    descripcion    VARCHAR(255),
    es_sistema     SMALLINT DEFAULT 0,
    activo         SMALLINT DEFAULT 1,
    creado_en      TIMESTAMP,
    modificado_en  TIMESTAMP,
    eliminado_en   TIMESTAMP,
    CONSTRAINT pk_auth_roles PRIMARY KEY (rol_id)
);

CREATE TABLE auth_roles_permisos (
    rol_id      VARCHAR(36) NOT NULL,
    permiso_id  VARCHAR(36) NOT NULL,
    creado_en   TIMESTAMP,
    CONSTRAINT pk_auth_roles_permisos PRIMARY KEY (rol_id, permiso_id)
);

CREATE TABLE auth_usuarios (
    usuario_id      VARCHAR(36) NOT NULL,
    negocio_id      VARCHAR(36),
    sucursal_id     VARCHAR(36),
    rol_id          VARCHAR(36),
    nombre          VARCHAR(150),
    username        VARCHAR(80),
    nombre_usuario  VARCHAR(80),
    password_hash   VARCHAR(255),
    hash_password   VARCHAR(255),
    pin_hash        VARCHAR(255),
    rol             VARCHAR(50),
    activo          SMALLINT DEFAULT 1,
    creado_en       TIMESTAMP,
    modificado_en   TIMESTAMP,
    eliminado_en    TIMESTAMP,
    CONSTRAINT pk_auth_usuarios PRIMARY KEY (usuario_id)
);

CREATE TABLE auth_usuario_sucursales (
    usuario_id   VARCHAR(36) NOT NULL,
    sucursal_id  VARCHAR(36) NOT NULL,
    asignado_en  TIMESTAMP,
    CONSTRAINT pk_auth_usuario_sucursales PRIMARY KEY (usuario_id, sucursal_id)
);

CREATE TABLE auth_usuario_huellas (
    id             VARCHAR(36) NOT NULL,
    negocio_id     VARCHAR(36),
    usuario_id     VARCHAR(36),
    dedo_indice    SMALLINT,
    alias_dedo     VARCHAR(50),
    formato        VARCHAR(30),
    template_blob  BLOB SUB_TYPE BINARY,
    activo         SMALLINT DEFAULT 1,
    creado_en      TIMESTAMP,
    modificado_en  TIMESTAMP,
    CONSTRAINT pk_auth_usuario_huellas PRIMARY KEY (id),
    CONSTRAINT uq_auth_usuario_huellas UNIQUE (usuario_id, dedo_indice)
);

CREATE TABLE auth_sesiones (
    sesion_id    VARCHAR(36) NOT NULL,
    usuario_id   VARCHAR(36),
    caja_id      VARCHAR(36),
    iniciada_en  TIMESTAMP,
    cerrada_en   TIMESTAMP,
    activa       SMALLINT DEFAULT 1,
    ip_maquina   VARCHAR(45),
    CONSTRAINT pk_auth_sesiones PRIMARY KEY (sesion_id)
);

CREATE TABLE auth_auditoria (
    auditoria_id  VARCHAR(36) NOT NULL,
    usuario_id    VARCHAR(36),
    accion        VARCHAR(60),
    entidad       VARCHAR(60),
    entidad_id    VARCHAR(64),
    detalle       BLOB SUB_TYPE TEXT,
    ip_maquina    VARCHAR(45),
    ocurrido_en   TIMESTAMP,
    CONSTRAINT pk_auth_auditoria PRIMARY KEY (auditoria_id)
);

-- ==================== Catalogo ====================

CREATE TABLE catalogo_categorias (
    categoria_id   VARCHAR(36) NOT NULL,
    negocio_id     VARCHAR(36),
    nombre         VARCHAR(100),
    color_hex      VARCHAR(9),
    icono          VARCHAR(50),
    orden          INTEGER DEFAULT 0,
    activo         SMALLINT DEFAULT 1,
    creado_en      TIMESTAMP,
    modificado_en  TIMESTAMP,
    eliminado_en   TIMESTAMP,
    CONSTRAINT pk_catalogo_categorias PRIMARY KEY (categoria_id)
);

CREATE TABLE catalogo_marcas (
    marca_id       VARCHAR(36) NOT NULL,
    negocio_id     VARCHAR(36),
    nombre         VARCHAR(100),
    descripcion    VARCHAR(255),
    activo         SMALLINT DEFAULT 1,
    creado_en      TIMESTAMP,
    modificado_en  TIMESTAMP,
    eliminado_en   TIMESTAMP,
    CONSTRAINT pk_catalogo_marcas PRIMARY KEY (marca_id)
);

CREATE TABLE catalogo_proveedores (
    proveedor_id  VARCHAR(36) NOT NULL,
    negocio_id    VARCHAR(36),
    nombre        VARCHAR(200),
    rfc           VARCHAR(20),
    telefono      VARCHAR(30),
    email         VARCHAR(150),
    direccion     VARCHAR(300),
    CONSTRAINT pk_catalogo_proveedores PRIMARY KEY (proveedor_id)
);

CREATE TABLE catalogo_tipos_empaque (
    tipo_empaque_id  VARCHAR(36) NOT NULL,
    negocio_id       VARCHAR(36),
    nombre           VARCHAR(50),
    activo           SMALLINT DEFAULT 1,
    creado_en        TIMESTAMP,
    modificado_en    TIMESTAMP,
    eliminado_en     TIMESTAMP,
    CONSTRAINT pk_catalogo_tipos_empaque PRIMARY KEY (tipo_empaque_id)
);

CREATE TABLE catalogo_unidades_medida (
    unidad_id           VARCHAR(36) NOT NULL,
    negocio_id          VARCHAR(36),
    clave               VARCHAR(20),
    nombre              VARCHAR(50),
    clave_sat           VARCHAR(5),
    categoria           VARCHAR(30),
    factor_conversion   NUMERIC(18,6) DEFAULT 1,
    permite_decimales   SMALLINT DEFAULT 0,
    es_referencia_base  SMALLINT DEFAULT 0,
    activo              SMALLINT DEFAULT 1,
    creado_en           TIMESTAMP,
    modificado_en       TIMESTAMP,
    eliminado_en        TIMESTAMP,
    CONSTRAINT pk_catalogo_unidades_medida PRIMARY KEY (unidad_id)
);

CREATE TABLE catalogo_productos (
    producto_id              VARCHAR(36) NOT NULL,
    negocio_id               VARCHAR(36),
    categoria_id             VARCHAR(36),
    marca_id                 VARCHAR(36),
    proveedor_id             VARCHAR(36),
    unidad_id                VARCHAR(36),
    unidad                   VARCHAR(20),
    nombre                   VARCHAR(200),
    nombre_busqueda          VARCHAR(200),
    descripcion              VARCHAR(500),
    codigo_barras            VARCHAR(50),
    codigo_interno           VARCHAR(50),
    es_servicio              SMALLINT DEFAULT 0,
    es_compuesto             SMALLINT DEFAULT 0,
    es_granel                SMALLINT DEFAULT 0,
    politica_stock           SMALLINT DEFAULT 0,
    ubicacion                VARCHAR(100),
    precio_costo             INTEGER DEFAULT 0,
    costo_promedio           INTEGER DEFAULT 0,
    precio_venta             INTEGER DEFAULT 0,
    precio_compra            INTEGER DEFAULT 0,
    precio_mayoreo           INTEGER,
    cantidad_mayoreo         INTEGER,
    impuesto_venta_id        VARCHAR(36),
    impuesto_compra_id       VARCHAR(36),
    impuesto_ieps_id         VARCHAR(36),
    clave_prod_serv_sat      VARCHAR(10),
    objeto_impuesto_sat      VARCHAR(3),
    clave_unidad_sat         VARCHAR(5),
    empaque_compra           VARCHAR(50),
    cantidad_por_empaque     NUMERIC(18,4) DEFAULT 1,
    codigo_barras_empaque    VARCHAR(50),
    precio_empaque_centavos  INTEGER,
    permite_venta_empaque    SMALLINT DEFAULT 0,
    es_retornable            SMALLINT DEFAULT 0,
    envase_producto_id       VARCHAR(36),
    es_envase                SMALLINT DEFAULT 0,
    imagen_path              VARCHAR(500),
    activo                   SMALLINT DEFAULT 1,
    disponible_para_venta    SMALLINT DEFAULT 1,
    es_favorito              SMALLINT DEFAULT 0,
    controla_stock           SMALLINT DEFAULT 0,
    stock_minimo             NUMERIC(18,4) DEFAULT 0,
    stock_maximo             NUMERIC(18,4),
    creado_en                TIMESTAMP,
    modificado_en            TIMESTAMP,
    eliminado_en             TIMESTAMP,
    CONSTRAINT pk_catalogo_productos PRIMARY KEY (producto_id)
);

CREATE INDEX ix_catalogo_productos_negocio ON catalogo_productos (negocio_id);
CREATE INDEX ix_catalogo_productos_codigo ON catalogo_productos (codigo_barras);
CREATE INDEX ix_catalogo_productos_interno ON catalogo_productos (codigo_interno);

CREATE TABLE catalogo_productos_imagenes (
    producto_id     VARCHAR(36) NOT NULL,
    negocio_id      VARCHAR(36),
    nombre_archivo  VARCHAR(255),
    imagen_blob     BLOB SUB_TYPE BINARY,
    tamano_bytes    BIGINT,
    creado_en       TIMESTAMP,
    modificado_en   TIMESTAMP,
    CONSTRAINT pk_catalogo_productos_imagenes PRIMARY KEY (producto_id)
);

CREATE TABLE catalogo_precios (
    precio_id       VARCHAR(36) NOT NULL,
    producto_id     VARCHAR(36),
    sucursal_id     VARCHAR(36),
    precio_venta    INTEGER DEFAULT 0,
    precio_mayoreo  INTEGER,
    minimo_mayoreo  INTEGER,
    precio_oferta   INTEGER,
    oferta_desde    TIMESTAMP,
    oferta_hasta    TIMESTAMP,
    activo          SMALLINT DEFAULT 1,
    creado_en       TIMESTAMP,
    modificado_en   TIMESTAMP,
    CONSTRAINT pk_catalogo_precios PRIMARY KEY (precio_id),
    CONSTRAINT uq_catalogo_precios UNIQUE (producto_id, sucursal_id)
);

CREATE TABLE catalogo_precios_escalas (
    escala_id        VARCHAR(36) NOT NULL,
    producto_id      VARCHAR(36),
    sucursal_id      VARCHAR(36),
    cantidad_minima  INTEGER,
    precio_unitario  INTEGER,
    creado_en        TIMESTAMP,
    modificado_en    TIMESTAMP,
    CONSTRAINT pk_catalogo_precios_escalas PRIMARY KEY (escala_id)
);

CREATE TABLE catalogo_listas_precios (
    lista_id           VARCHAR(36) NOT NULL,
    negocio_id         VARCHAR(36),
    nombre             VARCHAR(100),
    descripcion        VARCHAR(255),
    es_predeterminada  SMALLINT DEFAULT 0,
    es_sistema         SMALLINT DEFAULT 0,
    orden              INTEGER DEFAULT 0,
    activo             SMALLINT DEFAULT 1,
    creado_en          TIMESTAMP,
    modificado_en      TIMESTAMP,
    eliminado_en       TIMESTAMP,
    CONSTRAINT pk_catalogo_listas_precios PRIMARY KEY (lista_id)
);

-- Detalle de listas de precios (Firebird 3 admite nombres de hasta 31 caracteres).
CREATE TABLE catalogo_listas_precios_det (
    detalle_id     VARCHAR(36) NOT NULL,
    lista_id       VARCHAR(36),
    producto_id    VARCHAR(36),
    precio_venta   INTEGER DEFAULT 0,
    creado_en      TIMESTAMP,
    modificado_en  TIMESTAMP,
    CONSTRAINT pk_catalogo_listas_precios_det PRIMARY KEY (detalle_id),
    CONSTRAINT uq_catalogo_listas_precios_det UNIQUE (lista_id, producto_id)
);

CREATE TABLE catalogo_grupos_opciones (
    grupo_id      VARCHAR(36) NOT NULL,
    negocio_id    VARCHAR(36),
    nombre        VARCHAR(100),
    descripcion   VARCHAR(255),
    cantidad_min  INTEGER DEFAULT 1,
    cantidad_max  INTEGER DEFAULT 1,
    activo        SMALLINT DEFAULT 1,
    creado_en     TIMESTAMP,
    eliminado_en  TIMESTAMP,
    CONSTRAINT pk_catalogo_grupos_opciones PRIMARY KEY (grupo_id)
);

-- Elementos de los grupos de opciones (Firebird 3 admite nombres de hasta 31 caracteres).
CREATE TABLE catalogo_grupos_opciones_elem (
    elemento_id   VARCHAR(36) NOT NULL,
    grupo_id      VARCHAR(36),
    producto_id   VARCHAR(36),
    cantidad      NUMERIC(18,4) DEFAULT 1,
    precio_extra  INTEGER DEFAULT 0,
    orden         INTEGER DEFAULT 0,
    activo        SMALLINT DEFAULT 1,
    creado_en     TIMESTAMP,
    eliminado_en  TIMESTAMP,
    CONSTRAINT pk_catalogo_grupos_opc_elem PRIMARY KEY (elemento_id),
    CONSTRAINT uq_catalogo_grupos_opc_elem UNIQUE (grupo_id, producto_id)
);

CREATE TABLE catalogo_productos_recetas (
    receta_id           VARCHAR(36) NOT NULL,
    producto_padre_id   VARCHAR(36),
    producto_insumo_id  VARCHAR(36),
    grupo_id            VARCHAR(36),
    cantidad            NUMERIC(18,4) DEFAULT 1,
    orden               INTEGER DEFAULT 0,
    creado_en           TIMESTAMP,
    eliminado_en        TIMESTAMP,
    CONSTRAINT pk_catalogo_productos_recetas PRIMARY KEY (receta_id)
);

CREATE INDEX ix_catalogo_recetas_padre ON catalogo_productos_recetas (producto_padre_id);

CREATE TABLE catalogo_formas_pago (
    forma_pago_id        VARCHAR(36) NOT NULL,
    negocio_id           VARCHAR(36),
    clave                VARCHAR(30),
    nombre               VARCHAR(100),
    icono                VARCHAR(50),
    activo               SMALLINT DEFAULT 1,
    es_sistema           SMALLINT DEFAULT 0,
    orden                INTEGER DEFAULT 0,
    atajo_teclado        VARCHAR(20),
    permite_cambio       SMALLINT DEFAULT 0,
    requiere_referencia  SMALLINT DEFAULT 0,
    requiere_terminal    SMALLINT DEFAULT 0,
    es_credito           SMALLINT DEFAULT 0,
    clave_sat            VARCHAR(3),
    proveedor_terminal   VARCHAR(30),
    creado_en            TIMESTAMP,
    modificado_en        TIMESTAMP,
    eliminado_en         TIMESTAMP,
    CONSTRAINT pk_catalogo_formas_pago PRIMARY KEY (forma_pago_id),
    CONSTRAINT uq_catalogo_formas_pago UNIQUE (negocio_id, clave)
);

-- ==================== Inventario ====================

CREATE TABLE inventario_stock (
    stock_id        VARCHAR(36) NOT NULL,
    producto_id     VARCHAR(36),
    sucursal_id     VARCHAR(36),
    cantidad        NUMERIC(18,4) DEFAULT 0,
    cantidad_min    NUMERIC(18,4) DEFAULT 0,
    cantidad_max    NUMERIC(18,4),
    ubicacion       VARCHAR(100),
    actualizado_en  TIMESTAMP,
    CONSTRAINT pk_inventario_stock PRIMARY KEY (stock_id),
    CONSTRAINT uq_inventario_stock UNIQUE (producto_id, sucursal_id)
);

CREATE TABLE inventario_movimientos (
    movimiento_id      VARCHAR(36) NOT NULL,
    sucursal_id        VARCHAR(36),
    producto_id        VARCHAR(36),
    tipo               VARCHAR(30),
    cantidad           NUMERIC(18,4),
    cantidad_antes     NUMERIC(18,4),
    cantidad_despues   NUMERIC(18,4),
    cantidad_anterior  NUMERIC(18,4),
    cantidad_nueva     NUMERIC(18,4),
    motivo             VARCHAR(300),
    nota               VARCHAR(300),
    referencia_id      VARCHAR(64),
    usuario_id         VARCHAR(36),
    ocurrido_en        TIMESTAMP,
    creado_en          TIMESTAMP,
    CONSTRAINT pk_inventario_movimientos PRIMARY KEY (movimiento_id)
);

CREATE INDEX ix_inventario_mov_producto ON inventario_movimientos (producto_id, sucursal_id);

CREATE TABLE inventario_motivos_ajuste (
    motivo_id    VARCHAR(36) NOT NULL,
    negocio_id   VARCHAR(36),
    nombre       VARCHAR(100),
    operacion    VARCHAR(20),
    tipo_formal  VARCHAR(40),
    es_sistema   SMALLINT DEFAULT 0,
    activo       SMALLINT DEFAULT 1,
    creado_en    TIMESTAMP,
    CONSTRAINT pk_inventario_motivos_ajuste PRIMARY KEY (motivo_id)
);

CREATE TABLE inventario_traspasos (
    traspaso_id           VARCHAR(36) NOT NULL,
    folio                 VARCHAR(50),
    negocio_id            VARCHAR(36),
    sucursal_origen_id    VARCHAR(36),
    sucursal_destino_id   VARCHAR(36),
    estado                VARCHAR(20),
    usuario_envio_id      VARCHAR(36),
    usuario_recepcion_id  VARCHAR(36),
    total_lineas          INTEGER DEFAULT 0,
    total_articulos       NUMERIC(18,4) DEFAULT 0,
    costo_total_centavos  BIGINT DEFAULT 0,
    nota_envio            VARCHAR(500),
    nota_recepcion        VARCHAR(500),
    enviado_en            TIMESTAMP,
    recibido_en           TIMESTAMP,
    cancelado_en          TIMESTAMP,
    creado_en             TIMESTAMP,
    actualizado_en        TIMESTAMP,
    CONSTRAINT pk_inventario_traspasos PRIMARY KEY (traspaso_id)
);

CREATE TABLE inventario_traspaso_detalles (
    detalle_id               VARCHAR(36) NOT NULL,
    traspaso_id              VARCHAR(36),
    producto_id              VARCHAR(36),
    cantidad_enviada         NUMERIC(18,4) DEFAULT 0,
    cantidad_recibida        NUMERIC(18,4),
    costo_unitario_centavos  BIGINT DEFAULT 0,
    notas                    VARCHAR(300),
    creado_en                TIMESTAMP,
    CONSTRAINT pk_inventario_traspaso_det PRIMARY KEY (detalle_id)
);

CREATE INDEX ix_inventario_traspaso_det ON inventario_traspaso_detalles (traspaso_id);

-- ==================== Clientes ====================

CREATE TABLE clientes_clientes (
    cliente_id       VARCHAR(36) NOT NULL,
    negocio_id       VARCHAR(36),
    nombre           VARCHAR(200),
    telefono         VARCHAR(30),
    email            VARCHAR(150),
    rfc              VARCHAR(20),
    razon_social     VARCHAR(250),
    direccion        VARCHAR(300),
    codigo_postal    VARCHAR(10),
    regimen_fiscal   VARCHAR(5),
    uso_cfdi         VARCHAR(5),
    limite_credito   INTEGER DEFAULT 0,
    saldo_actual     INTEGER DEFAULT 0,
    dias_credito     INTEGER DEFAULT 0,
    lista_precio_id  VARCHAR(36),
    activo           SMALLINT DEFAULT 1,
    creado_en        TIMESTAMP,
    modificado_en    TIMESTAMP,
    eliminado_en     TIMESTAMP,
    CONSTRAINT pk_clientes_clientes PRIMARY KEY (cliente_id)
);

CREATE TABLE clientes_abonos (
    abono_id        VARCHAR(36) NOT NULL,
    cliente_id      VARCHAR(36),
    caja_id         VARCHAR(36),
    sucursal_id     VARCHAR(36),
    usuario_id      VARCHAR(36),
    monto           INTEGER DEFAULT 0,
    forma_pago      VARCHAR(30),
    saldo_anterior  INTEGER,
    saldo_despues   INTEGER,
    saldo_nuevo     INTEGER,
    referencia      VARCHAR(100),
    nota            VARCHAR(300),
    creado_en       TIMESTAMP,
    CONSTRAINT pk_clientes_abonos PRIMARY KEY (abono_id)
);

CREATE INDEX ix_clientes_abonos_cliente ON clientes_abonos (cliente_id);

-- ==================== Compras ====================

CREATE TABLE compras_proveedores (
    proveedor_id     VARCHAR(36) NOT NULL,
    negocio_id       VARCHAR(36),
    razon_social     VARCHAR(200),
    rfc              VARCHAR(20),
    nombre_contacto  VARCHAR(150),
    telefono         VARCHAR(30),
    email            VARCHAR(150),
    direccion        VARCHAR(300),
    dias_credito     INTEGER DEFAULT 0,
    activo           SMALLINT DEFAULT 1,
    creado_en        TIMESTAMP,
    modificado_en    TIMESTAMP,
    eliminado_en     TIMESTAMP,
    CONSTRAINT pk_compras_proveedores PRIMARY KEY (proveedor_id)
);

CREATE TABLE compras_ordenes (
    orden_id        VARCHAR(36) NOT NULL,
    negocio_id      VARCHAR(36),
    sucursal_id     VARCHAR(36),
    proveedor_id    VARCHAR(36),
    usuario_id      VARCHAR(36),
    folio           VARCHAR(50),
    fecha_compra    TIMESTAMP,
    total_centavos  BIGINT DEFAULT 0,
    total           NUMERIC(18,4),
    estado          VARCHAR(20),
    notas           VARCHAR(500),
    creado_en       TIMESTAMP,
    modificado_en   TIMESTAMP,
    eliminado_en    TIMESTAMP,
    CONSTRAINT pk_compras_ordenes PRIMARY KEY (orden_id)
);

CREATE TABLE compras_detalle (
    detalle_id               VARCHAR(36) NOT NULL,
    orden_id                 VARCHAR(36),
    producto_id              VARCHAR(36),
    cantidad                 NUMERIC(18,4) DEFAULT 0,
    costo_unitario_centavos  INTEGER DEFAULT 0,
    subtotal_centavos        BIGINT DEFAULT 0,
    empaque_compra           VARCHAR(50),
    cantidad_por_empaque     NUMERIC(18,4),
    cantidad_empaques        NUMERIC(18,4),
    CONSTRAINT pk_compras_detalle PRIMARY KEY (detalle_id)
);

CREATE INDEX ix_compras_detalle_orden ON compras_detalle (orden_id);

-- ==================== Caja ====================

CREATE TABLE caja_turnos (
    turno_id       VARCHAR(36) NOT NULL,
    caja_id        VARCHAR(36),
    sucursal_id    VARCHAR(36),
    usuario_id     VARCHAR(36),
    fondo_inicial  INTEGER DEFAULT 0,
    monto_inicial  INTEGER DEFAULT 0,
    estado         VARCHAR(20),
    abierto_en     TIMESTAMP,
    iniciado_en    TIMESTAMP,
    cerrado_en     TIMESTAMP,
    corte_id       VARCHAR(36),
    CONSTRAINT pk_caja_turnos PRIMARY KEY (turno_id)
);

CREATE INDEX ix_caja_turnos_caja ON caja_turnos (caja_id, estado);

CREATE TABLE caja_movimientos (
    movimiento_id  VARCHAR(36) NOT NULL,
    turno_id       VARCHAR(36),
    caja_id        VARCHAR(36),
    usuario_id     VARCHAR(36),
    tipo           VARCHAR(30),
    monto          INTEGER DEFAULT 0,
    motivo         VARCHAR(300),
    concepto       VARCHAR(300),
    ocurrido_en    TIMESTAMP,
    CONSTRAINT pk_caja_movimientos PRIMARY KEY (movimiento_id)
);

CREATE INDEX ix_caja_movimientos_turno ON caja_movimientos (turno_id);

CREATE TABLE caja_cortes (
    corte_id                    VARCHAR(36) NOT NULL,
    turno_id                    VARCHAR(36),
    folio                       VARCHAR(50),
    caja_id                     VARCHAR(36),
    sucursal_id                 VARCHAR(36),
    usuario_id                  VARCHAR(36),
    tipo                        VARCHAR(20),
    fondo_inicial               INTEGER DEFAULT 0,
    total_ventas                INTEGER DEFAULT 0,
    total_efectivo              INTEGER DEFAULT 0,
    total_tarjeta               INTEGER DEFAULT 0,
    total_transferencia         INTEGER DEFAULT 0,
    total_credito               INTEGER DEFAULT 0,
    total_vales                 INTEGER DEFAULT 0,
    total_cancelaciones         INTEGER DEFAULT 0,
    conteo_tickets              INTEGER DEFAULT 0,
    monto_esperado              INTEGER DEFAULT 0,
    monto_real                  INTEGER DEFAULT 0,
    efectivo_declarado          INTEGER DEFAULT 0,
    diferencia                  INTEGER DEFAULT 0,
    observaciones               VARCHAR(500),
    iniciado_en                 TIMESTAMP,
    cerrado_en                  TIMESTAMP,
    efectivo_rectificado        INTEGER,
    diferencia_rectificada      INTEGER,
    motivo_rectificacion        VARCHAR(500),
    rectificado_por_usuario_id  VARCHAR(36),
    rectificado_en              TIMESTAMP,
    CONSTRAINT pk_caja_cortes PRIMARY KEY (corte_id)
);

-- ==================== Ventas ====================

CREATE TABLE ventas_tickets (
    ticket_id            VARCHAR(36) NOT NULL,
    negocio_id           VARCHAR(36),
    sucursal_id          VARCHAR(36),
    caja_id              VARCHAR(36),
    folio                VARCHAR(50),
    usuario_id           VARCHAR(36),
    cliente_id           VARCHAR(36),
    lista_precio_id      VARCHAR(36),
    lista_precio_nombre  VARCHAR(80),
    estado               VARCHAR(30),
    subtotal             INTEGER DEFAULT 0,
    descuento            INTEGER DEFAULT 0,
    impuestos            INTEGER DEFAULT 0,
    total                INTEGER DEFAULT 0,
    origen               VARCHAR(20),
    sincronizado         SMALLINT DEFAULT 0,
    creado_en            TIMESTAMP,
    cancelado_en         TIMESTAMP,
    cancelado_por        VARCHAR(36),
    motivo_cancelacion   VARCHAR(300),
    eliminado_en         TIMESTAMP,
    modificado_en        TIMESTAMP,
    sincronizado_en      TIMESTAMP,
    CONSTRAINT pk_ventas_tickets PRIMARY KEY (ticket_id)
);

CREATE INDEX ix_ventas_tickets_caja ON ventas_tickets (caja_id, creado_en);
CREATE INDEX ix_ventas_tickets_folio ON ventas_tickets (folio);
CREATE INDEX ix_ventas_tickets_sucursal ON ventas_tickets (sucursal_id, creado_en);

CREATE TABLE ventas_detalle (
    detalle_id           VARCHAR(36) NOT NULL,
    ticket_id            VARCHAR(36),
    producto_id          VARCHAR(64),
    nombre_snapshot      VARCHAR(200),
    cantidad             NUMERIC(18,4) DEFAULT 0,
    precio_unitario      INTEGER DEFAULT 0,
    costo_unitario       INTEGER DEFAULT 0,
    subtotal             INTEGER DEFAULT 0,
    descuento            INTEGER DEFAULT 0,
    impuesto             INTEGER DEFAULT 0,
    importe              INTEGER DEFAULT 0,
    total                INTEGER DEFAULT 0,
    es_granel            SMALLINT DEFAULT 0,
    peso_kg              NUMERIC(18,4),
    nota                 VARCHAR(300),
    componentes_json     VARCHAR(4000),
    lista_precio_id      VARCHAR(36),
    lista_precio_nombre  VARCHAR(80),
    tipo_precio          VARCHAR(20),
    CONSTRAINT pk_ventas_detalle PRIMARY KEY (detalle_id)
);

CREATE INDEX ix_ventas_detalle_ticket ON ventas_detalle (ticket_id);
CREATE INDEX ix_ventas_detalle_producto ON ventas_detalle (producto_id);

CREATE TABLE ventas_pagos (
    pago_id         VARCHAR(36) NOT NULL,
    ticket_id       VARCHAR(36),
    forma_pago      VARCHAR(30),
    monto           INTEGER DEFAULT 0,
    monto_recibido  INTEGER DEFAULT 0,
    cambio          INTEGER DEFAULT 0,
    referencia      VARCHAR(100),
    creado_en       TIMESTAMP,
    CONSTRAINT pk_ventas_pagos PRIMARY KEY (pago_id)
);

CREATE INDEX ix_ventas_pagos_ticket ON ventas_pagos (ticket_id);

CREATE TABLE ventas_en_espera (
    espera_id         VARCHAR(36) NOT NULL,
    numero            INTEGER,
    referencia        VARCHAR(100),
    nota              VARCHAR(300),
    fecha_hora        TIMESTAMP,
    descuento_global  NUMERIC(18,4) DEFAULT 0,
    partidas_json     BLOB SUB_TYPE TEXT,
    CONSTRAINT pk_ventas_en_espera PRIMARY KEY (espera_id)
);

CREATE TABLE ventas_devoluciones (
    devolucion_id       VARCHAR(36) NOT NULL,
    negocio_id          VARCHAR(36),
    sucursal_id         VARCHAR(36),
    caja_id             VARCHAR(36),
    usuario_id          VARCHAR(36),
    ticket_id           VARCHAR(36),
    folio               VARCHAR(50),
    total_reembolsado   INTEGER DEFAULT 0,
    metodo_reembolso    VARCHAR(30),
    motivo              VARCHAR(300),
    movimiento_caja_id  VARCHAR(36),
    creado_en           TIMESTAMP,
    CONSTRAINT pk_ventas_devoluciones PRIMARY KEY (devolucion_id)
);

CREATE INDEX ix_ventas_devoluciones_ticket ON ventas_devoluciones (ticket_id);

CREATE TABLE ventas_devoluciones_detalle (
    devolucion_detalle_id  VARCHAR(36) NOT NULL,
    devolucion_id          VARCHAR(36),
    detalle_ticket_id      VARCHAR(36),
    producto_id            VARCHAR(64),
    cantidad               NUMERIC(18,4) DEFAULT 0,
    precio_unitario        INTEGER DEFAULT 0,
    subtotal               INTEGER DEFAULT 0,
    creado_en              TIMESTAMP,
    CONSTRAINT pk_ventas_devoluciones_det PRIMARY KEY (devolucion_detalle_id)
);

CREATE INDEX ix_ventas_devoluciones_det ON ventas_devoluciones_detalle (devolucion_id);

CREATE TABLE ventas_promociones (
    promocion_id               VARCHAR(36) NOT NULL,
    negocio_id                 VARCHAR(36),
    nombre                     VARCHAR(100),
    descripcion                VARCHAR(500),
    tipo_promocion             VARCHAR(40),
    fecha_inicio               TIMESTAMP,
    fecha_fin                  TIMESTAMP,
    dias_semana                VARCHAR(30),
    prioridad                  INTEGER DEFAULT 1,
    activo                     SMALLINT DEFAULT 1,
    limite_usos_ticket         INTEGER DEFAULT 0,
    no_acumulable_mayoreo      SMALLINT DEFAULT 0,
    acumulable_oferta          SMALLINT DEFAULT 0,
    acumulable_lista_asignada  SMALLINT DEFAULT 0,
    acumulable_mayoreo         SMALLINT DEFAULT 0,
    permitir_bajo_costo        SMALLINT DEFAULT 0,
    creado_en                  TIMESTAMP,
    modificado_en              TIMESTAMP,
    CONSTRAINT pk_ventas_promociones PRIMARY KEY (promocion_id)
);

CREATE TABLE ventas_promociones_reglas (
    regla_id             VARCHAR(36) NOT NULL,
    promocion_id         VARCHAR(36),
    producto_id          VARCHAR(36),
    categoria_id         VARCHAR(36),
    marca_id             VARCHAR(36),
    cantidad_disparador  NUMERIC(18,4) DEFAULT 1,
    cantidad_beneficio   NUMERIC(18,4),
    valor_descuento      NUMERIC(18,4),
    grupo_combinacion    VARCHAR(50),
    es_obligatorio       SMALLINT DEFAULT 0,
    creado_en            TIMESTAMP,
    CONSTRAINT pk_ventas_promociones_reglas PRIMARY KEY (regla_id)
);

CREATE INDEX ix_ventas_promo_reglas_promo ON ventas_promociones_reglas (promocion_id);

CREATE TABLE ventas_promociones_sucursales (
    promocion_id  VARCHAR(36) NOT NULL,
    sucursal_id   VARCHAR(36) NOT NULL,
    CONSTRAINT pk_ventas_promociones_suc PRIMARY KEY (promocion_id, sucursal_id)
);

CREATE TABLE ventas_promociones_aplicadas (
    aplicacion_id       VARCHAR(36) NOT NULL,
    promocion_id        VARCHAR(36),
    ticket_id           VARCHAR(36),
    folio_ticket        VARCHAR(50),
    nombre_promocion    VARCHAR(100),
    regla_snapshot      VARCHAR(1000),
    producto_id         VARCHAR(64),
    nombre_producto     VARCHAR(200),
    cantidad_vendida    NUMERIC(18,4) DEFAULT 0,
    descuento_otorgado  NUMERIC(18,4) DEFAULT 0,
    total_linea         NUMERIC(18,4) DEFAULT 0,
    sucursal_id         VARCHAR(36),
    usuario_id          VARCHAR(36),
    creado_en           TIMESTAMP,
    CONSTRAINT pk_ventas_promociones_aplic PRIMARY KEY (aplicacion_id)
);

CREATE INDEX ix_ventas_promo_aplic_ticket ON ventas_promociones_aplicadas (ticket_id);
CREATE INDEX ix_ventas_promo_aplic_promo ON ventas_promociones_aplicadas (promocion_id);

CREATE TABLE ventas_transacciones_terminal (
    transaccion_id          VARCHAR(36) NOT NULL,
    pago_id                 VARCHAR(36),
    ticket_id               VARCHAR(36),
    sucursal_id             VARCHAR(36),
    caja_id                 VARCHAR(36),
    usuario_id              VARCHAR(36),
    proveedor               VARCHAR(30),
    id_transaccion_externa  VARCHAR(100),
    id_orden_externa        VARCHAR(100),
    estado                  VARCHAR(20),
    codigo_autorizacion     VARCHAR(50),
    detalle_estado          VARCHAR(300),
    marca_tarjeta           VARCHAR(30),
    tipo_tarjeta            VARCHAR(30),
    bin_tarjeta             VARCHAR(10),
    ultimos_digitos         VARCHAR(4),
    titular_tarjeta         VARCHAR(150),
    monto_centavos          BIGINT DEFAULT 0,
    comision_centavos       BIGINT DEFAULT 0,
    monto_neto_centavos     BIGINT DEFAULT 0,
    cuotas                  INTEGER,
    device_id               VARCHAR(100),
    modelo_terminal         VARCHAR(60),
    url_recibo_digital      VARCHAR(500),
    payload_respuesta       BLOB SUB_TYPE TEXT,
    creado_en               TIMESTAMP,
    CONSTRAINT pk_ventas_transacciones_term PRIMARY KEY (transaccion_id)
);

-- ==================== Envases ====================

CREATE TABLE envases_prestamos (
    prestamo_id           VARCHAR(36) NOT NULL,
    negocio_id            VARCHAR(36),
    sucursal_id           VARCHAR(36),
    caja_id               VARCHAR(36),
    usuario_id            VARCHAR(36),
    folio_vale            VARCHAR(50),
    estado                VARCHAR(20),
    ticket_venta_id       VARCHAR(36),
    total_garantia        INTEGER DEFAULT 0,
    dias_vigencia         INTEGER DEFAULT 7,
    fecha_prestamo        TIMESTAMP,
    fecha_limite          TIMESTAMP,
    fecha_devolucion      TIMESTAMP,
    cajero_devolucion_id  VARCHAR(36),
    movimiento_caja_id    VARCHAR(36),
    observaciones         VARCHAR(500),
    creado_en             TIMESTAMP,
    modificado_en         TIMESTAMP,
    CONSTRAINT pk_envases_prestamos PRIMARY KEY (prestamo_id)
);

CREATE TABLE envases_prestamos_detalle (
    detalle_id                VARCHAR(36) NOT NULL,
    prestamo_id               VARCHAR(36),
    producto_envase_id        VARCHAR(36),
    producto_origen_id        VARCHAR(36),
    descripcion_snapshot      VARCHAR(200),
    cantidad_prestada         NUMERIC(18,4) DEFAULT 0,
    cantidad_devuelta         NUMERIC(18,4) DEFAULT 0,
    precio_garantia_unitario  INTEGER DEFAULT 0,
    subtotal_garantia         INTEGER DEFAULT 0,
    creado_en                 TIMESTAMP,
    CONSTRAINT pk_envases_prestamos_detalle PRIMARY KEY (detalle_id)
);

CREATE INDEX ix_envases_prestamos_det ON envases_prestamos_detalle (prestamo_id);

-- ==================== Facturacion ====================

CREATE TABLE facturacion_comprobantes (
    comprobante_id             VARCHAR(36) NOT NULL,
    negocio_id                 VARCHAR(36),
    ticket_id                  VARCHAR(36),
    cliente_id                 VARCHAR(36),
    tipo_comprobante           VARCHAR(2),
    rfc_emisor                 VARCHAR(20),
    razon_social_emisor        VARCHAR(300),
    regimen_fiscal_emisor      VARCHAR(5),
    lugar_expedicion           VARCHAR(10),
    rfc_receptor               VARCHAR(20),
    razon_social_receptor      VARCHAR(300),
    regimen_fiscal_receptor    VARCHAR(5),
    domicilio_fiscal_receptor  VARCHAR(10),
    uso_cfdi                   VARCHAR(5),
    forma_pago_sat             VARCHAR(3),
    metodo_pago_sat            VARCHAR(3),
    moneda                     VARCHAR(3),
    serie                      VARCHAR(25),
    folio                      INTEGER,
    uuid                       VARCHAR(36),
    subtotal_centavos          INTEGER DEFAULT 0,
    descuento_centavos         INTEGER DEFAULT 0,
    impuestos_centavos         INTEGER DEFAULT 0,
    total_centavos             INTEGER DEFAULT 0,
    estado                     VARCHAR(20),
    xml_timbrado               BLOB SUB_TYPE TEXT,
    sello_sat                  BLOB SUB_TYPE TEXT,
    sello_cfdi                 BLOB SUB_TYPE TEXT,
    cadena_original            BLOB SUB_TYPE TEXT,
    qr_cadena                  VARCHAR(500),
    error_mensaje              BLOB SUB_TYPE TEXT,
    creado_en                  TIMESTAMP,
    fecha_timbrado             TIMESTAMP,
    cancelado_en               TIMESTAMP,
    motivo_cancelacion         VARCHAR(100),
    CONSTRAINT pk_facturacion_comprobantes PRIMARY KEY (comprobante_id)
);

CREATE INDEX ix_facturacion_comp_ticket ON facturacion_comprobantes (ticket_id);

-- ==================== Servicios electronicos ====================

CREATE TABLE servicios_configuracion (
    config_id                       VARCHAR(36) NOT NULL,
    negocio_id                      VARCHAR(36),
    sucursal_id                     VARCHAR(36),
    proveedor                       VARCHAR(30),
    modo_pruebas                    SMALLINT DEFAULT 0,
    pais_codigo_iso                 VARCHAR(3),
    credenciales_json               BLOB SUB_TYPE TEXT,
    alerta_saldo_min_centavos       INTEGER DEFAULT 0,
    comision_recarga_centavos       INTEGER DEFAULT 0,
    tope_comision_recarga_centavos  INTEGER DEFAULT 0,
    comision_servicio_centavos      INTEGER DEFAULT 0,
    comision_pines_centavos         INTEGER DEFAULT 0,
    exigir_pin_cajero               SMALLINT DEFAULT 0,
    creado_en                       TIMESTAMP,
    modificado_en                   TIMESTAMP,
    CONSTRAINT pk_servicios_configuracion PRIMARY KEY (config_id)
);

CREATE TABLE servicios_catalogo (
    producto_id               VARCHAR(64) NOT NULL,
    negocio_id                VARCHAR(36),
    tipo_servicio             VARCHAR(20),
    modalidad_recarga         VARCHAR(20),
    operador                  VARCHAR(50),
    sku_proveedor             VARCHAR(50),
    nombre_mostrar            VARCHAR(150),
    monto_centavos            INTEGER DEFAULT 0,
    costo_proveedor_centavos  INTEGER DEFAULT 0,
    orden                     INTEGER DEFAULT 0,
    activo                    SMALLINT DEFAULT 1,
    actualizado_en            TIMESTAMP,
    CONSTRAINT pk_servicios_catalogo PRIMARY KEY (producto_id)
);

CREATE TABLE servicios_transacciones (
    transaccion_id            VARCHAR(36) NOT NULL,
    sucursal_id               VARCHAR(36),
    caja_id                   VARCHAR(36),
    turno_id                  VARCHAR(36),
    usuario_id                VARCHAR(36),
    tipo_servicio             VARCHAR(20),
    operador                  VARCHAR(50),
    sku_proveedor             VARCHAR(50),
    descripcion_producto      VARCHAR(200),
    referencia_destino        VARCHAR(60),
    monto_centavos            INTEGER DEFAULT 0,
    comision_tienda_centavos  INTEGER DEFAULT 0,
    total_cobrado_centavos    INTEGER DEFAULT 0,
    forma_pago                VARCHAR(30) DEFAULT 'efectivo' NOT NULL,
    proveedor                 VARCHAR(30),
    referencia_pago           VARCHAR(50),
    folio_interno             VARCHAR(50),
    folio_proveedor           VARCHAR(60),
    autorizacion_proveedor    VARCHAR(60),
    saldo_posterior_centavos  INTEGER,
    estado                    VARCHAR(20),
    codigo_respuesta          VARCHAR(20),
    mensaje_proveedor         VARCHAR(1000),
    creado_en                 TIMESTAMP,
    CONSTRAINT pk_servicios_transacciones PRIMARY KEY (transaccion_id)
);

CREATE INDEX ix_servicios_trans_fecha ON servicios_transacciones (sucursal_id, creado_en);

CREATE TABLE servicios_depositos (
    deposito_id         VARCHAR(36) NOT NULL,
    negocio_id          VARCHAR(36),
    sucursal_id         VARCHAR(36),
    usuario_id          VARCHAR(36),
    proveedor           VARCHAR(30),
    monto_centavos      INTEGER DEFAULT 0,
    banco               VARCHAR(60),
    tipo_pago           VARCHAR(30),
    folio_autorizacion  VARCHAR(60),
    folio_proveedor     VARCHAR(60),
    fecha_deposito      TIMESTAMP,
    estado              VARCHAR(20),
    mensaje_proveedor   VARCHAR(1000),
    creado_en           TIMESTAMP,
    actualizado_en      TIMESTAMP,
    CONSTRAINT pk_servicios_depositos PRIMARY KEY (deposito_id)
);

-- ==================== Asistencia (checador) ====================

CREATE TABLE asis_dispositivos (
    id                     VARCHAR(36) NOT NULL,
    nombre                 VARCHAR(100),
    ip                     VARCHAR(45),
    puerto                 INTEGER,
    password               VARCHAR(50),
    modelo                 VARCHAR(50),
    hora_entrada           VARCHAR(8),
    tolerancia_minutos     INTEGER DEFAULT 0,
    ultima_sincronizacion  TIMESTAMP,
    activo                 SMALLINT DEFAULT 1,
    creado_en              TIMESTAMP,
    CONSTRAINT pk_asis_dispositivos PRIMARY KEY (id)
);

CREATE TABLE asis_empleados_vinculos (
    id                VARCHAR(36) NOT NULL,
    empleado_id       VARCHAR(36),
    checador_user_id  BIGINT,
    creado_en         TIMESTAMP,
    CONSTRAINT pk_asis_empleados_vinculos PRIMARY KEY (id)
);

CREATE TABLE asis_marcajes (
    id                   VARCHAR(36) NOT NULL,
    dispositivo_id       VARCHAR(36),
    checador_user_id     BIGINT,
    empleado_id          VARCHAR(36),
    nombre_empleado      VARCHAR(150),
    ocurrido_en          TIMESTAMP,
    tipo_codigo          INTEGER,
    tipo_etiqueta        VARCHAR(30),
    verifica_codigo      INTEGER,
    metodo_verificacion  VARCHAR(30),
    abre_puerta          SMALLINT DEFAULT 0,
    codigo_trabajo       INTEGER,
    sincronizado_en      TIMESTAMP,
    CONSTRAINT pk_asis_marcajes PRIMARY KEY (id)
);

CREATE INDEX ix_asis_marcajes_checador ON asis_marcajes (checador_user_id, ocurrido_en);

-- ==================== Sincronizacion ====================

CREATE TABLE sync_pendientes (
    evento_id      VARCHAR(36) NOT NULL,
    tipo_evento    VARCHAR(60),
    entidad        VARCHAR(60),
    entidad_id     VARCHAR(64),
    payload        BLOB SUB_TYPE TEXT,
    destino        VARCHAR(20),
    intentos       INTEGER DEFAULT 0,
    max_intentos   INTEGER DEFAULT 5,
    estado         VARCHAR(20) DEFAULT 'pendiente',
    error_mensaje  BLOB SUB_TYPE TEXT,
    creado_en      TIMESTAMP,
    enviado_en     TIMESTAMP,
    CONSTRAINT pk_sync_pendientes PRIMARY KEY (evento_id)
);

CREATE INDEX ix_sync_pendientes_destino ON sync_pendientes (destino, estado);

-- ==================== Permisos (ConstantesPermisos.TodosLosPermisos) ====================
-- El codigo lee auth_permisos pero nunca la escribe. permiso_id es la misma clave, para que
-- sea igual en todas las bases (servidor y contingencia); modulo es el texto antes del punto.

INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('ventas.cobrar', 'ventas', 'ventas.cobrar', 'Cobrar ventas', 'Registrar y cobrar tickets en el punto de venta');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('ventas.cancelar_partida', 'ventas', 'ventas.cancelar_partida', 'Cancelar partidas', 'Quitar artículos del ticket en curso');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('ventas.cancelar_ticket', 'ventas', 'ventas.cancelar_ticket', 'Cancelar tickets', 'Cancelar tickets ya cobrados');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('ventas.aplicar_descuento', 'ventas', 'ventas.aplicar_descuento', 'Aplicar descuentos', 'Aplicar descuentos a partidas o al ticket');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('ventas.reimprimir_ticket', 'ventas', 'ventas.reimprimir_ticket', 'Reimprimir tickets', 'Volver a imprimir tickets del historial');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('ventas.ventas_espera', 'ventas', 'ventas.ventas_espera', 'Ventas en espera', 'Pausar y recuperar tickets en espera');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('ventas.devolucion', 'ventas', 'ventas.devolucion', 'Devoluciones de venta', 'Registrar devoluciones de mercancía y reembolsos');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('ventas.ver_historial', 'ventas', 'ventas.ver_historial', 'Ver historial de ventas', 'Consultar el historial de tickets');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('ventas.envases_devolucion', 'ventas', 'ventas.envases_devolucion', 'Devolución de envases', 'Recibir envases prestados y devolver la garantía');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('ventas.envases_generar_venta', 'ventas', 'ventas.envases_generar_venta', 'Cobrar envases no devueltos', 'Convertir en venta los envases que no se devolvieron');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('ventas.envases_configuracion', 'ventas', 'ventas.envases_configuracion', 'Configurar envases', 'Configurar el préstamo y cobro de envases');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('caja.abrir_turno', 'caja', 'caja.abrir_turno', 'Abrir turno', 'Abrir un turno de caja con fondo inicial');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('caja.cerrar_turno', 'caja', 'caja.cerrar_turno', 'Cerrar turno', 'Cerrar el turno de caja');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('caja.corte_x', 'caja', 'caja.corte_x', 'Corte X', 'Consultar el corte parcial del turno');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('caja.corte_z', 'caja', 'caja.corte_z', 'Corte Z', 'Realizar el corte final del turno');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('caja.corte_directo', 'caja', 'caja.corte_directo', 'Corte directo', 'Realizar el corte de caja de forma directa');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('caja.movimiento_efectivo', 'caja', 'caja.movimiento_efectivo', 'Entradas y salidas de efectivo', 'Registrar entradas y salidas de dinero en la caja');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('caja.abrir_cajon_manual', 'caja', 'caja.abrir_cajon_manual', 'Abrir cajón manualmente', 'Abrir el cajón de dinero sin una venta');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('caja.ver_saldo_esperado', 'caja', 'caja.ver_saldo_esperado', 'Ver saldo esperado', 'Ver el efectivo esperado al hacer el arqueo');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('caja.ver_historial_cortes', 'caja', 'caja.ver_historial_cortes', 'Ver historial de cortes', 'Consultar los cortes de caja anteriores');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('caja.rectificar_corte', 'caja', 'caja.rectificar_corte', 'Rectificar cortes', 'Corregir el efectivo declarado de un corte cerrado');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('inventario.ver_costos', 'inventario', 'inventario.ver_costos', 'Ver costos', 'Ver costos de compra y márgenes');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('inventario.ajuste_stock', 'inventario', 'inventario.ajuste_stock', 'Ajustar existencias', 'Registrar ajustes de inventario');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('inventario.recepcion_compras', 'inventario', 'inventario.recepcion_compras', 'Recibir compras', 'Dar entrada en inventario a la mercancía comprada');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('inventario.mermas', 'inventario', 'inventario.mermas', 'Registrar mermas', 'Dar de baja mercancía dañada o caducada');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('inventario.cambiar_sucursal', 'inventario', 'inventario.cambiar_sucursal', 'Inventario de otras sucursales', 'Consultar existencias de otras sucursales');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('compras.registrar', 'compras', 'compras.registrar', 'Registrar compras', 'Capturar compras a proveedores');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('compras.cancelar', 'compras', 'compras.cancelar', 'Cancelar compras', 'Cancelar compras registradas');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('compras.corregir_costos', 'compras', 'compras.corregir_costos', 'Corregir costos', 'Corregir los costos de compras registradas');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('compras.cambiar_sucursal', 'compras', 'compras.cambiar_sucursal', 'Compras de otras sucursales', 'Registrar y consultar compras de otras sucursales');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('traspasos.crear', 'traspasos', 'traspasos.crear', 'Crear traspasos', 'Enviar mercancía a otra sucursal');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('traspasos.recibir', 'traspasos', 'traspasos.recibir', 'Recibir traspasos', 'Recibir mercancía enviada por otra sucursal');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('traspasos.cancelar', 'traspasos', 'traspasos.cancelar', 'Cancelar traspasos', 'Cancelar traspasos en tránsito');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('catalogo.crear_producto', 'catalogo', 'catalogo.crear_producto', 'Crear productos', 'Dar de alta productos en el catálogo');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('catalogo.editar_producto', 'catalogo', 'catalogo.editar_producto', 'Editar productos', 'Modificar los datos de los productos');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('catalogo.modificar_precios', 'catalogo', 'catalogo.modificar_precios', 'Modificar precios', 'Cambiar precios de venta y listas de precios');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('catalogo.eliminar_producto', 'catalogo', 'catalogo.eliminar_producto', 'Eliminar productos', 'Dar de baja productos del catálogo');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('catalogo.cambiar_sucursal', 'catalogo', 'catalogo.cambiar_sucursal', 'Catálogo de otras sucursales', 'Ver existencias y datos de otras sucursales en el catálogo');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('promociones.administrar', 'promociones', 'promociones.administrar', 'Administrar promociones', 'Crear, editar y desactivar promociones');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('clientes.administrar', 'clientes', 'clientes.administrar', 'Administrar clientes', 'Crear y editar clientes');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('clientes.otorgar_credito', 'clientes', 'clientes.otorgar_credito', 'Otorgar crédito', 'Asignar límite y días de crédito a clientes');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('clientes.cobrar_abono', 'clientes', 'clientes.cobrar_abono', 'Cobrar abonos', 'Recibir abonos a la cuenta de crédito de clientes');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('reportes.cambiar_sucursal', 'reportes', 'reportes.cambiar_sucursal', 'Reportes de otras sucursales', 'Cambiar de sucursal en el tablero y los reportes');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('org.usuarios', 'org', 'org.usuarios', 'Usuarios', 'Administrar usuarios y sus accesos');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('org.roles', 'org', 'org.roles', 'Roles y permisos', 'Administrar roles y sus permisos');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('org.sucursales_cajas', 'org', 'org.sucursales_cajas', 'Sucursales y cajas', 'Administrar sucursales y cajas');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('org.reportes_financieros', 'org', 'org.reportes_financieros', 'Reportes financieros', 'Consultar reportes financieros del negocio');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('org.configuracion_fiscal', 'org', 'org.configuracion_fiscal', 'Configuración fiscal', 'Editar los datos fiscales del negocio');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('org.licencia', 'org', 'org.licencia', 'Licencia', 'Consultar y activar la licencia');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('config.impresoras', 'config', 'config.impresoras', 'Impresoras y periféricos', 'Configurar impresoras, báscula, cajón y lectores');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('config.diseno_tickets', 'config', 'config.diseno_tickets', 'Diseño de tickets', 'Editar el diseño del ticket impreso');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('config.diseno_cobro', 'config', 'config.diseno_cobro', 'Diseño de cobro', 'Editar el diseño de la pantalla de cobro');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('config.red_terminal', 'config', 'config.red_terminal', 'Red y terminal', 'Configurar la red, el rol de la estación y la terminal');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('config.respaldos', 'config', 'config.respaldos', 'Respaldos', 'Configurar respaldos y sincronización');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('auditoria.ver', 'auditoria', 'auditoria.ver', 'Ver auditoría', 'Consultar la bitácora de auditoría');
INSERT INTO auth_permisos (permiso_id, modulo, clave, nombre, descripcion) VALUES ('auditoria.seguridad', 'auditoria', 'auditoria.seguridad', 'Auditoría de seguridad', 'Consultar los eventos de seguridad');
