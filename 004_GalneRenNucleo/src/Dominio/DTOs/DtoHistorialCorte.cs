using GalneRen.Nucleo.Dominio.Enumeraciones;
using System.Globalization;

namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// Immutable closing record. Identifier and name strings coerce null to empty in their init
/// accessors; Observaciones and the rectification strings keep null as given.
/// </summary>
public record DtoHistorialCorte
{
    private readonly string _corteId = string.Empty;
    private readonly string _folio = string.Empty;
    private readonly string _cajaId = string.Empty;
    private readonly string _cajaNombre = string.Empty;
    private readonly string _usuarioId = string.Empty;
    private readonly string _usuarioNombre = string.Empty;
    /// <summary>
    /// Same default the Tipo init accessor falls back to, so a record built without Tipo behaves as
    /// a final closing.
    /// </summary>
    private readonly string _tipo = TipoCorte.Final.ObtenerDescripcion();
    private readonly decimal _fondoInicial;
    private readonly decimal _totalVentas;
    private readonly decimal _totalEfectivo;
    private readonly decimal _totalTarjeta;
    private readonly decimal _totalTransferencia;
    private readonly int _conteoTickets;
    private readonly decimal _efectivoEsperado;
    private readonly decimal _efectivoDeclarado;
    private readonly decimal _diferencia;
    private readonly string _observaciones;
    /// <summary>
    /// Both timestamps default to local time at construction unless the caller sets them, so an
    /// unset record shows the moment it was built, not the real opening or closing.
    /// </summary>
    private readonly DateTime _iniciadoEn = DateTime.Now;
    private readonly DateTime _cerradoEn = DateTime.Now;
    /// <summary>
    /// The rectification values are independent: nothing here requires them to be set together.
    /// EsRectificado looks only at _efectivoRectificado.
    /// </summary>
    private readonly decimal? _efectivoRectificado;
    private readonly decimal? _diferenciaRectificada;
    private readonly string _motivoRectificacion;
    private readonly string _rectificadoPorNombre;
    private readonly DateTime? _rectificadoEn;

    public string CorteId
    {
        get => _corteId;
        // Null becomes empty so callers can concatenate or compare without null checks.
        init => _corteId = value ?? string.Empty;
    }

    public string Folio
    {
        get => _folio;
        init => _folio = value ?? string.Empty;
    }

    public string CajaId
    {
        get => _cajaId;
        init => _cajaId = value ?? string.Empty;
    }

    public string CajaNombre
    {
        get => _cajaNombre;
        init => _cajaNombre = value ?? string.Empty;
    }

    public string UsuarioId
    {
        get => _usuarioId;
        init => _usuarioId = value ?? string.Empty;
    }

    public string UsuarioNombre
    {
        get => _usuarioNombre;
        init => _usuarioNombre = value ?? string.Empty;
    }

    /// <summary>
    /// Tipo de corte como string.
    /// Si llega vacío se usa la descripción de TipoCorte.Final.
    /// </summary>
    public string Tipo
    {
        get => _tipo;
        // Null, empty or whitespace falls back to the TipoCorte.Final description, so Tipo is
        // never blank and TipoEtiqueta and EsCorteZ treat such a record as a final closing. Any
        // other text is kept as given, without trimming.
        init => _tipo = string.IsNullOrWhiteSpace(value) ? TipoCorte.Final.ObtenerDescripcion() : value;
    }

    public decimal FondoInicial
    {
        get => _fondoInicial;
        init => _fondoInicial = value;
    }

    public decimal TotalVentas
    {
        get => _totalVentas;
        init => _totalVentas = value;
    }

    public decimal TotalEfectivo
    {
        get => _totalEfectivo;
        init => _totalEfectivo = value;
    }

    public decimal TotalTarjeta
    {
        get => _totalTarjeta;
        init => _totalTarjeta = value;
    }

    public decimal TotalTransferencia
    {
        get => _totalTransferencia;
        init => _totalTransferencia = value;
    }

    public int ConteoTickets
    {
        get => _conteoTickets;
        init => _conteoTickets = value;
    }

    public decimal EfectivoEsperado
    {
        get => _efectivoEsperado;
        init => _efectivoEsperado = value;
    }

    public decimal EfectivoDeclarado
    {
        get => _efectivoDeclarado;
        init => _efectivoDeclarado = value;
    }

    public decimal Diferencia
    {
        get => _diferencia;
        init => _diferencia = value;
    }

    public string Observaciones
    {
        get => _observaciones;
        // Unlike the identifier properties, null passes through unchanged here.
        init => _observaciones = value;
    }

    public DateTime IniciadoEn
    {
        get => _iniciadoEn;
        init => _iniciadoEn = value;
    }

    public DateTime CerradoEn
    {
        get => _cerradoEn;
        init => _cerradoEn = value;
    }

    // ════════════════════════════════════════════════════════════════════════
    // PROPIEDADES CALCULADAS — Lógica resuelta en el DTO, no en la capa UI.
    // ════════════════════════════════════════════════════════════════════════

    // ── Clasificación del tipo de corte ───────────────────────────────────

    /// <summary>
    /// Texto descriptivo del tipo de corte para mostrar en la UI.
    /// </summary>
    public string TipoEtiqueta => Tipo.Equals(
        TipoCorte.Final.ObtenerDescripcion(),
        StringComparison.OrdinalIgnoreCase)
            ? "Cierre de Turno"
            : "Corte Parcial";

    /// <summary>
    /// True cuando el registro es un corte final (cierre de turno),
    /// equivalente al concepto de "Corte Z" en el sistema fiscal mexicano.
    /// </summary>
    public bool EsCorteZ => Tipo.Equals(
        TipoCorte.Final.ObtenerDescripcion(),
        StringComparison.OrdinalIgnoreCase);

    // ── Montos formateados ────────────────────────────────────────────────

    /// <summary>
    /// FondoInicial con formato monetario (es-MX).
    /// </summary>
    public string FondoInicialFormato =>
        FondoInicial.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    /// <summary>
    /// TotalVentas con formato monetario (es-MX).
    /// </summary>
    public string TotalVentasFormato =>
        TotalVentas.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    /// <summary>
    /// TotalEfectivo con formato monetario (es-MX).
    /// </summary>
    public string TotalEfectivoFormato =>
        TotalEfectivo.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    /// <summary>
    /// TotalTarjeta con formato monetario (es-MX).
    /// </summary>
    public string TotalTarjetaFormato =>
        TotalTarjeta.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    /// <summary>
    /// EfectivoEsperado con formato monetario (es-MX).
    /// </summary>
    public string EfectivoEsperadoFormato =>
        EfectivoEsperado.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    /// <summary>
    /// EfectivoDeclarado con formato monetario (es-MX).
    /// </summary>
    public string EfectivoDeclaradoFormato =>
        EfectivoDeclarado.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    // ── Diferencia de resumen ─────────────────────────────────────────────

    /// <summary>
    /// Diferencia formateada como moneda con signo.
    /// "+$X.XX" si sobrante, "-$X.XX" si faltante, "$0.00" si exacto.
    /// </summary>
    public string DiferenciaFormato
    {
        get
        {
            // The sign is prepended by hand and the absolute value is formatted, so a shortage
            // always reads "-" before the symbol rather than whatever negative pattern es-MX "C2"
            // would produce. Zero returns a literal "$0.00" instead of going through the culture
            // formatter.
            return Diferencia > 0m
            ? "+" + Diferencia.ToString("C2", CultureInfo.GetCultureInfo("es-MX"))
            : Diferencia < 0m
                ? "-" + Math.Abs(Diferencia).ToString("C2", CultureInfo.GetCultureInfo("es-MX"))
                : "$0.00";
        }
    }

    /// <summary>
    /// Estado descriptivo de la diferencia.
    /// "Sobrante" | "Faltante" | "Exacto"
    /// </summary>
    public string EstadoDiferencia
    {
        get
        {
            // Classification uses the sign of Diferencia alone, so it always agrees with
            // DiferenciaFormato: positive is surplus, negative is shortage, exactly zero is
            // "Exacto". Any nonzero amount, however small, counts as surplus or shortage.
            return Diferencia > 0m
            ? "Sobrante"
            : Diferencia < 0m
                ? "Faltante"
                : "Exacto";
        }
    }

    /// <summary>
    /// Efectivo declarado por el cajero tras la rectificación.
    /// Null si el corte no fue rectificado.
    /// </summary>
    public decimal? EfectivoRectificado
    {
        get => _efectivoRectificado;
        init => _efectivoRectificado = value;
    }

    /// <summary>
    /// Diferencia rectificada.
    /// Null si el corte no fue rectificado.
    /// </summary>
    public decimal? DiferenciaRectificada
    {
        get => _diferenciaRectificada;
        init => _diferenciaRectificada = value;
    }

    /// <summary>
    /// Motivo de la rectificación.
    /// Null si el corte no fue rectificado.
    /// </summary>
    public string MotivoRectificacion
    {
        get => _motivoRectificacion;
        init => _motivoRectificacion = value;
    }

    /// <summary>
    /// Nombre del administrador que autorizó la rectificación.
    /// Null si el corte no fue rectificado.
    /// </summary>
    public string RectificadoPorNombre
    {
        get => _rectificadoPorNombre;
        init => _rectificadoPorNombre = value;
    }

    /// <summary>
    /// Fecha y hora de la rectificación.
    /// Null si el corte no fue rectificado.
    /// </summary>
    public DateTime? RectificadoEn
    {
        get => _rectificadoEn;
        init => _rectificadoEn = value;
    }

    /// <summary>
    /// True cuando el corte tiene un efectivo rectificado.
    /// </summary>
    public bool EsRectificado => EfectivoRectificado.HasValue;

    /// <summary>
    /// Efectivo rectificado formateado como moneda (es-MX).
    /// Null si no fue rectificado.
    /// </summary>
    public string? EfectivoRectificadoFormato =>
        EfectivoRectificado?.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    /// <summary>
    /// Diferencia rectificada formateada como moneda con signo.
    /// </summary>
    public string? DiferenciaRectificadaFormato =>
        DiferenciaRectificada.HasValue
            ? DiferenciaRectificada.Value > 0m
                ? "+" + DiferenciaRectificada.Value.ToString("C2", CultureInfo.GetCultureInfo("es-MX"))
                : DiferenciaRectificada.Value < 0m
                    ? "-" + Math.Abs(DiferenciaRectificada.Value).ToString("C2", CultureInfo.GetCultureInfo("es-MX"))
                    : "$0.00"
            : null;
}
