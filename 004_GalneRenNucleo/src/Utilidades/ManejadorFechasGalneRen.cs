using System.Globalization;

namespace GalneRen.Nucleo.Utilidades;

/// <summary>
/// Contrato único para parsear fechas que vienen de la capa de datos y expresar la
/// fecha del día en hora local.
/// </summary>
public static partial class ManejadorFechasGalneRen
{
    /// <summary>
    /// Convierte un valor devuelto por el proveedor de datos a fecha local. Acepta:
    /// - <see cref="DateTime"/> con Kind Utc → convierte a Local.
    /// - <see cref="DateTime"/> con Kind Unspecified → lo marca Utc y luego Local.
    /// - <see cref="DateTime"/> con Kind Local → se respeta.
    /// - Cadenas parseables como UTC o ISO. Si no hay sufijo, asumimos UTC.
    /// </summary>
    public static DateTime AFechaLocal(object? val, DateTime? porDefecto = null)
    {
        // The default is evaluated on every call, so a missing value yields the current local
        // time, not a fixed date.
        var def = porDefecto ?? DateTime.Now;
        if (val == null || val is DBNull)
        {
            return def;
        }

        if (val is DateTime dtDirecto)
        {
            // A DateTime with Unspecified kind is treated as UTC, which assumes the data layer
            // stores UTC. A local value saved without a kind would shift by the UTC offset.
            return dtDirecto.Kind switch
            {
                DateTimeKind.Local => dtDirecto,
                DateTimeKind.Utc => dtDirecto.ToLocalTime(),
                _ => DateTime.SpecifyKind(dtDirecto, DateTimeKind.Utc).ToLocalTime()
            };
        }

        var nombre = val.ToString()?.Trim();
        if (string.IsNullOrWhiteSpace(nombre))
        {
            return def;
        }

        // RoundtripKind keeps the suffix of an ISO string: "Z" gives Utc, an offset gives Local,
        // and no suffix gives Unspecified, which is then assumed to be UTC.
        if (DateTime.TryParse(nombre, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsedRoundTrip))
        {
            return parsedRoundTrip.Kind switch
            {
                DateTimeKind.Utc => parsedRoundTrip.ToLocalTime(),
                DateTimeKind.Local => parsedRoundTrip,
                _ => DateTime.SpecifyKind(parsedRoundTrip, DateTimeKind.Utc).ToLocalTime()
            };
        }

        if (DateTime.TryParse(nombre, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsedUtc))
        {
            return parsedUtc.ToLocalTime();
        }

        // This is the last resort, in the machine's culture. Its result is usually Unspecified and
        // is returned unchanged, as local time, unlike the earlier branches.
        if (DateTime.TryParse(nombre, CultureInfo.CurrentCulture, DateTimeStyles.None, out var parsedLocal))
        {
            return parsedLocal.Kind == DateTimeKind.Utc ? parsedLocal.ToLocalTime() : parsedLocal;
        }

        return def;
    }

    /// <summary>
    /// Convierte a hora local una fecha de la capa de datos, con las mismas reglas de
    /// <see cref="AFechaLocal(object?, DateTime?)"/> para un <see cref="DateTime"/>.
    /// </summary>
    public static DateTime AFechaLocal(this DateTime fecha) => AFechaLocal((object)fecha);

    /// <summary>
    /// Devuelve el rango [inicio, fin] como UTC interpretando la fecha local a la que apunta el usuario.
    /// </summary>
    public static (DateTime InicioUtc, DateTime FinUtc) RangoDiaLocalAUtc(DateTime fechaInicioLocal, DateTime fechaFinLocal)
    {
        var inicioLocal = DateTime.SpecifyKind(fechaInicioLocal.Date, DateTimeKind.Local);
        // The end of the range is the last tick of the end day. With 5 to 5 March, the range
        // covers 00:00 up to 23:59:59.9999999 local time before conversion.
        var finLocal = DateTime.SpecifyKind(fechaFinLocal.Date.AddDays(1).AddTicks(-1), DateTimeKind.Local);
        return (inicioLocal.ToUniversalTime(), finLocal.ToUniversalTime());
    }

    /// <summary>
    /// Convierte un valor del proveedor de datos a UTC; retorna <c>null</c> si no se puede interpretar.
    /// </summary>
    public static DateTime? AFechaUtc(object? val)
    {
        if (val == null || val is DBNull)
        {
            return null;
        }

        if (val is DateTime dtDirecto)
        {
            // This mirrors AFechaLocal: an Unspecified value is relabeled as UTC without shifting
            // its clock time.
            return dtDirecto.Kind switch
            {
                DateTimeKind.Utc => dtDirecto,
                DateTimeKind.Local => dtDirecto.ToUniversalTime(),
                _ => DateTime.SpecifyKind(dtDirecto, DateTimeKind.Utc)
            };
        }

        var nombre = val.ToString()?.Trim();
        if (string.IsNullOrWhiteSpace(nombre))
        {
            return null;
        }

        if (DateTime.TryParse(nombre, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsedRoundTrip))
        {
            // A parsed string with no suffix is relabeled as UTC as it stands. Strings with a
            // local offset come back as Local from TryParse and are converted to UTC.
            return parsedRoundTrip.Kind == DateTimeKind.Utc ? parsedRoundTrip
                : parsedRoundTrip.Kind == DateTimeKind.Local ? parsedRoundTrip.ToUniversalTime()
                : DateTime.SpecifyKind(parsedRoundTrip, DateTimeKind.Utc);
        }

        if (DateTime.TryParse(nombre, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsedUtc))
        {
            return parsedUtc;
        }

        return null;
    }

    /// <summary>Verifica si una promoción está dentro de su ventana de vigencia local.</summary>
    public static bool EstaOfertaVigente(DateTime? ofertaDesde, DateTime? ofertaHasta)
    {
        if (!ofertaDesde.HasValue && !ofertaHasta.HasValue)
        {
            return true;
        }

        var ahora = DateTime.Now;

        if (ofertaDesde.HasValue)
        {
            // The date goes through AFechaLocal, so an Unspecified value is read as UTC and
            // converted to local time before the comparison.
            var inicioLocal = AFechaLocal(ofertaDesde.Value);
            if (ahora < inicioLocal)
            {
                return false;
            }
        }

        if (ofertaHasta.HasValue)
        {
            var finLocal = AFechaLocal(ofertaHasta.Value);
            // An end at exactly midnight means the whole day is included. For example, "until 10
            // May 00:00" is valid until 23:59:59.9999999 on 10 May.
            var finEfectivo = finLocal.TimeOfDay == TimeSpan.Zero
                ? finLocal.Date.AddDays(1).AddTicks(-1)
                : finLocal;

            if (ahora > finEfectivo)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Verifica si una fecha de caducidad todavía no ha pasado, en hora local.</summary>
    public static bool EsVigenteFechaFinLocal(DateTime? fechaFinLocal, DateTime? ahoraLocal = null)
    {
        if (!fechaFinLocal.HasValue)
        {
            return true;
        }

        var comparacion = ahoraLocal ?? DateTime.Now;
        // Unlike EstaOfertaVigente, the value is only labeled Local and never shifted from UTC, so
        // the caller must already pass local time.
        var fechaUnespecified = DateTime.SpecifyKind(fechaFinLocal.Value, DateTimeKind.Local);
        var limiteReal = fechaUnespecified.TimeOfDay == TimeSpan.Zero
            ? fechaUnespecified.Date.AddDays(1).AddTicks(-1)
            : fechaUnespecified;

        return comparacion <= limiteReal;
    }
}
