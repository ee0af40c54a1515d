/*
 * Constant strings for the container-loan voucher service: error codes, the voucher folio prefix,
 * Guid and date formats, loan states and fallbacks, audit table and event names, and user
 * messages. Most audit and message members are sentence fragments that a caller joins with values
 * such as folios, counts, amounts and dates. Spacing varies: a few fragments carry their own
 * leading or trailing space or punctuation, and most carry none. Codes that already exist in
 * CodigosError are aliased rather than repeated, so both names always hold the same value.
 */
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Recursos;

/// <summary>
/// Textos, formatos y códigos de ServicioEnvases. Los códigos de error se toman de
/// <see cref="CodigosError"/> donde ya existen.
/// </summary>
public static class CadenasTexto
{
    // Códigos de error
    public const string CodigoError_ParametrosInvalidos = CodigosError.DatosInvalidos;
    public const string CodigoError_ErrorInterno = CodigosError.ErrorInterno;
    public const string CodigoError_OperacionInvalida = CodigosError.OperacionNoPermitida;
    public const string CodigoError_RecursoNoEncontrado = CodigosError.RegistroNoEncontrado;
    /// <summary>
    /// The only code in this group with its own literal; the other four equal CodigosError
    /// constants.
    /// </summary>
    public const string CodigoError_ConcurrenciaInventario = "CONCURRENCIA_INVENTARIO";

    // Folios, formatos y valores
    public const string Folio_PrefijoVale = "VAL";
    /// <summary>
    /// Guid.ToString("N") yields 32 hexadecimal digits without hyphens.
    /// </summary>
    public const string Formato_GuidN = "N";
    /// <summary>
    /// In .NET custom date formats, dd and MM are the two-digit day and month, yyyy is the
    /// four-digit year, HH is a 24-hour hour, mm is minutes and ss is seconds. The "/" and ":"
    /// characters are replaced by the formatting culture's date and time separators, so the output
    /// can show other separators unless the invariant culture or a matching culture is passed.
    /// </summary>
    public const string Formato_FechaFull = "dd/MM/yyyy HH:mm:ss";
    public const string Formato_FechaHoraCorta = "dd/MM/yyyy HH:mm";
    public const string FormatoFechaTickets = "dd/MM/yyyy";
    /// <summary>
    /// True is written as the single character "1", not "True"; an ordinal comparison with "true"
    /// or "True" does not match.
    /// </summary>
    public const string Texto_BooleanoVerdadero = "1";

    // Estados y respaldos
    public const string EstadoPrestamo_Vendido = "VENDIDO";
    /// <summary>
    /// Casing is part of each value. VENDIDO and DESCONOCIDA are uppercase while these three are
    /// lowercase, and ordinal comparisons tell them apart.
    /// </summary>
    public const string EstadoPrestamo_Habilitada = "habilitada";
    public const string EstadoPrestamo_Deshabilitada = "deshabilitada";
    public const string EstadoPrestamo_Desconocida = "desconocida";
    public const string Fallback_DesconocidaMayus = "DESCONOCIDA";
    public const string Fallback_FechaDesconocida = "fecha desconocida";
    public const string Fallback_ClienteGenericoVale = "Público General";

    // Auditoría
    public const string TablaEntidadVentasEnvase_PrestamosEnvase = "envases_prestamos";
    /// <summary>
    /// Both constants hold the same table name, so either name gives the same string.
    /// </summary>
    public const string TablaEntidadVentasEnvase_PrestamosEnvases = "envases_prestamos";
    public const string TablaEntidadAuditoria_Envases = "envases";
    public const string EventoAudit_VentasEnvase = "ventas_envase";
    public const string EventoAudit_ConfigurarParametros = "cambio_configuracion";
    /// <summary>
    /// These fragments have no leading or trailing spaces, so a caller must insert spaces between
    /// them and the values it joins. RegistroEnvase_VigenteHasta opens a parenthesis, as do
    /// RegistroEnvase_VendidoPorValor and the two "(estado:" texts below. Mensajes_ParenVa, a lone
    /// ")", can close them.
    /// </summary>
    public const string RegistroEnvase_FolioVale = "Vale de envase";
    public const string RegistroEnvase_RegistradoPor = "registrado con";
    public const string RegistroEnvase_PorValorDe = "partida(s) por un valor de";
    public const string RegistroEnvase_VigenteHasta = "(vigente hasta";
    public const string RegistroEnvase_DevolucionVale = "Devolución del vale";
    public const string RegistroEnvase_ProcesadaCobrando = "procesada, reembolsando";
    public const string RegistroEnvase_En = "por";
    public const string RegistroEnvase_EnvasesReturnablesTurno = "envases retornables en la caja";
    public const string RegistroEnvase_LiquidacionVale = "Liquidación del vale";
    public const string RegistroEnvase_VendidoPorValor = "como venta definitiva (importe";
    public const string AuditConfigurar_VigenciaEnvases = "Vigencia de los vales de envase configurada en";
    public const string AuditConfigurar_Dias = "días.";
    public const string AuditConfigurar_VentaAutomatica = "Venta automática de vales de envase configurada (estado:";
    public const string AuditConfigurar_LiquidacionExpirados = "Liquidación automática de vales vencidos configurada (estado:";
    public const string AuditLiquidacionAutomatica_LiquidadosMasivamente = "Liquidación automática:";
    public const string AuditLiquidacionAutomatica_FueraValoresVencidos = "vale(s) vencido(s) pasaron a venta definitiva.";

    // Mensajes
    public const string Mensajes_ParenVa = ")";
    public const string Mensajes_DatosIncompletosPrestamo = "Los datos del préstamo de envases están incompletos.";
    public const string Mensajes_DatosIncompletosDevolucion = "Indique el folio del vale o el identificador del préstamo a devolver.";
    public const string Mensajes_NegocioIdRequerido = "El identificador del negocio es obligatorio.";
    public const string Mensajes_SucursalIdRequerido = "El identificador de la sucursal es obligatorio.";
    public const string Mensajes_SucursalRequerida = "Indique la sucursal donde se recibe la devolución.";
    public const string Mensajes_TurnoRequerido = "Se requiere una caja con turno para registrar el préstamo.";
    public const string Mensajes_PartidasRequeridas = "El préstamo debe incluir al menos un envase.";
    public const string Mensajes_PartidasValidasRequeridas = "El préstamo debe incluir al menos un envase con cantidad mayor a cero.";
    public const string Mensajes_PrestamoIdRequerido = "El identificador del préstamo es obligatorio.";
    public const string Mensajes_PrestamoNoEncontrado = "No se encontró el préstamo de envases.";
    public const string Mensajes_FolioValeRequerido = "Indique el folio del vale a consultar.";
    public const string Mensajes_FolioValeNoEncontrado = "No se encontró ningún vale de envase con folio";
    /// <summary>
    /// Starts with a period and has no leading space, so it goes right after whatever value
    /// precedes it.
    /// </summary>
    public const string Mensajes_RevisarFolioSucursal = ". Revise el folio y la sucursal.";
    public const string Mensajes_DevolucionYaFue = "Este vale ya fue devuelto el";
    public const string Mensajes_ValeVendidoNoRecibe = "El vale ya se registró como venta definitiva y no admite devolución.";
    public const string Mensajes_ValeCanceladoNoRecibe = "El vale está cancelado y no admite devolución.";
    public const string Mensajes_CajaNoAbierta = "La caja no tiene un turno abierto para entregar el reembolso.";
    /// <summary>
    /// Ends with "(vale " including the space, ready for a folio; Mensajes_ParenVa can close the
    /// parenthesis.
    /// </summary>
    public const string Mensajes_ReembolsoGarantiaEnvases = "Reembolso de garantía de envases (vale ";
    public const string Mensajes_PrestamoExito = "Préstamo registrado con el vale";
    public const string Mensajes_PrestamoExitoRastreo = "para su seguimiento.";
    public const string Mensajes_DevolucionExito = "Devolución registrada. Se reembolsaron";
    public const string Mensajes_DevolucionExitoCaja = "desde la caja.";
    public const string Mensajes_ConsultaExito = "Consulta realizada con éxito.";
    public const string Mensajes_PrestamoNoPendientePrefijo = "Solo los vales pendientes pueden venderse. Estado actual:";
    public const string Mensajes_PrestamoNoPendienteSufijo = ".";
    public const string Mensajes_ErrorMarcarVendido = "No se pudo registrar el vale como venta definitiva.";
    public const string Mensajes_PrestamoVendidoExitoPrefijo = "El vale";
    /// <summary>
    /// Unlike its prefix, this suffix begins with a space, so a folio joined between them needs a
    /// space inserted only after the prefix.
    /// </summary>
    public const string Mensajes_PrestamoVendidoExitoSufijo = " se registró como venta definitiva.";
    /// <summary>
    /// The text states the accepted range of 1 to 365 days, so changing that range means changing
    /// this message as well.
    /// </summary>
    public const string Mensajes_DiasVigenciaInvalidos = "Los días de vigencia deben estar entre 1 y 365.";
    public const string Mensajes_DiasVigenciaGuardadoExito = "Vigencia de los vales guardada.";
    public const string Mensajes_VentaAutomaticaGuardada = "Venta automática de vales guardada.";
    public const string Mensajes_LiquidacionAutomaticaGuardada = "Liquidación automática de vales vencidos guardada.";
    public const string Mensajes_LiquidacionAutomaticaExito = "Liquidación completada:";
    public const string Mensajes_FueronIncorporadosVendidos = "vale(s) vencido(s) se registraron como vendidos.";
    /// <summary>
    /// These prefixes end with a colon and no space, unlike the AppTextos error prefixes, so a
    /// space is needed before any appended detail.
    /// </summary>
    public const string Mensajes_ErrorInternoRegistroPrestamo = "Error interno al registrar el préstamo:";
    public const string Mensajes_ErrorInternoDevolucion = "Error interno al procesar la devolución:";
    public const string Mensajes_ErrorInternoConsulta = "Error interno al consultar el vale:";
    public const string Mensajes_ErrorInternoListarVales = "Error interno al listar los vales:";
    public const string Mensajes_ErrorInternoResumenStock = "Error interno al obtener el resumen de envases:";
    public const string Mensajes_ErrorInternoVender = "Error interno al registrar la venta definitiva:";
    public const string Mensajes_ErrorInternoGuardarVigencia = "Error interno al guardar la vigencia:";
    public const string Mensajes_ErrorInternoGuardarCobro = "Error interno al guardar la venta automática:";
    public const string Mensajes_ErrorInternoGuardarLiquidacion = "Error interno al guardar la liquidación automática:";
    public const string Mensajes_ErrorInternoLiquidarAutomaticos = "Error interno al liquidar los vales vencidos:";
}
