/*
 * Immutable result envelopes for service calls, built through static factories. A success carries
 * optional data and a message. A failure carries a message, an error code, an optional error list
 * and technical detail. The non-generic record is used for calls without a payload.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalneRen.Nucleo.Resultados;

public record ResultadoOperacion<T>
{
    public bool IsExito { get; init; }
    /// <summary>
    /// EsExitoso and Valor are aliases of IsExito and Datos, so callers may read either name.
    /// </summary>
    public bool EsExitoso => IsExito;
    public T? Datos { get; init; }
    public T? Valor => Datos;
    public string Mensaje { get; init; } = string.Empty;
    public string? CodigoError { get; init; }
    public string? DetalleTecnico { get; init; }
    public IReadOnlyList<string> Errores { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Stamped when the record is created, so it records when the result was built.
    /// </summary>
    public DateTimeOffset OcurridoEn { get; init; } = DateTimeOffset.UtcNow;

    public static ResultadoOperacion<T> Exito(T datos, string mensaje = "")
        => new() { IsExito = true, Datos = datos, Mensaje = mensaje };

    public static ResultadoOperacion<T> ExitoSinDatos(string mensaje = "")
        => new() { IsExito = true, Mensaje = mensaje };

    public static ResultadoOperacion<T> Falla(string mensaje, string codigoError, IEnumerable<string>? errores = null, string? detalleTecnico = null)
        => new() { IsExito = false, Mensaje = mensaje, CodigoError = codigoError, Errores = (IReadOnlyList<string>?)errores?.ToList().AsReadOnly() ?? Array.Empty<string>(), DetalleTecnico = detalleTecnico };
}

public record ResultadoOperacion : ResultadoOperacion<object?>
{
    /// <summary>
    /// `new` hides the generic factories when they are called through this type, so the result is a
    /// ResultadoOperacion without data instead of the base generic record.
    /// </summary>
    public static new ResultadoOperacion Exito(string mensaje = "")
        => new() { IsExito = true, Mensaje = mensaje };

    public static new ResultadoOperacion Falla(string mensaje, string codigoError, IEnumerable<string>? errores = null, string? detalleTecnico = null)
        => new() { IsExito = false, Mensaje = mensaje, CodigoError = codigoError, Errores = (IReadOnlyList<string>?)errores?.ToList().AsReadOnly() ?? Array.Empty<string>(), DetalleTecnico = detalleTecnico };
}
