using System;

namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// Solicitud de corte de turno. El usuario/supervisor declara el efectivo que se encontro en caja.
/// Tipo: "parcial" (se queda en turno) o "final" (cierra el turno).
/// </summary>
public record DtoRealizarCorte
{
    public string TurnoId { get; init; } = string.Empty;
    /// <summary>
    /// When left unset, the request asks for a final count, which closes the shift.
    /// </summary>
    public string Tipo { get; init; } = "final"; // parcial | final
    /// <summary>
    /// Defaults to zero when not given, so an unset amount reads as no cash declared.
    /// </summary>
    public decimal EfectivoDeclarado { get; init; }
    public string? Observaciones { get; init; }
    public string? AutorizadoPorUsuarioId { get; init; }
}

/// <summary>Solicitud de rectificación de un corte final: el supervisor corrige el
/// efectivo declarado.</summary>
public record DtoRectificarCorte
{
    public string CorteId { get; init; } = string.Empty;
    public decimal EfectivoRectificado { get; init; }
    public string Motivo { get; init; } = string.Empty;
    public string UsuarioSupervisorId { get; init; } = string.Empty;
}

/// <summary>
/// Una fila del movimiento de caja de un turno:
/// entrada (dinero agregado), salida (devolución) o retiro de seguridad. Incluye
/// helpers de formato para que la UI no haga string-parsing.
/// </summary>
public record DtoMovimientoCajaCorte
{
    /// <summary>
    /// TipoEtiqueta matches this case-insensitively; "retiro" and "retiro_seguridad" share one
    /// label, and any other value is printed as given.
    /// </summary>
    public string Tipo { get; init; } = "entrada";
    /// <summary>
    /// Printed through es-MX currency formatting with two decimals.
    /// </summary>
    public decimal Monto { get; init; }
    public string Concepto { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to local time at construction, not UTC, so HoraFormato prints the creating
    /// machine's clock unless the caller sets this.
    /// </summary>
    public DateTime OcurridoEn { get; init; } = DateTime.Now;

    /// <summary>Monto formateado como moneda (es-MX) listo para imprimir.</summary>
    public string MontoFormato => Monto.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"));

    /// <summary>Hora del movimiento (HH:mm) para el ticket.</summary>
    public string HoraFormato => OcurridoEn.ToString("HH:mm");

    /// <summary>Etiqueta legible del tipo de movimiento.</summary>
    public string TipoEtiqueta => (Tipo ?? "entrada").ToLowerInvariant() switch
    {
        "entrada" => "(+) Entrada",
        "salida" => "(-) Salida",
        "retiro_seguridad" or "retiro" => "(-) Retiro",
        _ => Tipo ?? string.Empty
    };
}
