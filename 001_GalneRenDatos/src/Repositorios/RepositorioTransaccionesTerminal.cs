/*
 * Stores card-terminal payment results in the ventas_transacciones_terminal table with Dapper, and
 * reads them back. Each call opens its own connection from the injected IConexionBD. A write fills
 * in a missing id and timestamp, links the row to the newest cash-register payment of the same
 * ticket, and inserts it inside one database transaction. The reads share one column list, aliased
 * to the private row DTO, and every row goes through MapearEntidad, which turns the stored
 * provider and status text into enums and fills in the net amount when it is missing. The queries
 * use the database's SELECT FIRST n and ROWS n syntax to limit results.
 */
using Dapper;
using Microsoft.Extensions.Logging;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Datos.Repositorios;

/// <summary>
/// Repositorio para el registro y las consultas de la tabla <c>ventas_transacciones_terminal</c>.
/// </summary>
public class RepositorioTransaccionesTerminal : IRepositorioTransaccionesTerminal
{
    /// <summary>
    /// Source of connections. Each method opens its own connection and disposes it at exit, so
    /// calls share no connection or transaction state and can run at the same time.
    /// </summary>
    private readonly IConexionBD _conexion;

    public RepositorioTransaccionesTerminal(IConexionBD conexion)
    {
        _conexion = conexion;
    }

    /// <summary>
    /// Registra dentro de una transacción de base de datos un nuevo resultado de cobro/aprobación de terminal.
    /// </summary>
    public async Task<string> RegistrarTransaccionAsync(TransaccionTerminal transaccion)
    {
        // The caller's object is changed in place. A null, empty or whitespace id is replaced by a
        // GUID in "N" format (32 hex characters, no hyphens), and that value is what the method
        // returns.
        if (string.IsNullOrWhiteSpace(transaccion.TransaccionId))
        {
            transaccion.TransaccionId = Guid.NewGuid().ToString("N");
        }

        // default(DateTime) means "not set" here and is replaced with the current UTC time. Any
        // other value, including a local time, is stored exactly as given.
        if (transaccion.CreadoEn == default)
        {
            transaccion.CreadoEn = DateTime.UtcNow;
        }

        // With await using, the transaction is disposed before the connection. If the lookup or
        // the insert throws, CommitAsync is never reached, and disposing an uncommitted ADO.NET
        // transaction rolls it back, so no partial row is kept.
        await using var conexion = await _conexion.AbrirConexionAsync();
        await using var tx = await conexion.BeginTransactionAsync();

        // Si el ticket ID está determinado, se toma el pago_id más reciente asociado en caja
        if (!string.IsNullOrWhiteSpace(transaccion.TicketId))
        {
            // Runs on the same connection and transaction as the insert. If a ticket has several
            // payments, ORDER BY creado_en DESC with FIRST 1 picks the newest. Example: payments A
            // at 10:00 and B at 10:05 for the same ticket give PagoId = B.
            var pagoIdObtenido = await conexion.QueryFirstOrDefaultAsync<string>(
                "SELECT FIRST 1 pago_id FROM ventas_pagos WHERE ticket_id = @TicketId ORDER BY creado_en DESC",
                new { TicketId = transaccion.TicketId }, tx);

            // When no payment is found, or its pago_id is blank, the PagoId the caller supplied is
            // kept as it is, even if that is null or empty.
            if (!string.IsNullOrWhiteSpace(pagoIdObtenido))
            {
                transaccion.PagoId = pagoIdObtenido;
            }
        }

        // The column list and the VALUES list must stay in the same order and the same length. A
        // new column also needs an entry in the parameter object below, in the four SELECT lists,
        // in the row DTO and in MapearEntidad.
        string sql = @"
            INSERT INTO ventas_transacciones_terminal (
                transaccion_id, pago_id, ticket_id, sucursal_id, caja_id, usuario_id,
                proveedor, id_transaccion_externa, id_orden_externa, codigo_autorizacion,
                estado, detalle_estado, marca_tarjeta, tipo_tarjeta, bin_tarjeta,
                ultimos_digitos, titular_tarjeta, cuotas, monto_centavos,
                comision_centavos, monto_neto_centavos, device_id, modelo_terminal,
                url_recibo_digital, payload_respuesta, creado_en
            ) VALUES (
                @TransaccionId, @PagoId, @TicketId, @SucursalId, @CajaId, @UsuarioId,
                @Proveedor, @IdTransaccionExterna, @IdOrdenExterna, @CodigoAutorizacion,
                @Estado, @DetalleEstado, @MarcaTarjeta, @TipoTarjeta, @BinTarjeta,
                @UltimosDigitos, @TitularTarjeta, @Cuotas, @MontoCentavos,
                @ComisionCentavos, @MontoNetoCentavos, @DeviceId, @ModeloTerminal,
                @UrlReciboDigital, @PayloadRespuesta, @CreadoEn
            );";

        // Provider and status are written as the text keys ProveedorClave and EstadoClave.
        // MapearEntidad recognises only the strings in its switches, so any other key is read back
        // as Ninguno or Pendiente. The payload goes in as a Dapper DbString whose Length is the
        // string's own length (0 when it is null), so the parameter size follows the actual text.
        await conexion.ExecuteAsync(sql, new
        {
            transaccion.TransaccionId,
            transaccion.PagoId,
            transaccion.TicketId,
            transaccion.SucursalId,
            transaccion.CajaId,
            transaccion.UsuarioId,
            Proveedor = transaccion.ProveedorClave,
            transaccion.IdTransaccionExterna,
            transaccion.IdOrdenExterna,
            transaccion.CodigoAutorizacion,
            Estado = transaccion.EstadoClave,
            transaccion.DetalleEstado,
            transaccion.MarcaTarjeta,
            transaccion.TipoTarjeta,
            transaccion.BinTarjeta,
            transaccion.UltimosDigitos,
            transaccion.TitularTarjeta,
            transaccion.Cuotas,
            transaccion.MontoCentavos,
            transaccion.ComisionCentavos,
            transaccion.MontoNetoCentavos,
            transaccion.DeviceId,
            transaccion.ModeloTerminal,
            transaccion.UrlReciboDigital,
            PayloadRespuesta = new DbString { Value = transaccion.PayloadRespuesta, Length = transaccion.PayloadRespuesta?.Length ?? 0 },
            transaccion.CreadoEn
        }, tx);

        // The commit comes only after the payment lookup and the insert have both succeeded.
        await tx.CommitAsync();
        // Returns the id that was actually stored, whether the caller supplied it or it was
        // generated above.
        return transaccion.TransaccionId;
    }

    /// <summary>
    /// Recupera una transacción de terminal por su llave primaria.
    /// </summary>
    public async Task<TransaccionTerminal?> ObtenerPorIdAsync(string transaccionId)
    {
        // A read-only lookup, so it opens no transaction.
        await using var conexion = await _conexion.AbrirConexionAsync();

        string sql = @"
            SELECT 
                transaccion_id           AS TransaccionId,
                pago_id                  AS PagoId,
                ticket_id                AS TicketId,
                sucursal_id              AS SucursalId,
                caja_id                  AS CajaId,
                usuario_id               AS UsuarioId,
                proveedor                AS ProveedorTexto,
                id_transaccion_externa   AS IdTransaccionExterna,
                id_orden_externa         AS IdOrdenExterna,
                codigo_autorizacion      AS CodigoAutorizacion,
                estado                   AS EstadoTexto,
                detalle_estado           AS DetalleEstado,
                marca_tarjeta            AS MarcaTarjeta,
                tipo_tarjeta             AS TipoTarjeta,
                bin_tarjeta              AS BinTarjeta,
                ultimos_digitos          AS UltimosDigitos,
                titular_tarjeta          AS TitularTarjeta,
                cuotas                   AS Cuotas,
                monto_centavos           AS MontoCentavos,
                comision_centavos        AS ComisionCentavos,
                monto_neto_centavos      AS MontoNetoCentavos,
                device_id                AS DeviceId,
                modelo_terminal          AS ModeloTerminal,
                url_recibo_digital       AS UrlReciboDigital,
                payload_respuesta        AS PayloadRespuesta,
                creado_en                AS CreadoEn
            FROM ventas_transacciones_terminal
            WHERE transaccion_id = @transaccionId;";

        // QueryFirstOrDefaultAsync yields null when transaccion_id matches no row. The method then
        // returns null instead of throwing.
        var fila = await conexion.QueryFirstOrDefaultAsync<DtoFilaTransaccionTerminalSql>(sql, new { transaccionId });
        return fila != null ? MapearEntidad(fila) : null;
    }

    /// <summary>
    /// Recupera la transacción de una terminal vinculada a un pago de caja.
    /// </summary>
    public async Task<TransaccionTerminal?> ObtenerPorPagoIdAsync(string pagoId)
    {
        // Finds only rows whose pago_id was filled at insert time. A row saved when the ticket had
        // no payment keeps the PagoId the caller passed, so it can still be found by id or by
        // ticket.
        await using var conexion = await _conexion.AbrirConexionAsync();

        string sql = @"
            SELECT 
                transaccion_id           AS TransaccionId,
                pago_id                  AS PagoId,
                ticket_id                AS TicketId,
                sucursal_id              AS SucursalId,
                caja_id                  AS CajaId,
                usuario_id               AS UsuarioId,
                proveedor                AS ProveedorTexto,
                id_transaccion_externa   AS IdTransaccionExterna,
                id_orden_externa         AS IdOrdenExterna,
                codigo_autorizacion      AS CodigoAutorizacion,
                estado                   AS EstadoTexto,
                detalle_estado           AS DetalleEstado,
                marca_tarjeta            AS MarcaTarjeta,
                tipo_tarjeta             AS TipoTarjeta,
                bin_tarjeta              AS BinTarjeta,
                ultimos_digitos          AS UltimosDigitos,
                titular_tarjeta          AS TitularTarjeta,
                cuotas                   AS Cuotas,
                monto_centavos           AS MontoCentavos,
                comision_centavos        AS ComisionCentavos,
                monto_neto_centavos      AS MontoNetoCentavos,
                device_id                AS DeviceId,
                modelo_terminal          AS ModeloTerminal,
                url_recibo_digital       AS UrlReciboDigital,
                payload_respuesta        AS PayloadRespuesta,
                creado_en                AS CreadoEn
            FROM ventas_transacciones_terminal
            WHERE pago_id = @pagoId;";

        // Same mapping path as the lookup by id. No match gives null.
        var fila = await conexion.QueryFirstOrDefaultAsync<DtoFilaTransaccionTerminalSql>(sql, new { pagoId });
        return fila != null ? MapearEntidad(fila) : null;
    }

    /// <summary>
    /// Recupera la transacción más reciente de una terminal vinculada a un ticket.
    /// </summary>
    public async Task<TransaccionTerminal?> ObtenerPorTicketIdAsync(string ticketId)
    {
        // A ticket can have several terminal attempts, and this returns only the newest one.
        await using var conexion = await _conexion.AbrirConexionAsync();

        // ORDER BY creado_en DESC with ROWS 1 keeps the latest row. Example: a declined attempt at
        // 12:00 and an approved retry at 12:02 return the 12:02 row, whatever its status.
        string sql = @"
            SELECT 
                transaccion_id           AS TransaccionId,
                pago_id                  AS PagoId,
                ticket_id                AS TicketId,
                sucursal_id              AS SucursalId,
                caja_id                  AS CajaId,
                usuario_id               AS UsuarioId,
                proveedor                AS ProveedorTexto,
                id_transaccion_externa   AS IdTransaccionExterna,
                id_orden_externa         AS IdOrdenExterna,
                codigo_autorizacion      AS CodigoAutorizacion,
                estado                   AS EstadoTexto,
                detalle_estado           AS DetalleEstado,
                marca_tarjeta            AS MarcaTarjeta,
                tipo_tarjeta             AS TipoTarjeta,
                bin_tarjeta              AS BinTarjeta,
                ultimos_digitos          AS UltimosDigitos,
                titular_tarjeta          AS TitularTarjeta,
                cuotas                   AS Cuotas,
                monto_centavos           AS MontoCentavos,
                comision_centavos        AS ComisionCentavos,
                monto_neto_centavos      AS MontoNetoCentavos,
                device_id                AS DeviceId,
                modelo_terminal          AS ModeloTerminal,
                url_recibo_digital       AS UrlReciboDigital,
                payload_respuesta        AS PayloadRespuesta,
                creado_en                AS CreadoEn
            FROM ventas_transacciones_terminal
            WHERE ticket_id = @ticketId
            ORDER BY creado_en DESC ROWS 1;";

        // No match for the ticket gives null rather than an exception.
        var fila = await conexion.QueryFirstOrDefaultAsync<DtoFilaTransaccionTerminalSql>(sql, new { ticketId });
        return fila != null ? MapearEntidad(fila) : null;
    }

    /// <summary>
    /// Lista el histórico de transacciones de terminal en un rango de fechas, con filtros opcionales de sucursal y caja.
    /// </summary>
    public async Task<IEnumerable<TransaccionTerminal>> ListarPorRangoFechasAsync(
        string negocioId, DateTime fechaInicioUtc, DateTime fechaFinUtc,
        string? sucursalId = null, string? cajaId = null)
    {
        // Both ends of the range are inclusive and are compared directly with creado_en.
        // RegistrarTransaccionAsync fills creado_en in UTC when it is unset, so the bounds are
        // expected in UTC.
        await using var conexion = await _conexion.AbrirConexionAsync();

        // Passing null for sucursalId or cajaId turns that filter off through the "@param IS NULL
        // OR" test. An empty string is not null, so it matches only rows whose column is the empty
        // string. Results are newest first.
        string sql = @"
            SELECT 
                transaccion_id           AS TransaccionId,
                pago_id                  AS PagoId,
                ticket_id                AS TicketId,
                sucursal_id              AS SucursalId,
                caja_id                  AS CajaId,
                usuario_id               AS UsuarioId,
                proveedor                AS ProveedorTexto,
                id_transaccion_externa   AS IdTransaccionExterna,
                id_orden_externa         AS IdOrdenExterna,
                codigo_autorizacion      AS CodigoAutorizacion,
                estado                   AS EstadoTexto,
                detalle_estado           AS DetalleEstado,
                marca_tarjeta            AS MarcaTarjeta,
                tipo_tarjeta             AS TipoTarjeta,
                bin_tarjeta              AS BinTarjeta,
                ultimos_digitos          AS UltimosDigitos,
                titular_tarjeta          AS TitularTarjeta,
                cuotas                   AS Cuotas,
                monto_centavos           AS MontoCentavos,
                comision_centavos        AS ComisionCentavos,
                monto_neto_centavos      AS MontoNetoCentavos,
                device_id                AS DeviceId,
                modelo_terminal          AS ModeloTerminal,
                url_recibo_digital       AS UrlReciboDigital,
                payload_respuesta        AS PayloadRespuesta,
                creado_en                AS CreadoEn
            FROM ventas_transacciones_terminal
            WHERE creado_en >= @fechaInicioUtc AND creado_en <= @fechaFinUtc
              AND (@sucursalId IS NULL OR sucursal_id = @sucursalId)
              AND (@cajaId IS NULL OR caja_id = @cajaId)
            ORDER BY creado_en DESC;";

        var filas = await conexion.QueryAsync<DtoFilaTransaccionTerminalSql>(sql, new { fechaInicioUtc, fechaFinUtc, sucursalId, cajaId });
        // Every row is mapped and collected into a list before the connection is disposed at
        // method exit. An empty range gives an empty list, not null.
        return filas.Select(MapearEntidad).ToList();
    }

    /// <summary>
    /// Transforma una fila de base de datos en la entidad de negocio de GalneRen.
    /// </summary>
    private static TransaccionTerminal MapearEntidad(DtoFilaTransaccionTerminalSql fila)
    {
        // Conversión segura de la cadena del proveedor a la enumeración interna
        ProveedorTerminalPago proveedor = fila.ProveedorTexto?.Trim().ToLowerInvariant() switch
        {
            "mercado_pago" => ProveedorTerminalPago.MercadoPago,
            "clip" => ProveedorTerminalPago.Clip,
            "getnet" => ProveedorTerminalPago.Getnet,
            _ => ProveedorTerminalPago.Ninguno
        };

        // Conversión segura de la cadena de estado interno a la enumeración interna
        EstadoTransaccionTerminal estado = fila.EstadoTexto?.Trim().ToLowerInvariant() switch
        {
            "aprobado" => EstadoTransaccionTerminal.Aprobado,
            "rechazado" => EstadoTransaccionTerminal.Rechazado,
            "cancelado" => EstadoTransaccionTerminal.Cancelado,
            "expirado" => EstadoTransaccionTerminal.Expirado,
            "en_terminal" => EstadoTransaccionTerminal.EnTerminal,
            "procesando" => EstadoTransaccionTerminal.Procesando,
            _ => EstadoTransaccionTerminal.Pendiente
        };

        // The provider and status text is trimmed and lower-cased before matching, so " Clip "
        // still maps to Clip. Null text goes through ?. to the default arm (Ninguno or Pendiente).
        // The net amount uses the stored value only when it is above zero. Otherwise it is gross
        // minus fee, with a floor of zero. Example: 10000 and 350 with net 0 give 9650; a fee of
        // 12000 on 10000 gives 0.
        return new TransaccionTerminal
        {
            TransaccionId = fila.TransaccionId,
            PagoId = fila.PagoId,
            TicketId = fila.TicketId,
            SucursalId = fila.SucursalId,
            CajaId = fila.CajaId,
            UsuarioId = fila.UsuarioId,
            Proveedor = proveedor,
            IdTransaccionExterna = fila.IdTransaccionExterna,
            IdOrdenExterna = fila.IdOrdenExterna,
            CodigoAutorizacion = fila.CodigoAutorizacion,
            Estado = estado,
            DetalleEstado = fila.DetalleEstado,
            MarcaTarjeta = fila.MarcaTarjeta,
            TipoTarjeta = fila.TipoTarjeta,
            BinTarjeta = fila.BinTarjeta,
            UltimosDigitos = fila.UltimosDigitos,
            TitularTarjeta = fila.TitularTarjeta,
            Cuotas = fila.Cuotas,
            MontoCentavos = fila.MontoCentavos,
            ComisionCentavos = fila.ComisionCentavos,
            MontoNetoCentavos = fila.MontoNetoCentavos > 0 ? fila.MontoNetoCentavos : Math.Max(0, fila.MontoCentavos - fila.ComisionCentavos),
            DeviceId = fila.DeviceId,
            ModeloTerminal = fila.ModeloTerminal,
            UrlReciboDigital = fila.UrlReciboDigital,
            PayloadRespuesta = fila.PayloadRespuesta,
            CreadoEn = fila.CreadoEn
        };
    }

    /// <summary>
    /// Modelo interno de mapeo directo desde filas de la base de datos.
    /// </summary>
    private sealed class DtoFilaTransaccionTerminalSql
    {
        /// <summary>
        /// Property names match the SQL aliases, which is how Dapper binds columns to this class.
        /// Adding or renaming a column needs a matching alias in every SELECT.
        /// </summary>
        public string TransaccionId { get; set; } = string.Empty;
        public string PagoId { get; set; } = string.Empty;
        public string TicketId { get; set; } = string.Empty;
        public string SucursalId { get; set; } = string.Empty;
        public string CajaId { get; set; } = string.Empty;
        public string UsuarioId { get; set; } = string.Empty;
        /// <summary>
        /// Holds the raw provider text as stored. MapearEntidad converts it to the enum; it is
        /// never exposed directly.
        /// </summary>
        public string ProveedorTexto { get; set; } = string.Empty;
        public string IdTransaccionExterna { get; set; } = string.Empty;
        public string? IdOrdenExterna { get; set; }
        public string? CodigoAutorizacion { get; set; }
        /// <summary>
        /// Holds the raw status text, which MapearEntidad converts to EstadoTransaccionTerminal.
        /// Unknown values become Pendiente.
        /// </summary>
        public string EstadoTexto { get; set; } = string.Empty;
        public string? DetalleEstado { get; set; }
        public string? MarcaTarjeta { get; set; }
        public string? TipoTarjeta { get; set; }
        public string? BinTarjeta { get; set; }
        public string? UltimosDigitos { get; set; }
        public string? TitularTarjeta { get; set; }
        public int Cuotas { get; set; }
        /// <summary>
        /// Money is stored as whole cents in a long, so the arithmetic in MapearEntidad involves no
        /// rounding.
        /// </summary>
        public long MontoCentavos { get; set; }
        public long ComisionCentavos { get; set; }
        /// <summary>
        /// A value of zero or less here counts as missing, and MapearEntidad then derives the net
        /// amount from the gross amount and the fee.
        /// </summary>
        public long MontoNetoCentavos { get; set; }
        public string DeviceId { get; set; } = string.Empty;
        public string? ModeloTerminal { get; set; }
        public string? UrlReciboDigital { get; set; }
        public string? PayloadRespuesta { get; set; }
        public DateTime CreadoEn { get; set; }
    }
}
