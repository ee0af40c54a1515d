/*
 * Keeps parked sales in ventas_en_espera, one row per sale, with the header fields in columns and
 * the ticket items as a JSON array in partidas_json. Reads go through the private column DTO and
 * the conversion helpers, which turn loosely typed or missing values into 0, an empty string, an
 * empty list or the current time rather than failing. Saving replaces a sale by deleting its row
 * and inserting it again. Each method opens its own connection through IConexionBD and disposes it
 * before returning.
 */
using System.Text.Json;
using Dapper;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;

namespace GalneRen.Datos.Repositorios;

public class RepositorioVentaEnEspera : IRepositorioVentaEnEspera
{
    private readonly IConexionBD _conexion;

    public RepositorioVentaEnEspera(IConexionBD conexion)
    {
        _conexion = conexion;
    }

    // Clase interna para mapear las columnas de la tabla ventas_en_espera
    private sealed class VentaEnEsperaSqlDto
    {
        public string? EsperaId { get; set; }
        /// <summary>
        /// Numero, FechaHora and DescuentoGlobal are typed as object so that any value the provider
        /// returns, whether a number, a BigInteger or text, reaches the conversion helpers
        /// unchanged.
        /// </summary>
        public object? Numero { get; set; }
        public string? Referencia { get; set; }
        public string? Nota { get; set; }
        public object? FechaHora { get; set; }
        public object? DescuentoGlobal { get; set; }
        public string? PartidasJson { get; set; }
    }

    public async Task<IEnumerable<DtoVentaEnEspera>> ObtenerTodasAsync()
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        
        // Rows come back newest first by fecha_hora, and the output list keeps that order.
        var registrosCrudos = await conexion.QueryAsync<VentaEnEsperaSqlDto>(@"
            SELECT 
                espera_id        AS EsperaId, 
                numero           AS Numero, 
                referencia       AS Referencia, 
                nota             AS Nota, 
                fecha_hora       AS FechaHora, 
                descuento_global AS DescuentoGlobal, 
                partidas_json    AS PartidasJson
            FROM ventas_en_espera
            ORDER BY fecha_hora DESC;");

        var lista = new List<DtoVentaEnEspera>();

        foreach (var reg in registrosCrudos)
        {
            // A NULL column is read as an empty array, so the sale is still listed, with no items.
            var jsonPartidas = reg.PartidasJson ?? "[]";
            List<DtoItemTicket> partidas;
            
            try
            {
                // Deserializing the JSON literal null returns null, which is replaced by an empty
                // list.
                partidas = JsonSerializer.Deserialize<List<DtoItemTicket>>(jsonPartidas) ?? new();
                foreach (var item in partidas)
                {
                    // Each restored item is evaluated again after loading, because only the
                    // serialized item data is stored.
                    item.EvaluarEscalaMayoreo();
                }
            }
            catch
            {
                // Malformed JSON gives this one sale an empty item list instead of failing the
                // whole load.
                partidas = new List<DtoItemTicket>();
            }

            lista.Add(new DtoVentaEnEspera
            {
                Id = reg.EsperaId ?? string.Empty,
                Numero = AConvertirInt(reg.Numero),
                Referencia = reg.Referencia ?? string.Empty,
                Nota = reg.Nota ?? string.Empty,
                FechaHora = ParsearFecha(reg.FechaHora),
                DescuentoGlobal = AConvertirDecimal(reg.DescuentoGlobal),
                Partidas = partidas
            });
        }

        return lista;
    }

    public async Task GuardarAsync(DtoVentaEnEspera venta)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        // The items are serialized before the delete, so a serialization error leaves the existing
        // row untouched.
        var json = JsonSerializer.Serialize(venta.Partidas);

        // Eliminamos cualquier rastro previo por si se está actualizando la misma espera
        await conexion.ExecuteAsync("DELETE FROM ventas_en_espera WHERE espera_id = @Id;", new { Id = venta.Id });

        // The delete and this insert are separate statements with no transaction. The explicit
        // DbString length has the same purpose as in HelperSyncPendientes.
        await conexion.ExecuteAsync(@"
            INSERT INTO ventas_en_espera (espera_id, numero, referencia, nota, fecha_hora, descuento_global, partidas_json)
            VALUES (@Id, @Numero, @Referencia, @Nota, @FechaHora, @DescuentoGlobal, @PartidasJson);",
            new
            {
                venta.Id,
                venta.Numero,
                Referencia = venta.Referencia ?? string.Empty,
                Nota = venta.Nota ?? string.Empty,
                venta.FechaHora,
                venta.DescuentoGlobal,
                PartidasJson = new DbString { Value = json, Length = json.Length }
            });
    }

    public async Task EliminarAsync(string esperaId)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        // An id with no matching row affects zero rows and raises no error.
        await conexion.ExecuteAsync("DELETE FROM ventas_en_espera WHERE espera_id = @esperaId;", new { esperaId });
    }

    public async Task ActualizarNotaAsync(string esperaId, string nota)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        await conexion.ExecuteAsync(
            "UPDATE ventas_en_espera SET nota = @nota WHERE espera_id = @esperaId;",
            new { esperaId, nota });
    }

    public async Task LimpiarTodasAsync()
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        // Every parked sale is removed, with no filter.
        await conexion.ExecuteAsync("DELETE FROM ventas_en_espera;");
    }

    // ==========================================
    // HELPERS INTERNOS DE CONVERSIÓN SEGURA
    // ==========================================
    private static decimal AConvertirDecimal(object? val)
    {
        // Known numeric types are cast directly. Any other value is parsed as text, first with the
        // invariant culture and then with the current one. With NumberStyles.Any, "1,234.5" parses
        // as 1234.5, and text that matches neither culture gives 0.
        if (val == null || val is DBNull) return 0m;
        if (val is decimal d) return d;
        if (val is System.Numerics.BigInteger bi) return (decimal)bi;
        if (val is int i) return i;
        if (val is long l) return l;
        // Casting a double outside the decimal range throws OverflowException.
        if (val is double db) return (decimal)db;
        if (val is float f) return (decimal)f;
        if (val is short s) return s;

        var str = val.ToString();
        if (string.IsNullOrWhiteSpace(str)) return 0m;

        if (decimal.TryParse(str, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var resInv))
            return resInv;

        if (decimal.TryParse(str, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var resCulture))
            return resCulture;

        return 0m;
    }

    private static int AConvertirInt(object? val)
    {
        if (val == null || val is DBNull) return 0;
        if (val is int i) return i;
        if (val is long l) return (int)l;
        // Converting a BigInteger outside the int range throws OverflowException.
        if (val is System.Numerics.BigInteger bi) return (int)bi;
        if (val is short s) return s;
        var str = val.ToString();
        if (string.IsNullOrWhiteSpace(str)) return 0;
        // NumberStyles.Any allows a decimal point, so "12.0" gives 12, but "12.5" fails to parse
        // and the method returns 0.
        if (int.TryParse(str, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var resInv))
            return resInv;
        return 0;
    }

    private static DateTime ParsearFecha(object? val)
    {
        // A missing date is replaced by the current local time.
        if (val == null || val is DBNull) return DateTime.Now;
        if (val is DateTime dt) return dt;
        var str = val.ToString();
        if (string.IsNullOrWhiteSpace(str)) return DateTime.Now;
        // RoundtripKind keeps a trailing Z or an offset in the result's Kind. If invariant parsing
        // fails, the current culture is tried next.
        if (DateTime.TryParse(str, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var resInv))
            return resInv;
        if (DateTime.TryParse(str, out var resLocal))
            return resLocal;
        return DateTime.Now;
    }
}
