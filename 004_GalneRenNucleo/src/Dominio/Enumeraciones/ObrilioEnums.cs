// ==========================================================================
// ENUMERACIONES DE DOMINIO
// ==========================================================================

namespace GalneRen.Nucleo.Dominio.Enumeraciones
{
    /// <summary>
    /// Destino de un evento de sincronización.
    /// 🔒 NUNCA cambiar el valor numérico una vez en producción.
    /// </summary>
    public enum DestinoSync
    {
        /// <summary>
        /// Description holds a lowercase key for each member, separate from its name. The same
        /// pattern runs through this file.
        /// </summary>
        [System.ComponentModel.Description("nube")]
        Nube = 0,

        [System.ComponentModel.Description("servidor_lan")]
        ServidorLan = 1
    }

    // ==========================================================================
    // ESTADOS Y TIPOS DE EVENTOS
    // ==========================================================================

    /// <summary>
    /// Estado de un evento en la cola de sincronización.
    /// 🔒 NUNCA cambiar el valor numérico una vez en producción.
    /// </summary>
    public enum EstadoEventoSync
    {
        /// <summary>
        /// Since existing numbers are frozen, new states must be appended with unused numbers.
        /// Pendiente, as zero, is the default.
        /// </summary>
        [System.ComponentModel.Description("pendiente")]
        Pendiente = 0,

        [System.ComponentModel.Description("enviado")]
        Enviado = 1,

        [System.ComponentModel.Description("completado")]
        Completado = 2,

        [System.ComponentModel.Description("fallido")]
        Fallido = 3
    }

    /// <summary>
    /// Motor de base de datos soportado por GalneRen.
    /// 🔒 NUNCA cambiar el valor numérico una vez en producción.
    /// </summary>
    public enum TipoMotorBd
    {
        /// <summary>
        /// Firebird is 1, so the default value 0 names no member and marks an unset engine.
        /// </summary>
        [System.ComponentModel.Description("firebird")]
        Firebird = 1,

        [System.ComponentModel.Description("postgresql")]
        PostgreSql = 2,

        [System.ComponentModel.Description("sqlserver")]
        SqlServer = 3
    }

    // ==========================================================================
    // ROLES Y PUNTO DE VENTA
    // ==========================================================================

    /// <summary>
    /// Rol del usuario dentro del POS.
    /// 🔒 NUNCA cambiar el valor numérico una vez en producción.
    /// </summary>
    public enum RolUsuario
    {
        /// <summary>
        /// Superadmin is zero, so an uninitialised role value equals Superadmin, not Cajero. Set
        /// roles explicitly.
        /// </summary>
        [System.ComponentModel.Description("superadmin")]
        Superadmin = 0,

        [System.ComponentModel.Description("admin")]
        Admin = 1,

        [System.ComponentModel.Description("cajero")]
        Cajero = 2,

        [System.ComponentModel.Description("inventarista")]
        Inventarista = 3
    }

    /// <summary>
    /// Estado operativo de los turnos de caja y ventas.
    /// 🔒 NUNCA cambiar el valor numérico una vez en producción.
    /// </summary>
    public enum EstadoTurno
    {
        /// <summary>
        /// Abierto is zero, so a default shift state reads as open.
        /// </summary>
        [System.ComponentModel.Description("abierto")]
        Abierto = 0,

        [System.ComponentModel.Description("cerrado")]
        Cerrado = 1
    }

    /// <summary>
    /// EnTransito is zero, so a transfer with no state set reads as in transit.
    /// </summary>
    public enum EstadoTraspaso
    {
        [System.ComponentModel.Description("en_transito")]
        EnTransito = 0,

        [System.ComponentModel.Description("completado")]
        Completado = 1,

        [System.ComponentModel.Description("cancelado")]
        Cancelado = 2
    }

    public enum EstadoComprobanteFiscal
    {
        /// <summary>
        /// Error is a state of its own, apart from Cancelada. Pendiente, as zero, is the default.
        /// </summary>
        [System.ComponentModel.Description("pendiente")]
        Pendiente = 0,

        [System.ComponentModel.Description("timbrada")]
        Timbrada = 1,

        [System.ComponentModel.Description("cancelada")]
        Cancelada = 2,

        [System.ComponentModel.Description("error")]
        Error = 3
    }

    public enum CalidadHuella
    {
        /// <summary>
        /// Values rise with quality, so a check for at least Buena accepts Buena and Excelente and
        /// rejects Insuficiente.
        /// </summary>
        [System.ComponentModel.Description("insuficiente")]
        Insuficiente = 0,

        [System.ComponentModel.Description("buena")]
        Buena = 1,

        [System.ComponentModel.Description("excelente")]
        Excelente = 2
    }

    public enum EstadoHardwareLector
    {
        [System.ComponentModel.Description("desconectado")]
        Desconectado = 0,

        [System.ComponentModel.Description("listo")]
        Listo = 1,

        [System.ComponentModel.Description("capturando")]
        Capturando = 2,

        [System.ComponentModel.Description("dedo_colocado")]
        DedoColocado = 3,

        [System.ComponentModel.Description("dedo_retirado")]
        DedoRetirado = 4,

        [System.ComponentModel.Description("driver_no_instalado")]
        DriverNoInstalado = 5
    }

    /// <summary>
    /// Estado de la conexión de la red con el servidor principal.
    /// 🔒 NUNCA cambiar el valor numérico una vez en producción.
    /// </summary>
    public enum EstadoConexionServidor
    {
        /// <summary>
        /// Starts at 1, so zero names no member. Description here is display text, not a lowercase
        /// key.
        /// </summary>
        [System.ComponentModel.Description("En Línea")]
        EnLinea = 1,

        [System.ComponentModel.Description("Modo Offline (Firebird Local)")]
        Desconectado = 2,

        [System.ComponentModel.Description("Sincronizando")]
        Sincronizando = 3
    }

    // ==========================================================================
    // INVENTARIO Y PRODUCTOS
    // ==========================================================================

    /// <summary>
    /// Sentido de afectación del stock del producto.
    /// 🔒 NUNCA cambiar el valor numérico una vez en producción.
    /// </summary>
    public enum SentidoMovimientoInventario
    {
        /// <summary>
        /// Entrada and Salida reuse the numbers 0 and 1 from TipoMovimientoInventario. The types
        /// are still distinct and need an explicit mapping.
        /// </summary>
        [System.ComponentModel.Description("entrada")]
        Entrada = 0,

        [System.ComponentModel.Description("salida")]
        Salida = 1,

        [System.ComponentModel.Description("ninguno")]
        Ninguno = 2
    }

    /// <summary>
    /// Razón comercial de un movimiento en el Kardex.
    /// 🔒 NUNCA cambiar el valor numérico una vez en producción.
    /// </summary>
    public enum TipoMovimientoInventario
    {
        [System.ComponentModel.Description("entrada")]
        Entrada = 0,

        [System.ComponentModel.Description("salida")]
        Salida = 1,

        [System.ComponentModel.Description("venta")]
        Venta = 2,

        [System.ComponentModel.Description("cancelacion_venta")]
        CancelacionVenta = 3,

        [System.ComponentModel.Description("devolucion")]
        Devolucion = 4,

        [System.ComponentModel.Description("devolucion_envase")]
        DevolucionEnvase = 5,

        [System.ComponentModel.Description("ajuste")]
        Ajuste = 6,

        [System.ComponentModel.Description("merma")]
        Merma = 7,

        [System.ComponentModel.Description("traspaso_salida")]
        TraspasoSalida = 8,

        [System.ComponentModel.Description("traspaso_entrada")]
        TraspasoEntrada = 9,

        [System.ComponentModel.Description("traspaso_cancelacion")]
        TraspasoCancelacion = 10
    }

    /// <summary>
    /// Tamaños de etiquetas de código de barras.
    /// </summary>
    public enum TamanoEtiqueta
    {
        Estandar50x25 = 0,
        Estandar50x30 = 1,
        Gondola58x40 = 2,
        RolloTicket58 = 3,
        RolloTicket80 = 4,
        HojaCarta30 = 5,
        HojaCarta24 = 6
    }

    // ==========================================================================
    // PUNTO DE VENTA Y TESORERÍA
    // ==========================================================================

    /// <summary>
    /// Forma de pago validada en venta y tesorería.
    /// 🔒 NUNCA cambiar el valor numérico una vez en producción.
    /// </summary>
    public enum FormaPago
    {
        /// <summary>
        /// Tarjeta coexists with TarjetaDebito and TarjetaCredito, so a check for card payment must
        /// consider all three.
        /// </summary>
        [System.ComponentModel.Description("efectivo")]
        Efectivo = 0,

        [System.ComponentModel.Description("tarjeta")]
        Tarjeta = 1,

        [System.ComponentModel.Description("tarjeta_debito")]
        TarjetaDebito = 2,

        [System.ComponentModel.Description("tarjeta_credito")]
        TarjetaCredito = 3,

        [System.ComponentModel.Description("transferencia")]
        Transferencia = 4,

        [System.ComponentModel.Description("vales")]
        Vales = 5,

        [System.ComponentModel.Description("credito")]
        Credito = 6
    }

    /// <summary>
    /// Estado operativo de los tickets de venta, apartados o ventas en pausa.
    /// 🔒 NUNCA cambiar el valor numérico una vez en producción.
    /// </summary>
    public enum EstadoTicket
    {
        /// <summary>
        /// Abierto is zero. Devuelto and DevolucionParcial are separate members, so a full return
        /// and a partial one never share a value.
        /// </summary>
        [System.ComponentModel.Description("abierto")]
        Abierto = 0,

        [System.ComponentModel.Description("cobrado")]
        Cobrado = 1,

        [System.ComponentModel.Description("cancelado")]
        Cancelado = 2,

        [System.ComponentModel.Description("devuelto")]
        Devuelto = 3,

        [System.ComponentModel.Description("devolucion_parcial")]
        DevolucionParcial = 4,

        [System.ComponentModel.Description("anulado")]
        Anulado = 5
    }

    public enum TipoMovimientoCaja
    {
        /// <summary>
        /// DevolucionEnvase is 3 here but 5 in TipoMovimientoInventario, so never convert between
        /// the two by number.
        /// </summary>
        [System.ComponentModel.Description("entrada")]
        Entrada = 0,

        [System.ComponentModel.Description("salida")]
        Salida = 1,

        [System.ComponentModel.Description("retiro_seguridad")]
        RetiroSeguridad = 2,

        [System.ComponentModel.Description("devolucion_envase")]
        DevolucionEnvase = 3
    }

    public enum TipoCorte
    {
        /// <summary>
        /// Parcial is zero and therefore the default cut type.
        /// </summary>
        [System.ComponentModel.Description("parcial")]
        Parcial = 0,

        [System.ComponentModel.Description("final")]
        Final = 1
    }

    public enum TipoMovimientoCuentaCliente
    {
        /// <summary>
        /// Cargo is zero and therefore the default account movement.
        /// </summary>
        [System.ComponentModel.Description("cargo")]
        Cargo = 0,

        [System.ComponentModel.Description("abono")]
        Abono = 1
    }

    /// <summary>
    /// Modo de comportamiento del POS ante solicitudes de venta de productos marcados sin existencias validadas.
    /// 🔒 NUNCA cambiar el valor numérico una vez en producción.
    /// </summary>
    public enum ModoVentaSinStock
    {
        /// <summary>
        /// SegunGeneral is zero, so a product with no explicit choice takes this value.
        /// </summary>
        [System.ComponentModel.Description("segun_general")]
        SegunGeneral = 0,

        [System.ComponentModel.Description("no_permitir")]
        NoPermitir = 1,

        [System.ComponentModel.Description("permitir")]
        Permitir = 2
    }

    /// <summary>
    /// Origen/causa de un precio aplicado en procesos comerciales.
    /// 🔒 NUNCA cambiar el valor numérico una vez en producción.
    /// </summary>
    public enum TipoPrecioVenta
    {
        /// <summary>
        /// Starts at 1, so zero names no member. OrigenPrecioResuelto has a different set and
        /// numbering, so map between them by name, not number.
        /// </summary>
        [System.ComponentModel.Description("lista")]
        Lista = 1,

        [System.ComponentModel.Description("mayoreo")]
        Mayoreo = 2,

        [System.ComponentModel.Description("oferta")]
        Oferta = 3,

        [System.ComponentModel.Description("promocion")]
        Promocion = 4,

        [System.ComponentModel.Description("manual")]
        Manual = 5
    }

    public enum MetodoCalculoMargen
    {
        /// <summary>
        /// Both members start at 1. For cost 80 and price 100, the margin is 25% over cost but 20%
        /// over sale.
        /// </summary>
        [System.ComponentModel.Description("sobre_costo")]
        SobreCosto = 1,

        [System.ComponentModel.Description("sobre_venta")]
        SobreVenta = 2
    }

    public enum EstadoPromocion
    {
        [System.ComponentModel.Description("inactiva")]
        Inactiva = 0,

        [System.ComponentModel.Description("programada")]
        Programada = 1,

        [System.ComponentModel.Description("vigente")]
        Vigente = 2,

        [System.ComponentModel.Description("vencida")]
        Vencida = 3
    }

    public enum EstadoPrestamoEnvase
    {
        /// <summary>
        /// Pendiente is zero and therefore the default loan state.
        /// </summary>
        [System.ComponentModel.Description("pendiente")]
        Pendiente = 0,

        [System.ComponentModel.Description("devuelto")]
        Devuelto = 1,

        [System.ComponentModel.Description("vendido")]
        Vendido = 2,

        [System.ComponentModel.Description("cancelado")]
        Cancelado = 3,

        [System.ComponentModel.Description("vencido")]
        Vencido = 4
    }

    /// <summary>
    /// Ciclo de vida de una orden de compra a proveedor.
    /// 🔒 NUNCA cambiar el valor numérico una vez en producción.
    /// </summary>
    public enum EstadoOrdenCompra
    {
        /// <summary>
        /// Borrador is zero, so an order reads as a draft until its state is set.
        /// </summary>
        [System.ComponentModel.Description("borrador")]
        Borrador = 0,

        [System.ComponentModel.Description("completada")]
        Completada = 1,

        [System.ComponentModel.Description("cancelada")]
        Cancelada = 2
    }

    /// <summary>
    /// Estado de una transacción de recarga electrónica o servicio.
    /// 🔒 NUNCA cambiar el valor numérico una vez en producción.
    /// </summary>
    public enum EstadoTransaccionServicio
    {
        /// <summary>
        /// Pendiente is zero and therefore the default.
        /// </summary>
        [System.ComponentModel.Description("pendiente")]
        Pendiente = 0,

        [System.ComponentModel.Description("exitosa")]
        Exitosa = 1,

        [System.ComponentModel.Description("fallida")]
        Fallida = 2,

        [System.ComponentModel.Description("cancelada")]
        Cancelada = 3
    }

    /// <summary>
    /// Starts at 1, so zero names no provider. Simulador is a selectable member alongside Taecel.
    /// </summary>
    public enum ProveedorServiciosElectronicos
    {
        [System.ComponentModel.Description("simulador")]
        Simulador = 1,

        [System.ComponentModel.Description("taecel")]
        Taecel = 2
    }
}
