/*
 * Holds the receipt-printer settings (connection, paper width, cutting, trailing blank lines) and
 * the header and footer templates for each receipt type. ObtenerEncabezado and ObtenerPie pick a
 * template for a TipoComprobanteTicket. A non-blank type-specific property wins; otherwise each
 * type has its own fallback. Sales and unlisted types fall back to the personalized template and
 * then the built-in default. Footers for cash cuts and for cash or inventory movements fall back
 * to an empty string. Templates come back unexpanded, with brace tokens such as {NEGOCIO} and \n
 * breaks still in place.
 */
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Dominio.Entidades;

public class ConfiguracionImpresora
{
    public TipoConexionImpresora TipoConexion { get; set; }
    public string NombreOIp               { get; set; } = string.Empty;
    public int    PuertoTcp        { get; set; } = 9100;
    public AnchoPapelImpresora AnchoPapel           { get; set; } = AnchoPapelImpresora.Mm80;
    public bool   CortarPapel       { get; set; } = true;
    public int    LineasEspacioFinal { get; set; } = 3;

    // Plantillas preestablecidas
    public const string EncabezadoPredeterminadoVenta = "{LOGO}\n{NEGOCIO}";
    /// <summary>
    /// Also used for unlisted receipt types when PiePersonalizado is null.
    /// </summary>
    public const string PiePredeterminadoVenta        = "!Gracias por su preferencia!";
    public const string EncabezadoPredeterminadoCorte = "{LOGO}\n{NEGOCIO}\n{TIPO_CORTE}\nCONTROL INTERNO Y AUDITORIA DE CAJA";
    /// <summary>
    /// Used by both cash and inventory movement receipts, because both types read
    /// EncabezadoMovimiento and PieMovimiento.
    /// </summary>
    public const string EncabezadoPredeterminadoMovimiento = "{LOGO}\n{NEGOCIO}\nVALE DE CAJA - CONTROL INTERNO";
    public const string EncabezadoPredeterminadoValeEnvase = "{LOGO}\n{NEGOCIO}\n{SUCURSAL}\nVALE DE ENVASE RETORNABLE";
    /// <summary>
    /// Vale footer fallback. Unlike cut and movement receipts, a blank PieValeEnvase never yields
    /// an empty footer.
    /// </summary>
    public const string PiePredeterminadoValeEnvase        = "Presenta este comprobante para la devolucion de tu dinero.\nValido por {DIAS_VIGENCIA}. Vence: {FECHA_VENCIMIENTO}.\nCanje exclusivo en: {SUCURSAL_CANJE}.";

    /// <summary>
    /// Retorna la plantilla del encabezado en base al tipo de comprobante.
    /// </summary>
    public string ObtenerEncabezado(DTOs.TipoComprobanteTicket tipo) => tipo switch
    {
        DTOs.TipoComprobanteTicket.Venta => !string.IsNullOrWhiteSpace(EncabezadoVenta) ? EncabezadoVenta : (!string.IsNullOrWhiteSpace(EncabezadoPersonalizado) ? EncabezadoPersonalizado : EncabezadoPredeterminadoVenta),
        DTOs.TipoComprobanteTicket.CorteCaja => !string.IsNullOrWhiteSpace(EncabezadoCorte) ? EncabezadoCorte : EncabezadoPredeterminadoCorte,
        DTOs.TipoComprobanteTicket.MovimientoCaja => !string.IsNullOrWhiteSpace(EncabezadoMovimiento) ? EncabezadoMovimiento : EncabezadoPredeterminadoMovimiento,
        DTOs.TipoComprobanteTicket.MovimientoInventario => !string.IsNullOrWhiteSpace(EncabezadoMovimiento) ? EncabezadoMovimiento : EncabezadoPredeterminadoMovimiento,
        DTOs.TipoComprobanteTicket.ValeEnvase => !string.IsNullOrWhiteSpace(EncabezadoValeEnvase) ? EncabezadoValeEnvase : EncabezadoPredeterminadoValeEnvase,
        _ => !string.IsNullOrWhiteSpace(EncabezadoPersonalizado) ? EncabezadoPersonalizado : EncabezadoPredeterminadoVenta
    };

    /// <summary>
    /// Retorna la plantilla del pie en base al tipo de comprobante.
    /// </summary>
    public string ObtenerPie(DTOs.TipoComprobanteTicket tipo) => tipo switch
    {
        DTOs.TipoComprobanteTicket.Venta => !string.IsNullOrWhiteSpace(PieVenta) ? PieVenta : (PiePersonalizado ?? PiePredeterminadoVenta),
        DTOs.TipoComprobanteTicket.CorteCaja => !string.IsNullOrWhiteSpace(PieCorte) ? PieCorte : string.Empty,
        DTOs.TipoComprobanteTicket.MovimientoCaja => !string.IsNullOrWhiteSpace(PieMovimiento) ? PieMovimiento : string.Empty,
        DTOs.TipoComprobanteTicket.MovimientoInventario => !string.IsNullOrWhiteSpace(PieMovimiento) ? PieMovimiento : string.Empty,
        DTOs.TipoComprobanteTicket.ValeEnvase => !string.IsNullOrWhiteSpace(PieValeEnvase) ? PieValeEnvase : PiePredeterminadoValeEnvase,
        _ => PiePersonalizado ?? PiePredeterminadoVenta
    };

    // Plantillas personalizables
    public string? EncabezadoPersonalizado { get; set; }
    /// <summary>
    /// ObtenerPie only checks this for null. An empty or blank value is returned as is and replaces
    /// the sale default. ObtenerEncabezado, by contrast, skips a blank EncabezadoPersonalizado.
    /// </summary>
    public string? PiePersonalizado        { get; set; }

    /// <summary>
    /// Outranks EncabezadoPersonalizado, and only for sale receipts.
    /// </summary>
    public string? EncabezadoVenta { get; set; }
    public string? PieVenta        { get; set; }

    public string? EncabezadoCorte { get; set; }
    /// <summary>
    /// When this is blank, cash-cut receipts get an empty footer.
    /// </summary>
    public string? PieCorte        { get; set; }

    public string? EncabezadoMovimiento { get; set; }
    public string? PieMovimiento        { get; set; }

    public string? EncabezadoValeEnvase { get; set; }
    public string? PieValeEnvase        { get; set; }

    public ModoImpresionTicketVenta ModoImpresionVenta { get; set; }
    /// <summary>
    /// Boolean view over ModoImpresionInventario. It reads true for every mode except Desactivado,
    /// and writing true sets Preguntar. So reading true from another enabled mode and writing it
    /// back switches that mode to Preguntar.
    /// </summary>
    public bool ImprimirComprobanteMovimientoInventarioPorDefecto 
    { 
        get => ModoImpresionInventario != ModoImpresionInventario.Desactivado;
        set => ModoImpresionInventario = value ? ModoImpresionInventario.Preguntar : ModoImpresionInventario.Desactivado;
    }
    /// <summary>
    /// Defaults to Preguntar, so the boolean view above starts as true.
    /// </summary>
    public ModoImpresionInventario ModoImpresionInventario { get; set; } = ModoImpresionInventario.Preguntar;
}
