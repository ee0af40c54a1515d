/*
 * Gathers the error codes, format strings, log templates and user-facing messages of the
 * electronic-services code in one internal class, visible only inside this assembly. The codes are
 * aliases of CodigosError values, while the texts are literals. As const members, all of them are
 * copied into each calling site when compiled.
 */
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Servicios.ServiciosElectronicos;

/// <summary>Textos, códigos y formatos de ServicioServiciosElectronicos.</summary>
internal static class Strings
{
    // Códigos y valores
    public const string ErrMongoTimeout = CodigosError.BaseDatosNoDisponible;
    /// <summary>
    /// Shares its value with every other constant that aliases CodigosError.DatosInvalidos, so a
    /// caller that reads only the code cannot tell a missing field from other invalid data.
    /// </summary>
    public const string ErrCampoObligatorio = CodigosError.DatosInvalidos;
    public const string OpNoValida = "Operación no válida.";
    public const string Error = "Error";
    public const string Vacio = "";
    /// <summary>
    /// The standard "N" Guid format writes the 32 hex digits with no hyphens or braces.
    /// </summary>
    public const string Guid_FormatoN = "N";
    /// <summary>
    /// MM is the month and dd the day of the month, while lowercase mm would be minutes. The year
    /// has four digits, and month and day are zero-padded to two.
    /// </summary>
    public const string Fecha_ISO8601 = "yyyy-MM-dd";
    public const string CodigoPaisMx = "MX";
    public const string SincronizacionValor = "sincronizacion";
    public const string VentaFormaPagoEfectivo = "efectivo";
    public const string ProveedorCodigoExitoso = "EXITO";
    /// <summary>
    /// These operator codes are upper case, so an ordinal == comparison with the same name in
    /// another case will not match.
    /// </summary>
    public const string OperadorCFE = "CFE";
    public const string OperadorSKY = "SKY";
    public const string OperadorTelmex = "TELMEX";

    // Bitácora
    public const string ErrSE_ConsultarSaldo = "Error al consultar el saldo del proveedor de servicios electrónicos.";
    public const string ErrSE_ObtenerCatalogo = "Error al obtener el catálogo de servicios electrónicos.";
    public const string ErrSE_SincronizarCatalogo = "Error al sincronizar el catálogo de servicios electrónicos.";
    public const string ErrSE_EjecutarTransaccion = "Error al ejecutar la transacción de servicio electrónico.";
    /// <summary>
    /// The named hole {TransaccionId}, like {ProductoId} below, is not a composite-format index.
    /// Passing this text to string.Format throws FormatException, so it needs an API that fills
    /// named placeholders.
    /// </summary>
    public const string ErrSE_ConsultarEstatusTransaccion = "Error al consultar el estatus de la transacción {TransaccionId}.";
    public const string ErrSE_ObtenerHistorial = "Error al obtener el historial de servicios electrónicos.";
    public const string ErrSE_ObtenerConfiguracion = "Error al obtener la configuración de servicios electrónicos.";
    public const string ErrSE_CambiarEstadoProducto = "Error al cambiar el estado del producto {ProductoId}.";

    // Mensajes al usuario
    public const string ErrSE_ConsultarSaldoUsuario = "No se pudo consultar el saldo del proveedor. Intente de nuevo.";
    public const string ErrSE_ObtenerCatalogoUsuario = "No se pudo cargar el catálogo de servicios.";
    public const string ErrSE_CatalogoSinProductos = "El proveedor no devolvió productos para el catálogo.";
    public const string ErrSE_SincronizarCatalogoUsuario = "No se pudo sincronizar el catálogo con el proveedor.";
    public const string ErrSE_ReferenciaVacia = "Capture el número o la referencia de destino.";
    public const string ErrSE_MontoInvalido = "El monto debe ser mayor a cero.";
    public const string ErrServicioFallidoUsuario = "Servicio electrónico";
    public const string ErrSE_TransaccionNoEncontrada = "No se encontró la transacción.";
    public const string ErrSE_ConsultarEstatusTransaccionUsuario = "No se pudo consultar el estatus de la transacción.";
    public const string ErrSE_ObtenerHistorialUsuario = "No se pudo cargar el historial de servicios.";
    public const string ErrSE_ObtenerConfiguracionUsuario = "No se pudo cargar la configuración de servicios electrónicos.";
    public const string Error_GuardarConfiguracionServiciosUsuario = "No se pudo guardar la configuración de servicios electrónicos.";
    public const string ErrSE_ReportarLiberacionUsuario = "No se pudo reportar el depósito al proveedor.";
    public const string ErrSE_ObtenerDepositosUsuario = "No se pudo cargar el historial de depósitos.";
    public const string ErrSE_ObtenerCuentasUsuario = "No se pudieron cargar las cuentas bancarias del proveedor.";
    public const string ErrSE_ReferenciaRecibo = "Capture la referencia del recibo.";
    public const string ErrSE_ConsultarReciboUsuario = "No se pudo consultar el recibo.";

    /// <summary>
    /// Composite format with one index: string.Format(Cfg_SyncCatalogoOk, 120) gives "Catálogo
    /// sincronizado: 120 productos."
    /// </summary>
    public const string Cfg_SyncCatalogoOk = "Catálogo sincronizado: {0} productos.";
    public const string Exito_TransaccionServicioRealizada = "Transacción realizada con éxito.";
    public const string Exito_ConfiguracionServiciosGuardada = "Configuración de servicios electrónicos guardada.";
    public const string Exito_EstadoProductoActualizado = "Estado del producto actualizado.";
    public const string Exito_OperacionCompletada = "Operación completada.";

    // Consulta de recibos
    public const string Consulta_TitularCFE = "Titular del servicio CFE";
    public const string Consulta_TitularSky = "Titular de la cuenta SKY";
    public const string Consulta_TitularTelmex = "Titular de la línea Telmex";
    /// <summary>
    /// Starts with a space and a dash, so it only reads correctly after another text: "ABC" plus
    /// this constant gives "ABC - Titular del servicio".
    /// </summary>
    public const string Consulta_TitularGenerico = " - Titular del servicio";
    public const string Consulta_ModoSimulado = "Consulta en modo simulado.";
}
