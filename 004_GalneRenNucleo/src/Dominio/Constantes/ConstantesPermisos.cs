using System.Collections.Generic;
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Dominio.Constantes;

/// <summary>
/// Catálogo estático de permisos operativos del POS (claves en español, sin diccionarios de traducción).
/// </summary>
public static class ConstantesPermisos
{
    // ── Ventas y POS ──
    public const string VentasCobrar = "ventas.cobrar";
    /// <summary>
    /// Not in the cashier or warehouse default lists, so by default only Superadmin and Admin hold
    /// it; the same goes for cancelling a whole ticket.
    /// </summary>
    public const string VentasCancelarPartida = "ventas.cancelar_partida";
    public const string VentasCancelarTicket = "ventas.cancelar_ticket";
    public const string VentasAplicarDescuento = "ventas.aplicar_descuento";
    public const string VentasReimprimirTicket = "ventas.reimprimir_ticket";
    public const string VentasEnEspera = "ventas.ventas_espera";
    /// <summary>
    /// The general return key is outside the cashier defaults, while the container-return key below
    /// is inside them, so a cashier can take back containers but not process a sale return.
    /// </summary>
    public const string VentasDevolucion = "ventas.devolucion";
    public const string VentasVerHistorial = "ventas.ver_historial";
    public const string VentasEnvasesDevolucion = "ventas.envases_devolucion";
    public const string VentasEnvasesGenerarVenta = "ventas.envases_generar_venta";
    public const string VentasEnvasesConfiguracion = "ventas.envases_configuracion";

    // ── Caja y Finanzas ──
    public const string CajaAbrirTurno = "caja.abrir_turno";
    /// <summary>
    /// The cashier defaults include both opening and closing a shift, but none of the X, Z or
    /// direct cut keys below.
    /// </summary>
    public const string CajaCerrarTurno = "caja.cerrar_turno";
    public const string CajaCorteX = "caja.corte_x";
    public const string CajaCorteZ = "caja.corte_z";
    public const string CajaCorteDirecto = "caja.corte_directo";
    public const string CajaMovimientoEfectivo = "caja.movimiento_efectivo";
    public const string CajaAbrirCajonManual = "caja.abrir_cajon_manual";
    public const string CajaVerSaldoEsperado = "caja.ver_saldo_esperado";
    /// <summary>Alias del permiso «ver saldo esperado» (corte a ciegas / arqueo).</summary>
    public const string CajaCorteCiegas = CajaVerSaldoEsperado;
    public const string CajaVerHistorialCortes = "caja.ver_historial_cortes";
    public const string CajaRectificarCorte = "caja.rectificar_corte";

    // ── Inventario y Almacén ──
    public const string InventarioVerCostos = "inventario.ver_costos";
    /// <summary>
    /// The stored value is "inventario.ajuste_stock", which differs from the member name; the role
    /// lists hold the string value, so changing the text changes the key they grant.
    /// </summary>
    public const string InventarioAjustes = "inventario.ajuste_stock";
    public const string InventarioRecepcionCompras = "inventario.recepcion_compras";
    /// <summary>
    /// The warehouse defaults carry every inventory key, including cost viewing; the cashier
    /// defaults carry none of them.
    /// </summary>
    public const string InventarioMermas = "inventario.mermas";
    /// <summary>Ver existencias de otras sucursales (dropdown / sombra).</summary>
    public const string InventarioCambiarSucursal = "inventario.cambiar_sucursal";

    // ── Compras ──
    public const string ComprasRegistrar = "compras.registrar";
    public const string ComprasCancelar = "compras.cancelar";
    public const string ComprasCorregirCostos = "compras.corregir_costos";
    public const string ComprasCambiarSucursal = "compras.cambiar_sucursal";

    // ── Traspasos ──
    public const string TraspasosCrear = "traspasos.crear";
    /// <summary>
    /// All three transfer keys are in the warehouse defaults; a cashier has none by default.
    /// </summary>
    public const string TraspasosRecibir = "traspasos.recibir";
    public const string TraspasosCancelar = "traspasos.cancelar";

    // ── Catálogo y Precios ──
    public const string CatalogoCrearProducto = "catalogo.crear_producto";
    public const string CatalogoEditarProducto = "catalogo.editar_producto";
    /// <summary>
    /// Price changes come by default with the warehouse and admin roles, not with the cashier role.
    /// </summary>
    public const string CatalogoModificarPrecios = "catalogo.modificar_precios";
    public const string CatalogoEliminarProducto = "catalogo.eliminar_producto";
    /// <summary>Ver stock y datos de otras sucursales en el catálogo (filtro + sombra).</summary>
    public const string CatalogoCambiarSucursal = "catalogo.cambiar_sucursal";

    // ── Promociones, Clientes y Fidelidad ──
    public const string PromocionesAdministrar = "promociones.administrar";
    /// <summary>
    /// Of the client keys, only the payment key below is in the cashier defaults; administering
    /// clients and granting credit come by default only with Superadmin and Admin.
    /// </summary>
    public const string ClientesAdministrar = "clientes.administrar";
    public const string ClientesOtorgarCredito = "clientes.otorgar_credito";
    /// <summary>
    /// This is the one client permission a cashier gets by default, next to the sales and cash
    /// keys.
    /// </summary>
    public const string ClientesCobrarAbono = "clientes.cobrar_abono";

    // ── Reportes BI ──
    /// <summary>Cambiar sucursal en dashboard y reportes gráficos.</summary>
    public const string ReportesCambiarSucursal = "reportes.cambiar_sucursal";

    // ── Organización y Configuración ──
    public const string OrganizacionUsuarios = "org.usuarios";
    /// <summary>
    /// Keys under "org." use a shorter prefix than the section heading, and settings keys use
    /// "config."; match these strings exactly.
    /// </summary>
    public const string OrganizacionRoles = "org.roles";
    public const string OrganizacionSucursalesCajas = "org.sucursales_cajas";
    public const string OrganizacionReportesFinancieros = "org.reportes_financieros";
    public const string OrganizacionConfiguracionFiscal = "org.configuracion_fiscal";
    public const string OrganizacionLicencia = "org.licencia";
    public const string ConfiguracionImpresoras = "config.impresoras";
    public const string ConfiguracionDisenoTickets = "config.diseno_tickets";
    public const string ConfiguracionDisenoCobro = "config.diseno_cobro";
    public const string ConfiguracionRedTerminal = "config.red_terminal";
    public const string ConfiguracionRespaldos = "config.respaldos";
    public const string AuditoriaVer = "auditoria.ver";
    public const string AuditoriaSeguridad = "auditoria.seguridad";

    /// <summary>Permisos completos para <see cref="RolUsuario.Administrador"/> / Super Admin.</summary>
    public static IReadOnlyList<string> ObtenerPermisosPredeterminadosPorRol(RolUsuario rol) =>
        rol switch
        {
            RolUsuario.Superadmin or RolUsuario.Admin => TodosLosPermisos,
            RolUsuario.Inventarista => PermisosPredeterminadosInventarista,
            _ => PermisosPredeterminadosCajero
        };

    /// <summary>Todos los permisos del sistema (administradores y nuevos roles tipo jefe de almacén).</summary>
    public static IReadOnlyList<string> TodosLosPermisos { get; } =
    [
        VentasCobrar, VentasCancelarPartida, VentasCancelarTicket, VentasAplicarDescuento,
        VentasReimprimirTicket, VentasEnEspera, VentasDevolucion, VentasVerHistorial,
        VentasEnvasesDevolucion, VentasEnvasesGenerarVenta, VentasEnvasesConfiguracion,
        CajaAbrirTurno, CajaCerrarTurno, CajaCorteX, CajaCorteZ, CajaCorteDirecto,
        CajaMovimientoEfectivo, CajaAbrirCajonManual, CajaVerSaldoEsperado,
        CajaVerHistorialCortes, CajaRectificarCorte,
        InventarioVerCostos, InventarioAjustes, InventarioRecepcionCompras,
        InventarioMermas, InventarioCambiarSucursal,
        ComprasRegistrar, ComprasCancelar, ComprasCorregirCostos, ComprasCambiarSucursal,
        TraspasosCrear, TraspasosRecibir, TraspasosCancelar,
        CatalogoCrearProducto, CatalogoEditarProducto, CatalogoModificarPrecios,
        CatalogoEliminarProducto, CatalogoCambiarSucursal,
        PromocionesAdministrar, ClientesAdministrar,
        ClientesOtorgarCredito, ClientesCobrarAbono, ReportesCambiarSucursal,
        OrganizacionUsuarios, OrganizacionRoles, OrganizacionSucursalesCajas,
        OrganizacionReportesFinancieros, OrganizacionConfiguracionFiscal, OrganizacionLicencia,
        ConfiguracionImpresoras, ConfiguracionDisenoTickets, ConfiguracionDisenoCobro,
        ConfiguracionRedTerminal, ConfiguracionRespaldos,
        AuditoriaVer, AuditoriaSeguridad
    ];

    /// <summary>Cajero/mostrador: ventas y caja; sin costos de compra ni precios en frío.</summary>
    public static IReadOnlyList<string> PermisosPredeterminadosCajero { get; } =
    [
        VentasCobrar, VentasAplicarDescuento, VentasReimprimirTicket,
        VentasEnEspera, VentasVerHistorial, VentasEnvasesDevolucion,
        CajaAbrirTurno, CajaCerrarTurno, CajaMovimientoEfectivo, CajaAbrirCajonManual,
        ClientesCobrarAbono
    ];

    /// <summary>Jefe de almacén: existencias por sucursal, recepciones, traspasos y catálogo físico.</summary>
    public static IReadOnlyList<string> PermisosPredeterminadosInventarista { get; } =
    [
        InventarioVerCostos, InventarioAjustes, InventarioRecepcionCompras,
        InventarioMermas, InventarioCambiarSucursal,
        ComprasRegistrar, ComprasCancelar, ComprasCorregirCostos, ComprasCambiarSucursal,
        TraspasosCrear, TraspasosRecibir, TraspasosCancelar,
        CatalogoCrearProducto, CatalogoEditarProducto, CatalogoModificarPrecios,
        CatalogoEliminarProducto, CatalogoCambiarSucursal
    ];
}
