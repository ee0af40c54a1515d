/*
 * Issues sequential document numbers ("folios") from per-prefix, per-scope counters in the
 * config_secuenciales table, and formats them with branch and register prefixes read from
 * config_sucursales and config_cajas. Both generators follow the same pattern: open a connection,
 * make sure the counter row exists, then increment it and read back the new value in one UPDATE …
 * RETURNING. Each attempt that throws is retried up to 15 times, with a growing random delay.
 * ObtenerSiguienteFolioPrevistoAsync only reads the counter, so its preview can differ from the
 * number a later generation call actually issues.
 */
using Dapper;
using GalneRen.Nucleo.Contratos;

namespace GalneRen.Datos.Servicios;

/// <summary>
/// Gestor atómico de secuenciales transaccionales distribuidos multi-estación.
/// </summary>
public class ServicioFolio : IServicioFolio
{
    private readonly IConexionBD _conexion;

    /// <summary>
    /// Inicializa una nueva instancia de <see cref="ServicioFolio"/>.
    /// </summary>
    /// <param name="conexion">Conexión a base de datos.</param>
    public ServicioFolio(IConexionBD conexion)
    {
        _conexion = conexion;
    }

    /// <inheritdoc/>
    public async Task<string> GenerarSiguienteFolioAsync(string prefijo, string? cajaId = null, string? sucursalId = null)
    {
        string prefijoSucursal = "S01";
        string prefijoCaja = string.Empty;
        // The counter scope is the register when one is given, else the branch, else "GLOBAL", so
        // each register keeps its own sequence. This value is used as passed, with no trimming or
        // case change.
        var ambitoId = !string.IsNullOrWhiteSpace(cajaId) ? cajaId : (!string.IsNullOrWhiteSpace(sucursalId) ? sucursalId : "GLOBAL");
        var codigoPrefijo = (prefijo ?? string.Empty).Trim().ToUpperInvariant();

        var secuencial = 0;

        // An attempt that returns no positive number but does not throw starts the next attempt at
        // once, with no delay.
        for (int intento = 1; intento <= 15; intento++)
        {
            try
            {
                // A fresh connection is opened on every attempt and disposed when that attempt
                // ends, so a failed connection is not reused.
                await using var conexion = await _conexion.AbrirConexionAsync();

                // 1. Obtener prefijo de sucursal
                if (!string.IsNullOrWhiteSpace(sucursalId))
                {
                    var prefS = await conexion.ExecuteScalarAsync<string>(
                        "SELECT prefijo FROM config_sucursales WHERE sucursal_id = @sucursalId;",
                        new { sucursalId });
                    // A branch id that has no row falls back to "S01", and so does a missing
                    // principal branch.
                    prefijoSucursal = prefS ?? "S01";
                }
                else
                {
                    var prefP = await conexion.ExecuteScalarAsync<string>(
                        "SELECT prefijo FROM config_sucursales WHERE es_principal = 1 ROWS 1;");
                    prefijoSucursal = prefP ?? "S01";
                }

                // 2. Obtener prefijo de caja
                if (!string.IsNullOrWhiteSpace(cajaId))
                {
                    var prefC = await conexion.ExecuteScalarAsync<string>(
                        "SELECT prefijo FROM config_cajas WHERE caja_id = @cajaId;",
                        new { cajaId });
                    // With no cajaId, prefijoCaja stays empty and the shorter folio format below
                    // is chosen.
                    prefijoCaja = prefC ?? "C01";
                }

                // The existence check and the insert are separate steps, so two sessions can both
                // try the insert. The failure is swallowed because the UPDATE below still works on
                // whichever row was created.
                var existe = await conexion.ExecuteScalarAsync<int?>(
                    "SELECT 1 FROM config_secuenciales WHERE prefijo = @codigoPrefijo AND ambito_id = @ambitoId ROWS 1;",
                    new { codigoPrefijo, ambitoId });

                if (!existe.HasValue)
                {
                    try
                    {
                        await conexion.ExecuteAsync(
                            "INSERT INTO config_secuenciales (prefijo, ambito_id, ultimo_numero) VALUES (@codigoPrefijo, @ambitoId, 0);",
                            new { codigoPrefijo, ambitoId });
                    }
                    catch
                    {
                        // No-op: otra sesión pudo insertar simultáneamente.
                    }
                }

                // The increment and the read happen in one statement, so the value returned is the
                // one this statement wrote, not a separate later read.
                secuencial = await conexion.ExecuteScalarAsync<int>(
                    @"
                    UPDATE config_secuenciales
                    SET ultimo_numero = ultimo_numero + 1
                    WHERE prefijo = @codigoPrefijo AND ambito_id = @ambitoId
                    RETURNING ultimo_numero;",
                    new { codigoPrefijo, ambitoId });

                if (secuencial > 0)
                {
                    break;
                }
            }
            catch (Exception) when (intento < 15)
            {
                // The delay is 20–59 ms times the attempt number; for example, attempt 3 waits
                // between 60 and 177 ms.
                await Task.Delay(System.Random.Shared.Next(20, 60) * intento);
            }
        }

        if (secuencial <= 0)
        {
            // If every attempt returned zero no number is issued and the operation fails.
            throw new InvalidOperationException("No se pudo obtener el secuencial del folio.");
        }

        if (!string.IsNullOrEmpty(prefijoCaja))
        {
            // Example: prefijo " vta ", branch "S02", register "C03" and counter 42 give
            // "VTA-S02-C03-000042". D6 pads to at least six digits and does not truncate larger
            // numbers.
            return string.IsNullOrEmpty(codigoPrefijo)
                ? $"{prefijoSucursal}-{prefijoCaja}-{secuencial:D6}"
                : $"{codigoPrefijo}-{prefijoSucursal}-{prefijoCaja}-{secuencial:D6}";
        }

        return string.IsNullOrEmpty(codigoPrefijo)
            ? $"{prefijoSucursal}-{secuencial:D6}"
            : $"{codigoPrefijo}-{prefijoSucursal}-{secuencial:D6}";
    }

    /// <inheritdoc/>
    public async Task<string> GenerarSecuencialSimpleAsync(string prefijo, string ambitoId = "GLOBAL", int longitudDigitos = 5)
    {
        var codigoPrefijo = (prefijo ?? string.Empty).Trim().ToUpperInvariant();
        // Unlike GenerarSiguienteFolioAsync, the scope here is trimmed and uppercased, so "caja1"
        // and "CAJA1" share a counter.
        var ambito = (ambitoId ?? "GLOBAL").Trim().ToUpperInvariant();
        var secuencial = 0;

        for (int intento = 1; intento <= 15; intento++)
        {
            try
            {
                await using var conexion = await _conexion.AbrirConexionAsync();

                var existe = await conexion.ExecuteScalarAsync<int?>(
                    "SELECT 1 FROM config_secuenciales WHERE prefijo = @codigoPrefijo AND ambito_id = @ambito ROWS 1;",
                    new { codigoPrefijo, ambito });

                if (!existe.HasValue)
                {
                    try
                    {
                        await conexion.ExecuteAsync(
                            "INSERT INTO config_secuenciales (prefijo, ambito_id, ultimo_numero) VALUES (@codigoPrefijo, @ambito, 0);",
                            new { codigoPrefijo, ambito });
                    }
                    catch { }
                }

                secuencial = await conexion.ExecuteScalarAsync<int>(
                    @"
                    UPDATE config_secuenciales
                    SET ultimo_numero = ultimo_numero + 1
                    WHERE prefijo = @codigoPrefijo AND ambito_id = @ambito
                    RETURNING ultimo_numero;",
                    new { codigoPrefijo, ambito });

                if (secuencial > 0)
                {
                    break;
                }
            }
            catch (Exception) when (intento < 15)
            {
                await Task.Delay(System.Random.Shared.Next(20, 60) * intento);
            }
        }

        if (secuencial <= 0)
        {
            throw new InvalidOperationException("No se pudo obtener el secuencial.");
        }

        // The custom format string pads with zeros: length 5 and counter 42 give "00042", and a
        // length of 0 or less gives "0", which means no padding. Values wider than the length are
        // printed in full.
        var formatoCeros = new string('0', Math.Max(1, longitudDigitos));
        return string.IsNullOrEmpty(codigoPrefijo)
            ? secuencial.ToString(formatoCeros)
            : $"{codigoPrefijo}-{secuencial.ToString(formatoCeros)}";
    }

    /// <inheritdoc/>
    public async Task<string> ObtenerSiguienteFolioPrevistoAsync(string prefijo, string? cajaId = null, string? sucursalId = null)
    {
        string prefijoSucursal = "S01";
        string prefijoCaja = string.Empty;
        var ambitoId = !string.IsNullOrWhiteSpace(cajaId) ? cajaId : (!string.IsNullOrWhiteSpace(sucursalId) ? sucursalId : "GLOBAL");
        var codigoPrefijo = (prefijo ?? string.Empty).Trim().ToUpperInvariant();

        try
        {
            await using var conexion = await _conexion.AbrirConexionAsync();

            // Obtener prefijo de sucursal
            if (!string.IsNullOrWhiteSpace(sucursalId))
            {
                var prefS = await conexion.ExecuteScalarAsync<string>(
                    "SELECT prefijo FROM config_sucursales WHERE sucursal_id = @sucursalId;",
                    new { sucursalId });
                prefijoSucursal = prefS ?? "S01";
            }
            else
            {
                var prefP = await conexion.ExecuteScalarAsync<string>(
                    "SELECT prefijo FROM config_sucursales WHERE es_principal = 1 ROWS 1;");
                prefijoSucursal = prefP ?? "S01";
            }

            // Obtener prefijo de caja
            if (!string.IsNullOrWhiteSpace(cajaId))
            {
                var prefC = await conexion.ExecuteScalarAsync<string>(
                    "SELECT prefijo FROM config_cajas WHERE caja_id = @cajaId;",
                    new { cajaId });
                prefijoCaja = prefC ?? "C01";
            }

            // Nothing is incremented here; the query returns the stored number plus one. When the
            // counter row is missing the result is null, and GetValueOrDefault turns it into 1.
            var ultimo = await conexion.ExecuteScalarAsync<int?>(
                "SELECT COALESCE(ultimo_numero, 0) + 1 FROM config_secuenciales WHERE prefijo = @codigoPrefijo AND ambito_id = @ambitoId ROWS 1;",
                new { codigoPrefijo, ambitoId });

            var secuencial = ultimo.GetValueOrDefault(1);

            if (!string.IsNullOrEmpty(prefijoCaja))
            {
                return string.IsNullOrEmpty(codigoPrefijo)
                    ? $"{prefijoSucursal}-{prefijoCaja}-{secuencial:D6}"
                    : $"{codigoPrefijo}-{prefijoSucursal}-{prefijoCaja}-{secuencial:D6}";
            }

            return string.IsNullOrEmpty(codigoPrefijo)
                ? $"{prefijoSucursal}-{secuencial:D6}"
                : $"{codigoPrefijo}-{prefijoSucursal}-{secuencial:D6}";
        }
        catch
        {
            // Any failure, including a connection error, yields a fixed preview that uses "S01"
            // and 000001 and ignores the register prefix and the real counter.
            return $"{codigoPrefijo}-S01-000001";
        }
    }
}
