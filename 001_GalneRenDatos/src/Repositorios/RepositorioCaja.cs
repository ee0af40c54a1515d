/*
 * Reads and writes cash-drawer data for a point of sale: shifts (turnos), manual cash movements,
 * cash cuts (cortes), rectifications, a per-shift summary, a chronological cash ledger (kardex)
 * and a grouped reconciliation. Each public method opens its own connection from the injected
 * IConexionBD. Writes use a transaction that also queues a sync event when
 * ObtenerDestinoSyncActual names a destination. When the connection is a ConexionResiliente on an
 * online LAN client, shift opening and closing are also copied to its Respaldo database. The
 * shift-reading query falls back to Respaldo when the server has no open shift or fails.
 * ObtenerConciliacionTurnoAsync builds on ObtenerKardexTurnoAsync, and raw column values pass
 * through the private converters and SQL DTO classes.
 */
using Dapper;
using GalneRen.Datos.Helpers;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Utilidades;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace GalneRen.Datos.Repositorios;

/// <summary>
/// Repositorio de Caja y su directivas multi-cliente / LAN / SQLite.
/// </summary>
public class RepositorioCaja(GalneRen.Nucleo.Contratos.IConexionBD conexion, GalneRen.Nucleo.Contratos.IServicioEstadoConexion? servicioEstado = null, GalneRen.Nucleo.Contratos.IServicioPlanNube? servicioPlan = null) : IRepositorioCaja
{
    /// <summary>
    /// Source of every connection and of the Motor value that picks Firebird-specific SQL; when it
    /// is a ConexionResiliente it also exposes the Respaldo database used for mirroring and
    /// fallback reads.
    /// </summary>
    private readonly IConexionBD _conexion = conexion;
    /// <summary>
    /// Optional; when null the repository never treats itself as a LAN client, so no mirroring or
    /// fallback happens and sync always goes to the cloud unless the plan service says otherwise.
    /// </summary>
    private readonly IServicioEstadoConexion? _servicioEstado = servicioEstado;
    /// <summary>
    /// Optional plan service; when null, only the LAN state decides the sync destination.
    /// </summary>
    private readonly IServicioPlanNube? _servicioPlan = servicioPlan;

    /// <summary>
    /// Determina el destino de sincronización activo dependiendo del protocolo comercial y red del cliente.
    /// </summary>
    private string? ObtenerDestinoSyncActual(string modulo = "cortes")
    {
        // Cases are checked in order. An online LAN client gets "servidor_lan". An offline LAN
        // client gets null, so the write is stored without a queued event. A non-LAN client with a
        // plan service gets null if cloud sync is off or the module is not allowed. Otherwise the
        // result is "nube". With both services null, the result is "nube".
        if (_servicioEstado != null && _servicioEstado.EsClienteLan && _servicioEstado.EstadoActual == EstadoConexionServidor.EnLinea)
            return "servidor_lan";
        if (_servicioEstado != null && _servicioEstado.EsClienteLan)
            return null;
        if (_servicioPlan != null)
        {
            if (!_servicioPlan.EstaSincronizacionNubeHabilitada)
                return null;
            if (!_servicioPlan.EsModuloPermitido(modulo))
                return null;
        }
        return "nube";
    }

    /// <summary>
    /// Obtiene el turno activo de una caja en la sucursal.
    /// </summary>
    public async Task<TurnoCaja?> ObtenerTurnoActivoAsync(string cajaId)
    {
        // ROWS 1 is Firebird syntax; with ORDER BY abierto_en DESC it returns the newest open
        // shift if more than one is open for the same caja.
        const string sql = @"
            SELECT 
                turno_id       AS TurnoId,
                caja_id        AS CajaId,
                sucursal_id    AS SucursalId,
                usuario_id     AS UsuarioId,
                fondo_inicial  AS FondoInicial,
                estado         AS Estado,
                abierto_en     AS AbiertoEn,
                cerrado_en     AS CerradoEn,
                corte_id       AS CorteId
            FROM caja_turnos
            WHERE caja_id = @cajaId AND estado = 'abierto'
            ORDER BY abierto_en DESC ROWS 1;";

        try
        {
            // The same SQL and parameters are reused unchanged against the backup connection
            // below, so the backup schema must have the same columns.
            using var conexion = await _conexion.AbrirConexionAsync();
            var turno = await conexion.QueryFirstOrDefaultAsync<TurnoCaja>(sql, new { cajaId });
            // An open shift on the main server wins. The backup is only consulted when the server
            // returns nothing and this is a LAN client on a resilient connection.
            if (turno != null) return turno;

            // Sin turno en el servidor: consultar la base local de contingencia
            if (_conexion is GalneRen.Datos.ConexionBD.ConexionResiliente resilienteLocal && _servicioEstado != null && _servicioEstado.EsClienteLan)
            {
                // Errors from the backup are swallowed here, so a missing or broken local database
                // makes the method return null instead of failing.
                try
                {
                    using var conLocal = await resilienteLocal.Respaldo.AbrirConexionAsync();
                    var turnoLocal = await conLocal.QueryFirstOrDefaultAsync<TurnoCaja>(sql, new { cajaId });
                    if (turnoLocal != null) return turnoLocal;
                }
                catch
                {
                    // Ignorar si el respaldo falla
                }
            }

            return null;
        }
        catch (Exception ex)
        {
            // A failed server query marks the connection state as Desconectado before trying the
            // backup. That change moves ObtenerDestinoSyncActual to its offline LAN branch for
            // later writes.
            if (_conexion is GalneRen.Datos.ConexionBD.ConexionResiliente resiliente && _servicioEstado != null && _servicioEstado.EsClienteLan)
            {
                _servicioEstado.ActualizarEstado(EstadoConexionServidor.Desconectado, $"Conexión con servidor central perdida al consultar turno: {ex.Message}");
                try
                {
                    using var conRespaldo = await resiliente.Respaldo.AbrirConexionAsync();
                    // Whatever the backup returns, including null, is returned and the original
                    // exception is dropped. The exception is rethrown only when the backup also
                    // throws or when the resilient LAN conditions are not met.
                    return await conRespaldo.QueryFirstOrDefaultAsync<TurnoCaja>(sql, new { cajaId });
                }
                catch
                {
                    // Ignorar si el respaldo también falla
                }
            }
            // A bare throw keeps the original stack trace for callers that are not resilient LAN
            // clients.
            throw;
        }
    }

    /// <summary>
    /// Registra la apertura de un nuevo turno de cajón.
    /// </summary>
    public async Task<string> AbrirTurnoAsync(TurnoCaja turno)
    {
        // The shift row and its sync event share this transaction. If either statement throws, the
        // using declarations dispose the transaction without committing it.
        using var conexion = await _conexion.AbrirConexionAsync();
        using var transaccion = await conexion.BeginTransactionAsync();

        // The caller may supply its own id. Otherwise a 32-character hex GUID without dashes is
        // generated, and it is written back into the passed object so the queued event and the
        // return value carry it.
        if (string.IsNullOrEmpty(turno.TurnoId))
        {
            turno.TurnoId = Guid.NewGuid().ToString("N");
        }
        // An unset DateTime (DateTime.MinValue) means no time was given, so the current UTC time
        // is used. The caller's object is mutated here.
        if (turno.AbiertoEn == default)
        {
            turno.AbiertoEn = DateTime.UtcNow;
        }

        string insertTurnoSql;
        // On Firebird the table has extra monto_inicial and iniciado_en columns, filled with
        // copies of FondoInicial and AbiertoEn. Other engines get only the base columns.
        if (_conexion.Motor == TipoMotorBd.Firebird)
        {
            insertTurnoSql = @"INSERT INTO caja_turnos (turno_id, caja_id, sucursal_id, usuario_id, fondo_inicial, monto_inicial, estado, abierto_en, iniciado_en)
                VALUES (@TurnoId, @CajaId, @SucursalId, @UsuarioId, @FondoInicial, @FondoInicial, 'abierto', @AbiertoEn, @AbiertoEn);";
        }
        else
        {
            insertTurnoSql = @"INSERT INTO caja_turnos (turno_id, caja_id, sucursal_id, usuario_id, fondo_inicial, estado, abierto_en)
                VALUES (@TurnoId, @CajaId, @SucursalId, @UsuarioId, @FondoInicial, 'abierto', @AbiertoEn);";
        }

        // Dapper binds the @ parameters by property name from the TurnoCaja object, so renaming
        // those properties breaks the insert.
        await conexion.ExecuteAsync(insertTurnoSql, turno, transaccion);

        // The event is queued with the same connection and transaction, so the shift row and its
        // event are committed together or not at all. With a null destination the shift is saved
        // with no event.
        var destinoSync = ObtenerDestinoSyncActual("cortes");
        if (!string.IsNullOrEmpty(destinoSync))
        {
            await HelperSyncPendientes.EncolarEventoAsync(
                conexion, transaccion,
                "caja_turno_abierto",
                "caja_turnos",
                turno.TurnoId,
                JsonSerializer.Serialize(turno),
                destinoSync);
        }

        // Mirroring happens only after this commit succeeds and only for an online LAN client. The
        // local copy therefore never holds a shift the server rejected.
        await transaccion.CommitAsync();

        // Espejar apertura en la base local de contingencia
        if (_conexion is GalneRen.Datos.ConexionBD.ConexionResiliente resiliente && _servicioEstado != null && _servicioEstado.EsClienteLan && _servicioEstado.EstadoActual == EstadoConexionServidor.EnLinea)
        {
            try
            {
                using var conRespaldo = await resiliente.Respaldo.AbrirConexionAsync();
                // UPDATE OR INSERT ... MATCHING is Firebird syntax, so repeating the mirror for
                // the same turno_id updates the row instead of duplicating it. The backup runs
                // this without a transaction.
                await conRespaldo.ExecuteAsync(@"
                    UPDATE OR INSERT INTO caja_turnos (
                        turno_id, caja_id, sucursal_id, usuario_id, fondo_inicial, monto_inicial, estado, abierto_en, iniciado_en
                    ) VALUES (
                        @TurnoId, @CajaId, @SucursalId, @UsuarioId, @FondoInicial, @FondoInicial, 'abierto', @AbiertoEn, @AbiertoEn
                    ) MATCHING (turno_id);", turno);
            }
            catch (Exception ex)
            {
                // A mirroring failure is only logged; the shift is already committed on the server
                // and the method still returns its id.
                Serilog.Log.Warning(ex, "No se pudo espejar la apertura de turno en la base local de contingencia.");
            }
        }

        // Returns the id written into the caller's object, whether supplied or generated.
        return turno.TurnoId;
    }

    /// <summary>
    /// Registra un movimiento manual de caja.
    /// </summary>
    public async Task<string> RegistrarMovimientoAsync(MovimientoCaja movimiento)
    {
        // The movement insert and its sync event share one transaction, as in AbrirTurnoAsync.
        using var conexion = await _conexion.AbrirConexionAsync();
        using var transaccion = await conexion.BeginTransactionAsync();

        try
        {
            // Id and time defaults follow the same rules as shift opening: a 32-character hex GUID
            // and the current UTC time when unset. Both are written back into the caller's object.
            if (string.IsNullOrEmpty(movimiento.MovimientoId))
            {
                movimiento.MovimientoId = Guid.NewGuid().ToString("N");
            }
            if (movimiento.OcurridoEn == default)
            {
                movimiento.OcurridoEn = DateTime.UtcNow;
            }

            string insertSql;
            // On Firebird, Concepto is written into both motivo and concepto. Other engines have
            // only the concepto column.
            if (_conexion.Motor == TipoMotorBd.Firebird)
            {
                insertSql = @"INSERT INTO caja_movimientos (movimiento_id, turno_id, caja_id, usuario_id, tipo, monto, motivo, concepto, ocurrido_en)
                VALUES (@MovimientoId, @TurnoId, @CajaId, @UsuarioId, @Tipo, @Monto, @Concepto, @Concepto, @OcurridoEn);";
            }
            else
            {
                insertSql = @"INSERT INTO caja_movimientos (movimiento_id, turno_id, caja_id, usuario_id, tipo, monto, concepto, ocurrido_en)
                VALUES (@MovimientoId, @TurnoId, @CajaId, @UsuarioId, @Tipo, @Monto, @Concepto, @OcurridoEn);";
            }

            await conexion.ExecuteAsync(insertSql, movimiento, transaccion);

            // Movements use the "cortes" module for the plan check, so a plan without that module
            // stores the movement without queuing an event.
            var destinoSync = ObtenerDestinoSyncActual("cortes");
            if (!string.IsNullOrEmpty(destinoSync))
            {
                await HelperSyncPendientes.EncolarEventoAsync(
                    conexion, transaccion,
                    "caja_movimiento_creado",
                    "caja_movimientos",
                    movimiento.MovimientoId,
                    JsonSerializer.Serialize(movimiento),
                    destinoSync);
            }

            await transaccion.CommitAsync();
            return movimiento.MovimientoId;
        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// Consulta la lista de movimientos manuales derivados de un turno de caja.
    /// </summary>
    public async Task<IEnumerable<MovimientoCaja>> ListarMovimientosPorTurnoAsync(string turnoId)
    {
        // Ascending ocurrido_en gives the movements in the order they happened. An unknown turnoId
        // yields an empty sequence, not null.
        using var conexion = await _conexion.AbrirConexionAsync();
        const string sql = @"
            SELECT 
                movimiento_id AS MovimientoId,
                turno_id      AS TurnoId,
                caja_id       AS CajaId,
                usuario_id    AS UsuarioId,
                tipo          AS Tipo,
                monto         AS Monto,
                concepto      AS Concepto,
                ocurrido_en   AS OcurridoEn
            FROM caja_movimientos
            WHERE turno_id = @turnoId
            ORDER BY ocurrido_en ASC;";

        return await conexion.QueryAsync<MovimientoCaja>(sql, new { turnoId });
    }

    /// <summary>
    /// Both bounds are inclusive and compared directly with the stored ocurrido_en values. No
    /// time-zone conversion is applied here, so the caller must pass times in the same convention
    /// the column uses.
    /// </summary>
    public async Task<IEnumerable<MovimientoCaja>> ListarMovimientosPorRangoAsync(string cajaId, DateTime desde, DateTime hasta)
    {
        using var conexion = await _conexion.AbrirConexionAsync();
        const string sql = @"
            SELECT 
                movimiento_id AS MovimientoId,
                turno_id      AS TurnoId,
                caja_id       AS CajaId,
                usuario_id    AS UsuarioId,
                tipo          AS Tipo,
                monto         AS Monto,
                concepto      AS Concepto,
                ocurrido_en   AS OcurridoEn
            FROM caja_movimientos
            WHERE caja_id = @cajaId AND ocurrido_en >= @desde AND ocurrido_en <= @hasta
            ORDER BY ocurrido_en ASC;";

        return await conexion.QueryAsync<MovimientoCaja>(sql, new { cajaId, desde, hasta });
    }

    /// <summary>
    /// Obtiene un resumen consolidado financiero y operativo de un turno de caja.
    /// </summary>
    public async Task<DtoResumenTurno?> ObtenerResumenTurnoAsync(string turnoId)
    {
        // One connection serves all the queries below. None of them runs in a transaction, so the
        // totals come from separate reads.
        using var conexion = await _conexion.AbrirConexionAsync();

        // 1. Consultar turno base con joins
        const string turnoSql = @"
            SELECT 
                t.turno_id       AS TurnoId,
                t.caja_id        AS CajaId,
                COALESCE(c.nombre, 'Caja Principal') AS CajaNombre,
                t.usuario_id     AS UsuarioId,
                COALESCE(u.nombre, 'Cajero')         AS UsuarioNombre,
                t.fondo_inicial  AS FondoInicialCentavos,
                t.abierto_en     AS AbiertoEn,
                t.cerrado_en     AS CerradoEn
            FROM caja_turnos t
            LEFT JOIN config_cajas c ON t.caja_id = c.caja_id
            LEFT JOIN auth_usuarios u ON t.usuario_id = u.usuario_id
            WHERE t.turno_id = @turnoId ROWS 1;";

        // The left joins fall back to 'Caja Principal' and 'Cajero' when the caja or user row is
        // missing, and ROWS 1 keeps at most one row.
        var datosTurno = await conexion.QueryFirstOrDefaultAsync<TurnoResumenSqlDto>(turnoSql, new { turnoId });
        // An unknown shift id returns null, and no further queries run.
        if (datosTurno == null) return null;

        // Every ticket, payment and loan query below is filtered by this caja id together with the
        // time window, not by the shift id.
        var cajaId = datosTurno.CajaId ?? string.Empty;

        // Mapeo en UTC de intervalos locales para consultas SQL parámetrizadas eficientes
        var abiertoEnLocal = ManejadorFechasGalneRen.AFechaLocal(datosTurno.AbiertoEn, DateTime.Today);
        // Stored opening and closing times are turned into local times by
        // ManejadorFechasGalneRen.AFechaLocal, with today's date or now as fallbacks. A null
        // closing time keeps the window open-ended.
        var cerradoEnLocal = datosTurno.CerradoEn != null ? ManejadorFechasGalneRen.AFechaLocal(datosTurno.CerradoEn, DateTime.Now) : (DateTime?)null;

        // Desplazamos la ventana de consulta 15 segundos hacia el pasado por si el campo CreadoEn se grabó ligeramente antes del AbiertoEn del turno (concurrencia SQL en ms)
        var abiertoEnParam = DateTime.SpecifyKind(abiertoEnLocal, DateTimeKind.Local).ToUniversalTime().AddSeconds(-15);

        // 2. Consultar pagos consolidados por forma de pago de los tickets válidos del turno
        string pagosSql = @"
            SELECT 
                p.forma_pago AS FormaPago,
                SUM(p.monto - p.cambio) AS MontoNetoCentavos,
                COUNT(DISTINCT t.ticket_id) AS TicketsFormaPago
            FROM ventas_pagos p
            INNER JOIN ventas_tickets t ON p.ticket_id = t.ticket_id
            WHERE t.caja_id = @cajaId 
              AND t.creado_en >= @abiertoEn" + (cerradoEnLocal != null ? " AND t.creado_en <= @cerradoEn" : "") + @" AND t.estado NOT IN ('cancelado', 'anulado')
            GROUP BY p.forma_pago;";

        // The window is widened by 15 seconds on each side after converting local times to UTC.
        // For example, a shift opened at 10:00:00 and closed at 18:00:00 local takes tickets
        // created from 09:59:45 to 18:00:15 local, expressed in UTC.
        DateTime? cerradoEnParam = null;
        if (cerradoEnLocal != null)
        {
            cerradoEnParam = DateTime.SpecifyKind(cerradoEnLocal.Value, DateTimeKind.Local).ToUniversalTime().AddSeconds(15);
        }

        // The closing condition is appended to the SQL only when the shift is closed, so an open
        // shift takes every ticket on this caja created since opening. Unused parameters such as a
        // null cerradoEn are simply ignored by the SQL.
        var pagos = await conexion.QueryAsync<VentaPagoSqlDto>(pagosSql, new
        {
            cajaId,
            abiertoEn = abiertoEnParam,
            cerradoEn = cerradoEnParam
        });

        // All running totals here are in centavos, as stored. They are divided by 100 only when
        // building the result.
        decimal totalEfectivoCentavos = 0;
        decimal totalTarjetaCentavos = 0;
        decimal totalTransferenciaCentavos = 0;
        decimal totalCreditoCentavos = 0;
        decimal totalValesCentavos = 0;
        decimal totalOtrosCentavos = 0;
        decimal totalVentasCentavos = 0;

        foreach (var p in pagos)
        {
            // A null payment form counts as cash. The text is trimmed and lowercased before it is
            // compared with each FormaPago description, so differences of case or spaces do not
            // move an amount to "otros".
            var forma = (p.FormaPago ?? FormaPago.Efectivo.ObtenerDescripcion()).Trim().ToLowerInvariant();
            var montoNeto = AConvertirDecimal(p.MontoNetoCentavos);
            // Every grouped row adds to the overall total, whatever its form. The branches below
            // only decide which per-form total also receives the amount.
            totalVentasCentavos += montoNeto;

            if (forma == FormaPago.Efectivo.ObtenerDescripcion())
            {
                totalEfectivoCentavos += montoNeto;
            }
            else if (forma == FormaPago.TarjetaCredito.ObtenerDescripcion() || forma.StartsWith("tarjeta_", StringComparison.Ordinal))
            {
                totalTarjetaCentavos += montoNeto;
            }
            else if (forma == FormaPago.Transferencia.ObtenerDescripcion())
            {
                totalTransferenciaCentavos += montoNeto;
            }
            else if (forma == FormaPago.Credito.ObtenerDescripcion())
            {
                totalCreditoCentavos += montoNeto;
            }
            else if (forma == FormaPago.Vales.ObtenerDescripcion())
            {
                totalValesCentavos += montoNeto;
            }
            else
            {
                // Unrecognised forms, such as a check, end up here.
                totalOtrosCentavos += montoNeto;
            }
        }

        // 3. Conteo de tickets y total real desde tabla de tickets (para facturas de crédito, pagos asociados o tickets sin registro de pagos)
        string ticketsSql = @"
            SELECT 
                COUNT(*) AS ConteoTickets,
                COALESCE(SUM(t.total), 0) AS TotalVentasCentavos
            FROM ventas_tickets t
            WHERE t.caja_id = @cajaId 
              AND t.creado_en >= @abiertoEn" + (cerradoEnLocal != null ? " AND t.creado_en <= @cerradoEn" : "") + " AND t.estado NOT IN ('cancelado', 'anulado');";

        // This second query sums ticket totals instead of payments, so tickets with no payment
        // rows, or whose payments fall short of the total, are still counted.
        var datosTickets = await conexion.QueryFirstOrDefaultAsync<TotalesTicketsSqlDto>(ticketsSql, new
        {
            cajaId,
            abiertoEn = abiertoEnParam,
            cerradoEn = cerradoEnParam
        });

        int conteoTickets = datosTickets?.ConteoTickets ?? 0;
        decimal totalVentasRealCentavos = AConvertirDecimal(datosTickets?.TotalVentasCentavos);

        // When ticket totals exceed the payment totals, the gap is reported as "otros". Example:
        // payments net 80,000 centavos and tickets total 100,000, so 20,000 goes to otros and the
        // total sales become 100,000. When the payments are higher, nothing is adjusted.
        if (totalVentasRealCentavos > totalVentasCentavos)
        {
            decimal diferenciaCentavos = totalVentasRealCentavos - totalVentasCentavos;
            totalOtrosCentavos += diferenciaCentavos;
            totalVentasCentavos = totalVentasRealCentavos;
        }

        // 4. Consultar movimientos manuales de entradas, salidas y envases
        const string movimientosSql = @"
            SELECT tipo AS Tipo, SUM(monto) AS TotalMonto
            FROM caja_movimientos
            WHERE turno_id = @turnoId
            GROUP BY tipo;";

        // Manual movements are filtered by shift id, not by caja and time window, and are summed
        // per tipo in SQL.
        var movs = await conexion.QueryAsync<MovimientoTurnoSqlDto>(movimientosSql, new { turnoId });
        decimal entradasCentavos = 0;
        decimal salidasCentavos = 0;
        foreach (var m in movs)
        {
            // A null tipo counts as an entrada. Every other tipo counts as an outflow, including
            // retiros and the 'devolucion_envase' movements that are counted separately further
            // down.
            var tipo = (m.Tipo ?? TipoMovimientoCaja.Entrada.ObtenerDescripcion()).ToLowerInvariant();
            var monto = AConvertirDecimal(m.TotalMonto);
            if (tipo == TipoMovimientoCaja.Entrada.ObtenerDescripcion())
            {
                entradasCentavos += monto;
            }
            else
            {
                salidasCentavos += monto; // Retiros y Salidas
            }
        }

        // 4.5. Consultar devoluciones/cancelaciones de venta que salieron en efectivo físico del cajón (para restarlas de las salidas operativas)
        string devolucionesEfectivoSql = @"
            SELECT COALESCE(SUM(p.monto - p.cambio), 0)
            FROM ventas_pagos p
            INNER JOIN ventas_tickets t ON p.ticket_id = t.ticket_id
            WHERE t.caja_id = @cajaId 
              AND t.creado_en >= @abiertoEn" + (cerradoEnLocal != null ? " AND t.creado_en <= @cerradoEn" : "") + @" AND LOWER(t.estado) IN ('cancelado', 'anulado')
               AND LOWER(TRIM(p.forma_pago)) = 'efectivo';";

        // ExecuteScalarAsync<object> returns whatever numeric type the provider yields, so
        // AConvertirDecimal turns it into decimal. A missing value becomes 0.
        var cancelEfectivoCentavos = AConvertirDecimal(
            await conexion.ExecuteScalarAsync<object>(devolucionesEfectivoSql, new
            {
                cajaId,
                abiertoEn = abiertoEnParam,
                cerradoEn = cerradoEnParam
            }));

        // Cash paid back on cancelled tickets is taken off the manual outflows, and the result
        // never goes below zero. Example: outflows 5,000 and cash cancellations 8,000 give max(0,
        // -3,000) = 0.
        decimal salidasOperativasCentavos = Math.Max(0, salidasCentavos - cancelEfectivoCentavos);

        decimal fondoCentavos = AConvertirDecimal(datosTurno.FondoInicialCentavos);

        // 6. Consultar cortes parciales (X) previos en este turno para calcular el Periodo Actual emitido
        const string cortePrevioSql = @"
            SELECT 
                corte_id            AS CorteId,
                folio               AS Folio,
                tipo                AS Tipo,
                total_ventas        AS TotalVentasCentavos,
                total_efectivo      AS TotalEfectivoCentavos,
                total_tarjeta       AS TotalTarjetaCentavos,
                total_transferencia AS TotalTransferenciaCentavos,
                conteo_tickets      AS ConteoTickets,
                cerrado_en          AS CerradoEn
            FROM caja_cortes
            WHERE turno_id = @turnoId AND LOWER(tipo) IN ('parcial', 'x')
            ORDER BY cerrado_en DESC ROWS 1;";

        // Only the newest partial cut (tipo 'parcial' or 'x', compared in lower case) of this
        // shift is used to split off the current period. Older partial cuts are covered by the
        // newest one.
        var historialCortePrevio = await conexion.QueryFirstOrDefaultAsync<HistorialCorteSqlDto>(cortePrevioSql, new { turnoId });
        bool tieneCortePrevio = historialCortePrevio != null;

        DateTime? periodoDesde;
        decimal ventasTotalPeriodo;
        decimal ventasEfectivoPeriodo;
        decimal ventasTarjetaPeriodo;
        decimal ventasTransfPeriodo;
        int conteoTicketsPeriodo = 0;
        string? folioCortePrevio = null;

        // The stored totals of the previous cut are treated as centavos and divided by 100, so
        // each period amount is the shift total minus that cut's total, never below zero. Example:
        // shift sales 150,000 centavos (1,500.00) and a cut with total_ventas 100,000 (1,000.00)
        // give a period total of 500.00.
        if (tieneCortePrevio && historialCortePrevio != null)
        {
            periodoDesde = ParsearFecha(historialCortePrevio.CerradoEn, abiertoEnLocal);
            // The cut's folio identifies it, and its id is used when the folio is blank.
            folioCortePrevio = string.IsNullOrWhiteSpace(historialCortePrevio.Folio) ? historialCortePrevio.CorteId : historialCortePrevio.Folio;

            decimal totalVentasPreviasCentavos = AConvertirDecimal(historialCortePrevio.TotalVentasCentavos) / 100m;
            decimal totalEfectivoPreviasCentavos = AConvertirDecimal(historialCortePrevio.TotalEfectivoCentavos) / 100m;
            decimal totalTarjetaPreviasCentavos = AConvertirDecimal(historialCortePrevio.TotalTarjetaCentavos) / 100m;
            decimal totalTransfPreviasCentavos = AConvertirDecimal(historialCortePrevio.TotalTransferenciaCentavos) / 100m;
            int conteoTicketsPrevios = AConvertirInt(historialCortePrevio.ConteoTickets);

            ventasTotalPeriodo = Math.Max(0, (totalVentasCentavos / 100m) - totalVentasPreviasCentavos);
            ventasEfectivoPeriodo = Math.Max(0, (totalEfectivoCentavos / 100m) - totalEfectivoPreviasCentavos);
            ventasTarjetaPeriodo = Math.Max(0, (totalTarjetaCentavos / 100m) - totalTarjetaPreviasCentavos);
            ventasTransfPeriodo = Math.Max(0, (totalTransferenciaCentavos / 100m) - totalTransfPreviasCentavos);
            conteoTicketsPeriodo = Math.Max(0, conteoTickets - conteoTicketsPrevios);
        }
        else
        {
            // Without a previous partial cut, the period starts at shift opening and equals the
            // whole shift.
            periodoDesde = abiertoEnLocal;
            ventasTotalPeriodo = totalVentasCentavos / 100m;
            ventasEfectivoPeriodo = totalEfectivoCentavos / 100m;
            ventasTarjetaPeriodo = totalTarjetaCentavos / 100m;
            ventasTransfPeriodo = totalTransferenciaCentavos / 100m;
            conteoTicketsPeriodo = conteoTickets;
        }

        // The expected cash for the period is only the cash sales of the period. The opening float
        // and manual movements are not included here.
        decimal efectivoEsperadoPeriodo = ventasEfectivoPeriodo;

        // 7. Consultar recuento de cancelaciones del turno
        string cancelacionesSql = @"
            SELECT 
                COUNT(*) AS ConteoCancelaciones,
                COALESCE(SUM(t.total), 0) AS TotalCancelacionesCentavos
            FROM ventas_tickets t
            WHERE t.caja_id = @cajaId 
              AND t.creado_en >= @abiertoEn" + (cerradoEnLocal != null ? " AND t.creado_en <= @cerradoEn" : "") + @" AND LOWER(t.estado) IN ('cancelado', 'anulado');";

        // Counts and sums tickets in the same window whose state is cancelled or voided, in any
        // case. Only the count reaches the result.
        var datosCancel = await conexion.QueryFirstOrDefaultAsync<CancelacionesTurnoSqlDto>(cancelacionesSql, new
        {
            cajaId,
            abiertoEn = abiertoEnParam,
            cerradoEn = cerradoEnParam
        });

        int conteoCancelaciones = datosCancel?.ConteoCancelaciones ?? 0;

        // 8. Consultar envases prestados y devueltos en este turno
        int envasesPrestadosConteo = 0;
        // These stay at zero when the container queries fail or find nothing.
        decimal envasesPrestadosMonto = 0;
        int envasesDevueltosConteo = 0;
        decimal envasesDevueltosMonto = 0;

        // A failure in either container query is swallowed, so the summary is still returned with
        // zeros in whichever container values had not been filled before the error.
        try
        {
            // Consultar envases prestados de los clientes
            var sqlPrestados = @"
                SELECT 
                    COUNT(*) AS Conteo,
                    COALESCE(SUM(p.total_garantia), 0) AS TotalCentavos
                FROM envases_prestamos p
                WHERE p.caja_id = @cajaId
                  AND p.creado_en >= @abiertoEn" + (cerradoEnLocal != null ? " AND p.creado_en <= @cerradoEn" : "") + ";";

            // Container loans are filtered by caja and the same widened time window as tickets,
            // with the closing bound only on closed shifts.
            var datosPrestados = await conexion.QueryFirstOrDefaultAsync<EnvasesTurnoSqlDto>(sqlPrestados, new
            {
                cajaId,
                abiertoEn = abiertoEnParam,
                cerradoEn = cerradoEnParam
            });

            if (datosPrestados != null)
            {
                envasesPrestadosConteo = datosPrestados.Conteo;
                // The guarantee total is stored in centavos and converted to currency units here,
                // unlike the sales totals, which are converted in the return block.
                envasesPrestadosMonto = AConvertirDecimal(datosPrestados.TotalCentavos) / 100m;
            }

            // Consultar devoluciones de envases registradas como movimientos de caja
            var sqlDevueltos = @"
                SELECT 
                    COUNT(*) AS Conteo,
                    COALESCE(SUM(m.monto), 0) AS TotalCentavos
                FROM caja_movimientos m
                WHERE m.turno_id = @turnoId
                  AND LOWER(m.tipo) = 'devolucion_envase';";

            // Container returns are read from the shift's manual movements with tipo
            // 'devolucion_envase'. The same rows were already added to salidasCentavos above,
            // because their tipo is not entrada.
            var datosDevueltos = await conexion.QueryFirstOrDefaultAsync<EnvasesTurnoSqlDto>(sqlDevueltos, new { turnoId });
            if (datosDevueltos != null)
            {
                envasesDevueltosConteo = datosDevueltos.Conteo;
                envasesDevueltosMonto = AConvertirDecimal(datosDevueltos.TotalCentavos) / 100m;
            }
        }
        catch
        {
            // Ignorar si las tablas aún no se han migrado
        }

        // The centavo totals are divided by 100 here, so every money field of the DTO is in
        // currency units. Blank caja or user names are replaced by the same defaults the SQL uses.
        return new DtoResumenTurno
        {
            TurnoId = datosTurno.TurnoId ?? string.Empty,
            CajaId = datosTurno.CajaId ?? string.Empty,
            CajaNombre = string.IsNullOrWhiteSpace(datosTurno.CajaNombre) ? "Caja Principal" : datosTurno.CajaNombre,
            UsuarioId = datosTurno.UsuarioId ?? string.Empty,
            UsuarioNombre = string.IsNullOrWhiteSpace(datosTurno.UsuarioNombre) ? "Cajero" : datosTurno.UsuarioNombre,
            AbiertoEn = abiertoEnLocal,
            FondoInicial = fondoCentavos / 100m,
            TotalVentas = totalVentasCentavos / 100m,
            VentasEfectivo = totalEfectivoCentavos / 100m,
            VentasTarjeta = totalTarjetaCentavos / 100m,
            VentasTransferencia = totalTransferenciaCentavos / 100m,
            VentasCredito = totalCreditoCentavos / 100m,
            VentasVales = totalValesCentavos / 100m,
            VentasOtros = totalOtrosCentavos / 100m,
            TotalEntradas = entradasCentavos / 100m,
            TotalSalidas = salidasOperativasCentavos / 100m,
            ConteoTickets = conteoTickets,
            TotalCancelaciones = conteoCancelaciones,
            EnvasesPrestadosConteo = envasesPrestadosConteo,
            EnvasesPrestadosMonto = envasesPrestadosMonto,
            EnvasesDevueltosConteo = envasesDevueltosConteo,
            EnvasesDevueltosMonto = envasesDevueltosMonto,
            TieneCortePrevio = tieneCortePrevio,
            FolioCortePrevio = folioCortePrevio,
            PeriodoDesde = periodoDesde,
            VentasEfectivoPeriodo = ventasEfectivoPeriodo,
            VentasTarjetaPeriodo = ventasTarjetaPeriodo,
            VentasTransferenciaPeriodo = ventasTransfPeriodo,
            TotalVentasPeriodo = ventasTotalPeriodo,
            ConteoTicketsPeriodo = conteoTicketsPeriodo,
            EfectivoEsperadoPeriodo = efectivoEsperadoPeriodo
        };
    }

    /// <summary>
    /// Registra un corte de caja y opcionalmente cierra el turno actual.
    /// </summary>
    public async Task<string> RegistrarCorteAsync(CorteCaja corte, bool cerrarTurno = true)
    {
        // The cut insert, the optional shift close and the sync event run on one connection and
        // one transaction. The catch only rethrows, so any failure leaves the transaction
        // uncommitted when it is disposed.
        using var conexion = await _conexion.AbrirConexionAsync();
        using var transaccion = await conexion.BeginTransactionAsync();

        try
        {
            // Missing id, closing time and start time are filled in on the caller's object: a
            // 32-character hex GUID and the current UTC time. The queued event therefore
            // serializes the final values.
            if (string.IsNullOrEmpty(corte.CorteId))
            {
                corte.CorteId = Guid.NewGuid().ToString("N");
            }
            if (corte.CerradoEn == default)
            {
                corte.CerradoEn = DateTime.UtcNow;
            }
            if (corte.IniciadoEn == default)
            {
                corte.IniciadoEn = DateTime.UtcNow;
            }

            // Resolver TurnoId si el caller no lo proveyó (ej: cortes completos desde la pantalla de Cortes)
            if (string.IsNullOrEmpty(corte.TurnoId))
            {
                // When the caller gives no shift, the newest open shift of the caja is looked up
                // inside the transaction. If there is none, TurnoId becomes an empty string
                // instead of null.
                const string turnoActivoSql = "SELECT turno_id FROM caja_turnos WHERE caja_id = @CajaId AND estado = 'abierto' ORDER BY abierto_en DESC ROWS 1;";
                corte.TurnoId = await conexion.QueryFirstOrDefaultAsync<string>(turnoActivoSql, new { corte.CajaId, }, transaccion) ?? string.Empty;
            }

            // EfectivoDeclarado fills both monto_real and efectivo_declarado, and EfectivoEsperado
            // fills monto_esperado. The partial-cut rows in the kardex read monto_real.
            const string insertSql = @"INSERT INTO caja_cortes (
                    corte_id, turno_id, folio, caja_id, sucursal_id, usuario_id, tipo,
                    monto_esperado, monto_real, fondo_inicial, total_ventas, total_efectivo, total_tarjeta, total_transferencia, total_credito, total_vales, total_cancelaciones,
                    conteo_tickets, efectivo_declarado, diferencia, observaciones, iniciado_en, cerrado_en
                ) VALUES (
                    @CorteId, @TurnoId, @Folio, @CajaId, @SucursalId, @UsuarioId, @Tipo,
                    @EfectivoEsperado, @EfectivoDeclarado, @FondoInicial, @TotalVentas, @TotalEfectivo, @TotalTarjeta, @TotalTransferencia, @TotalCredito, @TotalVales, @TotalCancelaciones,
                    @ConteoTickets, @EfectivoDeclarado, @Diferencia, @Observaciones, @IniciadoEn, @CerradoEn
                );";

            await conexion.ExecuteAsync(insertSql, corte, transaccion);

            // Passing false records a cut without closing the shift, as for a partial cut, and
            // skips both the update and the mirror.
            if (cerrarTurno)
            {
                // The OR branch closes the named shift and also any shift of the same caja still
                // marked 'abierto'. With an empty TurnoId, only open shifts of the caja match, and
                // all of them are closed with this cut's id and time.
                const string updateTurnoSql = @"
                UPDATE caja_turnos 
                SET estado = 'cerrado', cerrado_en = @CerradoEn, corte_id = @CorteId
                WHERE (turno_id = @TurnoId AND caja_id = @CajaId) OR (caja_id = @CajaId AND estado = 'abierto');";

                await conexion.ExecuteAsync(updateTurnoSql, new { corte.CajaId, corte.TurnoId, corte.CorteId, corte.CerradoEn }, transaccion);

                // Espejar cierre de turno en la base local de contingencia
                if (_conexion is GalneRen.Datos.ConexionBD.ConexionResiliente resiliente && _servicioEstado != null && _servicioEstado.EsClienteLan && _servicioEstado.EstadoActual == EstadoConexionServidor.EnLinea)
                {
                    try
                    {
                        using var conRespaldo = await resiliente.Respaldo.AbrirConexionAsync();
                        // The mirror runs on the backup connection outside the main transaction
                        // and before the commit, so it is not undone if the sync event or the
                        // commit fails afterwards. Its own failure is only logged.
                        await conRespaldo.ExecuteAsync(updateTurnoSql, new { corte.CajaId, corte.TurnoId, corte.CorteId, corte.CerradoEn });
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Warning(ex, "No se pudo espejar el cierre de turno en la base local de contingencia.");
                    }
                }
            }

            // The event is queued after the optional close and inside the transaction, so the cut
            // row and its event commit together.
            var destinoSync = ObtenerDestinoSyncActual("cortes");
            if (!string.IsNullOrEmpty(destinoSync))
            {
                await HelperSyncPendientes.EncolarEventoAsync(
                    conexion, transaccion,
                    "caja_corte_creado",
                    "caja_cortes",
                    corte.CorteId,
                    JsonSerializer.Serialize(corte),
                    destinoSync);
            }

            await transaccion.CommitAsync();
            return corte.CorteId;
        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// Obtiene un corte de caja por su folio o ID único.
    /// </summary>
    public async Task<CorteCaja?> ObtenerCortePorIdAsync(string corteId)
    {
        using var conexion = await _conexion.AbrirConexionAsync();
        // The engine decides both the row-limit syntax and whether the shift id is read from the
        // table.
        var isFirebird = _conexion.Motor == TipoMotorBd.Firebird;
        // The Firebird query uses ROWS 1 and reads turno_id. The other query uses LIMIT 1 and
        // selects an empty string as TurnoId, so on that engine the returned cut always has an
        // empty TurnoId. Both fall back from folio to corte_id.
        var sql = isFirebird
            ? @"SELECT 
                c.corte_id            AS CorteId,
                c.turno_id            AS TurnoId,
                COALESCE(c.folio, c.corte_id) AS Folio,
                c.caja_id             AS CajaId,
                c.sucursal_id         AS SucursalId,
                c.usuario_id          AS UsuarioId,
                c.tipo                AS Tipo,
                c.fondo_inicial       AS FondoInicial,
                c.total_ventas        AS TotalVentas,
                c.total_efectivo      AS TotalEfectivo,
                c.total_tarjeta       AS TotalTarjeta,
                c.total_transferencia AS TotalTransferencia,
                c.total_vales         AS TotalVales,
                c.total_cancelaciones AS TotalCancelaciones,
                c.conteo_tickets      AS ConteoTickets,
                c.monto_esperado      AS EfectivoEsperado,
                c.efectivo_declarado  AS EfectivoDeclarado,
                c.diferencia          AS Diferencia,
                c.observaciones       AS Observaciones,
                c.iniciado_en         AS IniciadoEn,
                c.cerrado_en          AS CerradoEn,
                c.efectivo_rectificado   AS EfectivoRectificado,
                c.diferencia_rectificada AS DiferenciaRectificada,
                c.motivo_rectificacion   AS MotivoRectificacion,
                c.rectificado_por_usuario_id AS RectificadoPorUsuarioId,
                ur.nombre                AS RectificadoPorNombre,
                c.rectificado_en         AS RectificadoEn
            FROM caja_cortes c
            LEFT JOIN auth_usuarios ur ON c.rectificado_por_usuario_id = ur.usuario_id
            WHERE c.corte_id = @corteId ROWS 1;"
            : @"SELECT 
                c.corte_id            AS CorteId,
                ''                    AS TurnoId,
                COALESCE(c.folio, c.corte_id) AS Folio,
                c.caja_id             AS CajaId,
                c.sucursal_id         AS SucursalId,
                c.usuario_id          AS UsuarioId,
                c.tipo                AS Tipo,
                c.fondo_inicial       AS FondoInicial,
                c.total_ventas        AS TotalVentas,
                c.total_efectivo      AS TotalEfectivo,
                c.total_tarjeta       AS TotalTarjeta,
                c.total_transferencia AS TotalTransferencia,
                c.total_vales         AS TotalVales,
                c.total_cancelaciones AS TotalCancelaciones,
                c.conteo_tickets      AS ConteoTickets,
                c.monto_esperado      AS EfectivoEsperado,
                c.efectivo_declarado  AS EfectivoDeclarado,
                c.diferencia          AS Diferencia,
                c.observaciones       AS Observaciones,
                c.iniciado_en         AS IniciadoEn,
                c.cerrado_en          AS CerradoEn,
                c.efectivo_rectificado   AS EfectivoRectificado,
                c.diferencia_rectificada AS DiferenciaRectificada,
                c.motivo_rectificacion   AS MotivoRectificacion,
                c.rectificado_por_usuario_id AS RectificadoPorUsuarioId,
                ur.nombre                AS RectificadoPorNombre,
                c.rectificado_en         AS RectificadoEn
            FROM caja_cortes c
            LEFT JOIN auth_usuarios ur ON c.rectificado_por_usuario_id = ur.usuario_id
            WHERE c.corte_id = @corteId LIMIT 1;";

        // Numeric columns land in object-typed DTO properties, so whatever type the provider
        // returns can be converted by AConvertirInt below.
        var resultado = await conexion.QueryFirstOrDefaultAsync<CorteCajaSqlDto>(sql, new { corteId });

        // An unknown id returns null.
        if (resultado == null) return null;

        // Amounts are kept as integer centavos in CorteCaja. AConvertirInt rounds any fractional
        // value, for example 1234.5 becomes 1234 under banker's rounding. Missing dates become the
        // current local time.
        return new CorteCaja
        {
            CorteId = resultado.CorteId,
            TurnoId = resultado.TurnoId ?? string.Empty,
            Folio = string.IsNullOrWhiteSpace(resultado.Folio) ? resultado.CorteId : resultado.Folio,
            CajaId = resultado.CajaId,
            SucursalId = resultado.SucursalId,
            UsuarioId = resultado.UsuarioId,
            Tipo = resultado.Tipo,
            FondoInicial = AConvertirInt(resultado.FondoInicial),
            TotalVentas = AConvertirInt(resultado.TotalVentas),
            TotalEfectivo = AConvertirInt(resultado.TotalEfectivo),
            TotalTarjeta = AConvertirInt(resultado.TotalTarjeta),
            TotalTransferencia = AConvertirInt(resultado.TotalTransferencia),
            TotalVales = AConvertirInt(resultado.TotalVales),
            TotalCancelaciones = AConvertirInt(resultado.TotalCancelaciones),
            ConteoTickets = AConvertirInt(resultado.ConteoTickets),
            EfectivoEsperado = AConvertirInt(resultado.EfectivoEsperado),
            EfectivoDeclarado = AConvertirInt(resultado.EfectivoDeclarado),
            Diferencia = AConvertirInt(resultado.Diferencia),
            Observaciones = resultado.Observaciones,
            IniciadoEn = ParsearFecha(resultado.IniciadoEn, DateTime.Now),
            CerradoEn = ParsearFecha(resultado.CerradoEn, DateTime.Now),
            
            // Rectificaciones
            EfectivoRectificado = AConvertirIntNullable(resultado.EfectivoRectificado),
            DiferenciaRectificada = AConvertirIntNullable(resultado.DiferenciaRectificada),
            MotivoRectificacion = resultado.MotivoRectificacion,
            RectificadoPorUsuarioId = resultado.RectificadoPorUsuarioId,
            RectificadoPorNombre = resultado.RectificadoPorNombre,
            RectificadoEn = ParsearFechaNullable(resultado.RectificadoEn)
        };
    }

    /// <summary>
    /// Ejecuta la rectificación de arqueo de un corte cerrado.
    /// </summary>
    public async Task<bool> RectificarArqueoCorteAsync(
        string corteId, 
        int efectivoRectificadoCentavos, 
        int diferenciaRectificadaCentavos, 
        string motivo, 
        string usuarioId, 
        DateTime rectificadoEn)
    {
        // Only the rectification columns are overwritten. The original declared cash and
        // difference stay as recorded, and a second call replaces the previous rectification.
        using var conexion = await _conexion.AbrirConexionAsync();
        const string sql = @"
            UPDATE caja_cortes
            SET efectivo_rectificado = @efectivoRectificadoCentavos,
                diferencia_rectificada = @diferenciaRectificadaCentavos,
                motivo_rectificacion = @motivo,
                rectificado_por_usuario_id = @usuarioId,
                rectificado_en = @rectificadoEn
            WHERE corte_id = @corteId;";

        // This update runs without a transaction and without queuing a sync event.
        var filas = await conexion.ExecuteAsync(sql, new
        {
            corteId,
            efectivoRectificadoCentavos,
            diferenciaRectificadaCentavos,
            motivo,
            usuarioId,
            rectificadoEn
        });

        // Returns false when no cut has that id, and true when at least one row was updated.
        return filas > 0;
    }

    /// <summary>
    /// Recupera el historial de cortes X y Z. Filtros por fecha y caja.
    /// </summary>
    public async Task<IEnumerable<DtoHistorialCorte>> ObtenerHistorialCortesAsync(string? cajaId = null, DateTime? desde = null, DateTime? hasta = null)
    {
        // The filters are optional. A null parameter turns its condition into IS NULL, which
        // disables it, so calling with no arguments lists cuts of every caja.
        using var conexion = await _conexion.AbrirConexionAsync();

        // The date filters compare against cerrado_en, both bounds inclusive. ROWS 100 with ORDER
        // BY cerrado_en DESC returns at most the 100 newest matching cuts.
        const string sql = @"
            SELECT 
                c.corte_id            AS CorteId,
                COALESCE(c.folio, c.corte_id) AS Folio,
                c.caja_id             AS CajaId,
                COALESCE(cj.nombre, 'Caja Principal') AS CajaNombre,
                c.usuario_id          AS UsuarioId,
                COALESCE(u.nombre, 'Usuario')         AS UsuarioNombre,
                c.tipo                AS Tipo,
                c.fondo_inicial       AS FondoInicialCentavos,
                c.total_ventas        AS TotalVentasCentavos,
                c.total_efectivo      AS TotalEfectivoCentavos,
                c.total_tarjeta       AS TotalTarjetaCentavos,
                c.total_transferencia AS TotalTransferenciaCentavos,
                c.conteo_tickets      AS ConteoTickets,
                c.monto_esperado      AS MontoEsperadoCentavos,
                c.efectivo_declarado  AS EfectivoDeclaradoCentavos,
                c.diferencia          AS DiferenciaCentavos,
                c.observaciones       AS Observaciones,
                c.iniciado_en         AS IniciadoEn,
                c.cerrado_en          AS CerradoEn,
                c.efectivo_rectificado   AS EfectivoRectificadoCentavos,
                c.diferencia_rectificada AS DiferenciaRectificadaCentavos,
                c.motivo_rectificacion   AS MotivoRectificacion,
                c.rectificado_por_usuario_id AS RectificadoPorUsuarioId,
                ur.nombre                AS RectificadoPorNombre,
                c.rectificado_en         AS RectificadoEn
            FROM caja_cortes c
            LEFT JOIN config_cajas cj ON c.caja_id = cj.caja_id
            LEFT JOIN auth_usuarios u ON c.usuario_id = u.usuario_id
            LEFT JOIN auth_usuarios ur ON c.rectificado_por_usuario_id = ur.usuario_id
            WHERE (@cajaId IS NULL OR c.caja_id = @cajaId)
              AND (@desde IS NULL OR c.cerrado_en >= @desde)
              AND (@hasta IS NULL OR c.cerrado_en <= @hasta)
            ORDER BY c.cerrado_en DESC ROWS 100;";

        // Rows are mapped into the shared HistorialCorteSqlDto, whose object-typed amount
        // properties accept any numeric type the provider returns.
        var resultado = await conexion.QueryAsync<HistorialCorteSqlDto>(sql, new { cajaId, desde, hasta });

        var lista = new List<DtoHistorialCorte>();
        foreach (var r in resultado)
        {
            // Stored centavos are converted to currency units, for example 123,450 becomes
            // 1,234.50. Nulls and unparseable values become 0 through AConvertirDecimal.
            decimal fondo = AConvertirDecimal(r.FondoInicialCentavos) / 100m;
            decimal ventas = AConvertirDecimal(r.TotalVentasCentavos) / 100m;
            decimal efectivo = AConvertirDecimal(r.TotalEfectivoCentavos) / 100m;
            decimal tarjeta = AConvertirDecimal(r.TotalTarjetaCentavos) / 100m;
            decimal transferencia = AConvertirDecimal(r.TotalTransferenciaCentavos) / 100m;
            int tickets = AConvertirInt(r.ConteoTickets);
            decimal esperado = AConvertirDecimal(r.MontoEsperadoCentavos) / 100m;
            decimal declarado = AConvertirDecimal(r.EfectivoDeclaradoCentavos) / 100m;
            decimal diff = AConvertirDecimal(r.DiferenciaCentavos) / 100m;
            DateTime inicio = ParsearFecha(r.IniciadoEn, DateTime.Now);
            DateTime fin = ParsearFecha(r.CerradoEn, DateTime.Now);

            // Rectified amounts stay null when the column is null, instead of becoming 0 like the
            // other amounts.
            decimal? efectivoRectif = r.EfectivoRectificadoCentavos != null ? AConvertirDecimal(r.EfectivoRectificadoCentavos) / 100m : null;
            decimal? diffRectif = r.DiferenciaRectificadaCentavos != null ? AConvertirDecimal(r.DiferenciaRectificadaCentavos) / 100m : null;

            // A blank folio falls back to the cut id and a blank tipo becomes "final". Blank caja
            // and user names get the same defaults as the SQL.
            lista.Add(new DtoHistorialCorte
            {
                CorteId = string.IsNullOrWhiteSpace(r.CorteId) ? string.Empty : r.CorteId,
                Folio = string.IsNullOrWhiteSpace(r.Folio) ? r.CorteId : r.Folio,
                CajaId = r.CajaId ?? string.Empty,
                CajaNombre = string.IsNullOrWhiteSpace(r.CajaNombre) ? "Caja Principal" : r.CajaNombre,
                UsuarioId = r.UsuarioId ?? string.Empty,
                UsuarioNombre = string.IsNullOrWhiteSpace(r.UsuarioNombre) ? "Usuario" : r.UsuarioNombre,
                Tipo = string.IsNullOrWhiteSpace(r.Tipo) ? "final" : r.Tipo,
                FondoInicial = fondo,
                TotalVentas = ventas,
                TotalEfectivo = efectivo,
                TotalTarjeta = tarjeta,
                TotalTransferencia = transferencia,
                ConteoTickets = tickets,
                EfectivoEsperado = esperado,
                EfectivoDeclarado = declarado,
                Diferencia = diff,
                Observaciones = r.Observaciones,
                IniciadoEn = inicio,
                CerradoEn = fin,
                EfectivoRectificado = efectivoRectif,
                DiferenciaRectificada = diffRectif,
                MotivoRectificacion = r.MotivoRectificacion,
                RectificadoPorNombre = r.RectificadoPorNombre,
                RectificadoEn = ParsearFechaNullable(r.RectificadoEn)
            });
        }

        return lista;
    }

    /// <summary>
    /// Obtiene el Kardex cronológico detallado de los movimientos de efectivo de un turno.
    /// </summary>
    public async Task<IEnumerable<DtoMovimientoKardexCaja>> ObtenerKardexTurnoAsync(string turnoId)
    {
        // Builds one list of rows from several sources, then sorts them and computes a running
        // drawer balance. The shift row is read first because its caja and time window drive the
        // sales query.
        using var conexion = await _conexion.AbrirConexionAsync();

        // 1. Obtener datos del turno (apertura e identificación de caja)
        const string turnoSql = @"
            SELECT 
                t.turno_id       AS TurnoId,
                t.caja_id        AS CajaId,
                COALESCE(c.nombre, 'Caja Principal') AS CajaNombre,
                t.usuario_id     AS UsuarioId,
                COALESCE(u.nombre, 'Cajero')         AS UsuarioNombre,
                t.fondo_inicial  AS FondoInicialCentavos,
                t.abierto_en     AS AbiertoEn,
                t.cerrado_en     AS CerradoEn
            FROM caja_turnos t
            LEFT JOIN config_cajas c ON t.caja_id = c.caja_id
            LEFT JOIN auth_usuarios u ON t.usuario_id = u.usuario_id
            WHERE t.turno_id = @turnoId
               OR t.turno_id = (SELECT FIRST 1 cc.turno_id FROM caja_cortes cc WHERE cc.corte_id = @turnoId)
            ROWS 1;";

        // The subquery lets the argument be either a shift id or a cut id; with a cut id, the
        // shift that cut belongs to is used. SELECT FIRST 1 and ROWS 1 are Firebird syntax.
        var turno = await conexion.QueryFirstOrDefaultAsync<TurnoResumenSqlDto>(turnoSql, new { turnoId });
        // An unknown id yields an empty sequence. ObtenerConciliacionTurnoAsync relies on this to
        // return null.
        if (turno == null) return Enumerable.Empty<DtoMovimientoKardexCaja>();

        // The resolved shift id is used from here on, so movement and cut queries work even when a
        // cut id was passed in.
        string idTurnoReal = turno.TurnoId ?? turnoId;
        string cajaIdReal = turno.CajaId ?? string.Empty;

        decimal fondoCentavos = AConvertirDecimal(turno.FondoInicialCentavos);
        // The opening time falls back to today's date and the closing time to now when their
        // values cannot be read.
        var abiertoEnLocal = ParsearFecha(turno.AbiertoEn, DateTime.Today);
        var cerradoEnLocal = turno.CerradoEn != null ? ParsearFecha(turno.CerradoEn, DateTime.Now) : (DateTime?)null;

        // Mapeo en UTC de intervalos locales para consultas SQL de ventas con desplazamiento de 15s
        var abiertoEnParam = DateTime.SpecifyKind(abiertoEnLocal, DateTimeKind.Local).ToUniversalTime().AddSeconds(-15);
        // The widened window matches ObtenerResumenTurnoAsync: the opening is moved 15 seconds
        // earlier and, for a closed shift, the closing 15 seconds later, both in UTC.
        DateTime? cerradoEnParam = null;
        if (cerradoEnLocal != null)
        {
            cerradoEnParam = DateTime.SpecifyKind(cerradoEnLocal.Value, DateTimeKind.Local).ToUniversalTime().AddSeconds(15);
        }

        // The opening float row added next always sets the starting balance, whatever its position
        // in the unsorted list.
        var kardex = new List<DtoMovimientoKardexCaja>();

        // 2. Movimiento de apertura de turno (Fondo inicial)
        kardex.Add(new DtoMovimientoKardexCaja
        {
            Id = idTurnoReal,
            FechaHora = abiertoEnLocal,
            Tipo = "apertura",
            Referencia = "Apertura",
            FormaPago = "Efectivo",
            Concepto = "Fondo inicial asignado al cajón",
            Monto = fondoCentavos / 100m,
            UsuarioNombre = turno.UsuarioNombre,
            EsIngresoEfectivo = true,
            EsEgresoEfectivo = false,
            EsSoloInformativo = false
        });

        // 3. Movimientos manuales de efectivo (Entradas, Retiros de Seguridad, Salidas y Devoluciones por Cancelación de Ticket manual)
        const string movsSql = @"
            SELECT 
                m.movimiento_id AS MovimientoId,
                m.tipo AS Tipo,
                m.monto AS MontoCentavos,
                COALESCE(m.concepto, m.motivo) AS Concepto,
                m.ocurrido_en AS OcurridoEn,
                COALESCE(u.nombre, 'Cajero') AS UsuarioNombre
            FROM caja_movimientos m
            LEFT JOIN auth_usuarios u ON m.usuario_id = u.usuario_id
            WHERE m.turno_id = @idTurnoReal
            ORDER BY m.ocurrido_en ASC;";

        // COALESCE(concepto, motivo) supplies a description on databases where only motivo was
        // filled.
        var movs = await conexion.QueryAsync<MovimientoKardexSqlDto>(movsSql, new { idTurnoReal });
        foreach (var m in movs)
        {
            decimal mCentavos = AConvertirDecimal(m.MontoCentavos);
            decimal monto = mCentavos / 100m;
            var fecha = ParsearFecha(m.OcurridoEn, DateTime.Now);
            // A null tipo is treated as an entrada. The tipo is trimmed and lowercased so stored
            // case and spacing do not matter.
            var tipo = (m.Tipo ?? "entrada").Trim().ToLowerInvariant();
            var concepto = m.Concepto ?? string.Empty;

            // Entries keep a positive amount and count as cash income.
            if (tipo == "entrada")
            {
                kardex.Add(new DtoMovimientoKardexCaja
                {
                    Id = m.MovimientoId,
                    FechaHora = fecha,
                    Tipo = "entrada",
                    Referencia = "Entrada",
                    FormaPago = "Efectivo",
                    Concepto = string.IsNullOrWhiteSpace(concepto) ? "Entrada de efectivo a caja" : concepto,
                    Monto = monto,
                    UsuarioNombre = m.UsuarioNombre,
                    EsIngresoEfectivo = true,
                    EsEgresoEfectivo = false,
                    EsSoloInformativo = false
                });
            }
            else if (tipo == "retiro_seguridad" ||
                     tipo == "retiro")
            {
                // Both 'retiro' and 'retiro_seguridad' become a "retiro" row with a negative
                // amount that counts as cash outflow.
                kardex.Add(new DtoMovimientoKardexCaja
                {
                    Id = m.MovimientoId,
                    FechaHora = fecha,
                    Tipo = "retiro",
                    Referencia = "Retiro",
                    FormaPago = "Efectivo",
                    Concepto = string.IsNullOrWhiteSpace(concepto) ? "Retiro de seguridad" : concepto,
                    Monto = -monto,
                    UsuarioNombre = m.UsuarioNombre,
                    EsIngresoEfectivo = false,
                    EsEgresoEfectivo = true,
                    EsSoloInformativo = false
                });
            }
            else
            {
                // Salida genérica o devolución de efectivo
                bool esDevolucion = tipo == "devolucion" ||
                                    tipo == "reembolso" ||
                                    concepto.Contains("devoluc", StringComparison.OrdinalIgnoreCase) ||
                                    concepto.Contains("reembols", StringComparison.OrdinalIgnoreCase) ||
                                    concepto.Contains("cancelac", StringComparison.OrdinalIgnoreCase) ||
                                    (m.Motivo != null && m.Motivo.ToString()!.Contains("cancelac", StringComparison.OrdinalIgnoreCase));

                // Any other tipo is an outflow. It is labelled a refund when the tipo is
                // 'devolucion' or 'reembolso', or when the description (or motivo) contains
                // "devoluc", "reembols" or "cancelac" in any case. Otherwise it is a plain
                // "salida".
                var reference = esDevolucion ? "Devolución" : "Salida";
                if (esDevolucion && !string.IsNullOrWhiteSpace(concepto))
                {
                    // For refunds, a ticket id is taken from the description. For example,
                    // "Devolucion ticket A-102" gives the reference "Ticket #A-102"; without a
                    // match, the reference stays "Devolución".
                    var match = Regex.Match(concepto, @"ticket\s+([A-Za-z0-9\-]+)", RegexOptions.IgnoreCase);
                    if (match.Success)
                    {
                        reference = $"Ticket #{match.Groups[1].Value}";
                    }
                }

                // Refunds and outflows both count as cash outflows with a negative amount. Only
                // the Tipo and the default description differ, which the reconciliation uses to
                // total them separately.
                kardex.Add(new DtoMovimientoKardexCaja
                {
                    Id = m.MovimientoId,
                    FechaHora = fecha,
                    Tipo = esDevolucion ? "devolucion" : "salida",
                    Referencia = reference,
                    FormaPago = "Efectivo",
                    Concepto = string.IsNullOrWhiteSpace(concepto) ? (esDevolucion ? "Reembolso en efectivo" : "Salida de efectivo") : concepto,
                    Monto = -monto,
                    UsuarioNombre = m.UsuarioNombre,
                    EsIngresoEfectivo = false,
                    EsEgresoEfectivo = true,
                    EsSoloInformativo = false
                });
            }
        }

        // 4. Ventas y sus formas de pago core del turno
        string ventasSql = @"
            SELECT 
                t.ticket_id AS TicketId,
                COALESCE(t.folio, t.ticket_id) AS Folio,
                t.creado_en AS CreadoEn,
                t.estado AS Estado,
                t.cancelado_en AS CanceladoEn,
                t.motivo_cancelacion AS MotivoCancelacion,
                t.total AS TotalTicketCentavos,
                COALESCE(u.nombre, 'Cajero') AS UsuarioNombre,
                COALESCE(uc.nombre, 'Supervisor') AS CanceladoPorNombre,
                p.pago_id AS PagoId,
                COALESCE(p.forma_pago, 'efectivo') AS FormaPago,
                (COALESCE(p.monto, t.total) - COALESCE(p.cambio, 0)) AS MontoNetoCentavos
            FROM ventas_tickets t
            LEFT JOIN ventas_pagos p ON t.ticket_id = p.ticket_id
            LEFT JOIN auth_usuarios u ON t.usuario_id = u.usuario_id
            LEFT JOIN auth_usuarios uc ON t.cancelado_por = uc.usuario_id
            WHERE t.caja_id = @cajaId
              AND t.creado_en >= @abiertoEn" + (cerradoEnLocal != null ? " AND t.creado_en <= @cerradoEn" : "") + " ORDER BY t.creado_en ASC;";

        // The left join to payments produces one row per payment, and one row for a ticket with no
        // payments, whose amount is then the ticket total as cash. Cancelled and voided tickets
        // are included here, unlike the summary queries.
        var ventas = await conexion.QueryAsync<VentaKardexSqlDto>(ventasSql, new
        {
            cajaId = cajaIdReal,
            abiertoEn = abiertoEnParam,
            cerradoEn = cerradoEnParam
        });

        foreach (var v in ventas)
        {
            var fechaVenta = ParsearFecha(v.CreadoEn, DateTime.Now);
            // The net amount per payment row is the payment minus its change, in centavos,
            // converted to currency units.
            decimal montoNetoCentavos = AConvertirDecimal(v.MontoNetoCentavos);
            decimal montoNeto = montoNetoCentavos / 100m;
            // A missing payment form is read as cash.
            var formaPagoRaw = (v.FormaPago ?? "efectivo").Trim().ToLowerInvariant();
            
            // Tickets without a folio show "S/F" in the reference and description.
            var folioTicket = string.IsNullOrWhiteSpace(v.Folio) ? "S/F" : v.Folio;
            var reference = $"Ticket #{folioTicket}";

            bool esEfectivo = formaPagoRaw == "efectivo";
            // Card variants are grouped as "Tarjeta". Known forms get fixed capitalised labels,
            // and unknown ones just get their first letter upper-cased, so "cheque" becomes
            // "Cheque". The reconciliation matches these exact labels.
            string formaPagoNormalizado = formaPagoRaw switch
            {
                "efectivo" => "Efectivo",
                "tarjeta_credito" or "tarjeta_debito" or "tarjeta" => "Tarjeta",
                "transferencia" => "Transferencia",
                "credito" => "Credito",
                "vales" => "Vales",
                _ => formaPagoRaw.Length > 0 ? char.ToUpperInvariant(formaPagoRaw[0]) + formaPagoRaw.Substring(1) : formaPagoRaw
            };

            string concepto = $"Cobro Ticket #{folioTicket} ({formaPagoNormalizado})";

            // Cancelled or voided state is compared case-insensitively.
            bool esCancelado = string.Equals(v.Estado, "cancelado", StringComparison.OrdinalIgnoreCase) || string.Equals(v.Estado, "anulado", StringComparison.OrdinalIgnoreCase);

            // Fila cronológica de la venta/ingreso
            kardex.Add(new DtoMovimientoKardexCaja
            {
                Id = v.PagoId ?? v.TicketId,
                TicketId = v.TicketId,
                FechaHora = fechaVenta,
                Tipo = "venta",
                Referencia = reference,
                FormaPago = formaPagoNormalizado,
                Concepto = concepto,
                Monto = montoNeto,
                UsuarioNombre = v.UsuarioNombre,
                EsIngresoEfectivo = esEfectivo,
                EsEgresoEfectivo = false,
                EsSoloInformativo = !esEfectivo,
                EsCancelado = esCancelado
            });

            // Fila cronológica de la cancelación si está anulado
            if (esCancelado && !esEfectivo)
            {
                // Cancellation rows are added only for non-cash payments. They are informative,
                // dated by cancelado_en or by the sale time when that is missing, and carry the
                // negative amount so the reconciliation can net them per form.
                var fechaCancel = ParsearFecha(v.CanceladoEn, fechaVenta);
                kardex.Add(new DtoMovimientoKardexCaja
                {
                    Id = "cancel_" + (v.PagoId ?? v.TicketId),
                    TicketId = v.TicketId,
                    FechaHora = fechaCancel,
                    Tipo = "devolucion",
                    Referencia = reference,
                    FormaPago = formaPagoNormalizado,
                    Concepto = $"Cancelación Ticket #{folioTicket} ({formaPagoNormalizado})",
                    Monto = -montoNeto,
                    UsuarioNombre = string.IsNullOrWhiteSpace(v.CanceladoPorNombre) ? v.UsuarioNombre : v.CanceladoPorNombre,
                    EsIngresoEfectivo = false,
                    EsEgresoEfectivo = false,
                    EsSoloInformativo = true,
                    EsCancelado = true
                });
            }
        }

        // 5. Cortes parciales X emitidos durante este turno
        const string cortesParcialesSql = @"
            SELECT 
                c.corte_id AS CorteId,
                COALESCE(c.folio, c.corte_id) AS Folio,
                c.tipo AS Tipo,
                c.monto_real AS MontoRealCentavos,
                c.cerrado_en AS CerradoEn,
                COALESCE(u.nombre, 'Cajero') AS UsuarioNombre
            FROM caja_cortes c
            LEFT JOIN auth_usuarios u ON c.usuario_id = u.usuario_id
            WHERE c.turno_id = @idTurnoReal AND LOWER(c.tipo) IN ('parcial', 'x')
            ORDER BY c.cerrado_en ASC;";

        // Partial cuts of the resolved shift are listed with their declared cash (monto_real) as
        // informative rows, so they never change the running balance.
        var cortesParc = await conexion.QueryAsync<CorteParcialKardexSqlDto>(cortesParcialesSql, new { idTurnoReal });
        foreach (var c in cortesParc)
        {
            // A cut whose closing time cannot be read is dated now, which places it at the end
            // after sorting.
            var fechaCorte = ParsearFecha(c.CerradoEn, DateTime.Now);
            decimal montoRealCentavos = AConvertirDecimal(c.MontoRealCentavos);
            decimal montoArqueo = montoRealCentavos / 100m;

            kardex.Add(new DtoMovimientoKardexCaja
            {
                Id = c.CorteId,
                FechaHora = fechaCorte,
                Tipo = "corte_parcial",
                Referencia = $"Corte {c.Folio}",
                FormaPago = "Arqueo",
                Concepto = $"Corte Parcial X (Folio {c.Folio})",
                Monto = montoArqueo,
                UsuarioNombre = c.UsuarioNombre,
                EsIngresoEfectivo = false,
                EsEgresoEfectivo = false,
                EsSoloInformativo = true
            });
        }

        // 6. Ordenar cronológicamente y calcular Saldo de Cajón Acumulado
        var kardexOrdenado = kardex
            .OrderBy(x => x.FechaHora)
            .ThenBy(x => x.Tipo == "apertura" ? 0 : 1)
            .ToList();

        // After sorting by time, with the opening row first on equal times, the balance starts at
        // the opening float. Cash income adds and cash outflow subtracts absolute values, and
        // informative rows repeat the previous balance. Example: float 500, entrada 100 gives 600,
        // cash sale 250 gives 850, retiro -300 gives 550, card sale stays 550.
        decimal saldoAcumulado = 0;
        var kardexConSaldo = new List<DtoMovimientoKardexCaja>(kardexOrdenado.Count);
        foreach (var item in kardexOrdenado)
        {
            if (item.Tipo == "apertura")
            {
                // The opening row sets the balance instead of adding to it, so rows sorted before
                // it start from zero.
                saldoAcumulado = item.Monto;
            }
            else if (item.EsIngresoEfectivo)
            {
                saldoAcumulado += Math.Abs(item.Monto);
            }
            else if (item.EsEgresoEfectivo)
            {
                saldoAcumulado -= Math.Abs(item.Monto);
            }

            // The with expression produces a copy of each row carrying its balance, leaving the
            // unsorted rows untouched.
            kardexConSaldo.Add(item with { SaldoCajon = saldoAcumulado });
        }

        return kardexConSaldo;
    }

    /// <summary>
    /// Obtiene la conciliación detallada del cajón de manera agrupada.
    /// </summary>
    public async Task<DtoConciliacionCajaTurno?> ObtenerConciliacionTurnoAsync(string turnoId)
    {
        // Every figure here is derived from the kardex rows, so their Tipo values, FormaPago
        // labels and flags determine these totals.
        var kardex = (await ObtenerKardexTurnoAsync(turnoId)).ToList();
        // An empty kardex means the shift or cut id was not found. Any existing shift yields at
        // least the opening row.
        if (kardex.Count == 0) return null;

        // The opening row's amount is the initial float in currency units.
        decimal fondoInicial = kardex.FirstOrDefault(k => k.Tipo == "apertura")?.Monto ?? 0;

        // 1. Ventas Efectivo
        var ventasEfectivoTickets = kardex.Where(k => k.Tipo == "venta" && k.EsIngresoEfectivo).ToList();
        // The cash sales total includes cancelled cash sales, since they stay as cash-income sale
        // rows. The ticket count excludes cancelled rows and counts each ticket once even with
        // several payments.
        decimal totalVentasEfectivo = ventasEfectivoTickets.Sum(k => k.Monto);
        int conteoTicketsEfectivo = ventasEfectivoTickets.Where(k => !k.EsCancelado).Select(k => k.TicketId).Where(id => !string.IsNullOrEmpty(id)).Distinct().Count();

        // 2. Entradas en Efectivo
        var entradasEfectivo = kardex.Where(k => k.Tipo == "entrada").ToList();
        // Entry amounts are already positive, so they are summed as they are.
        decimal totalEntradasEfectivo = entradasEfectivo.Sum(k => k.Monto);
        int conteoEntradas = entradasEfectivo.Count;

        // 3. Salidas en Efectivo
        var salidasEfectivo = kardex.Where(k => k.Tipo == "salida").ToList();
        // Outflow and withdrawal rows carry negative amounts, so absolute values are summed to
        // report positive totals.
        decimal totalSalidasEfectivo = salidasEfectivo.Sum(k => Math.Abs(k.Monto));
        int conteoSalidas = salidasEfectivo.Count;

        // 4. Retiros de Seguridad
        var retirosEfectivo = kardex.Where(k => k.Tipo == "retiro").ToList();
        decimal totalRetirosEfectivo = retirosEfectivo.Sum(k => Math.Abs(k.Monto));
        int conteoRetiros = retirosEfectivo.Count;

        // 5. Devoluciones o Cancelaciones de Efectivo
        var devolucionesEfectivo = kardex.Where(k => k.Tipo == "devolucion" && k.EsEgresoEfectivo).ToList();
        // Only refunds flagged as cash outflow are counted, meaning manual refund movements.
        // Cancellation rows of non-cash sales are informative and are netted per form below.
        decimal totalDevolucionesEfectivo = devolucionesEfectivo.Sum(k => Math.Abs(k.Monto));
        int conteoDevoluciones = devolucionesEfectivo.Count;

        // 6. Ventas Tarjeta (Crédito y Débito)
        var ventasTarjetaList = kardex.Where(k => k.Tipo == "venta" && k.FormaPago == "Tarjeta").ToList();
        // Card sales are netted against card cancellation rows and clamped at zero. Example: card
        // sales 900 and card cancellations 200 give 700. Transfers, credit and vouchers below
        // follow the same pattern.
        decimal totalDevolucionesTarjeta = kardex.Where(k => k.Tipo == "devolucion" && k.FormaPago == "Tarjeta").Sum(k => Math.Abs(k.Monto));
        decimal totalVentasTarjeta = Math.Max(0, ventasTarjetaList.Sum(k => k.Monto) - totalDevolucionesTarjeta); // Neto
        int conteoTicketsTarjeta = ventasTarjetaList.Where(k => !k.EsCancelado).Select(k => k.TicketId).Where(id => !string.IsNullOrEmpty(id)).Distinct().Count();

        // 7. Ventas Transferencia
        var ventasTransferenciaList = kardex.Where(k => k.Tipo == "venta" && k.FormaPago == "Transferencia").ToList();
        decimal totalDevolucionesTransf = kardex.Where(k => k.Tipo == "devolucion" && k.FormaPago == "Transferencia").Sum(k => Math.Abs(k.Monto));
        decimal totalVentasTransf = Math.Max(0, ventasTransferenciaList.Sum(k => k.Monto) - totalDevolucionesTransf); // Neto
        int conteoTicketsTransferencia = ventasTransferenciaList.Where(k => !k.EsCancelado).Select(k => k.TicketId).Where(id => !string.IsNullOrEmpty(id)).Distinct().Count();

        // 8. Ventas Crédito
        var ventasCreditoList = kardex.Where(k => k.Tipo == "venta" && k.FormaPago == "Credito").ToList();
        decimal totalDevolucionesCredito = kardex.Where(k => k.Tipo == "devolucion" && k.FormaPago == "Credito").Sum(k => Math.Abs(k.Monto));
        decimal totalVentasCredito = Math.Max(0, ventasCreditoList.Sum(k => k.Monto) - totalDevolucionesCredito); // Neto
        int conteoTicketsCredito = ventasCreditoList.Where(k => !k.EsCancelado).Select(k => k.TicketId).Where(id => !string.IsNullOrEmpty(id)).Distinct().Count();

        // 9. Ventas Vales
        var ventasValesList = kardex.Where(k => k.Tipo == "venta" && k.FormaPago == "Vales").ToList();
        decimal totalDevolucionesVales = kardex.Where(k => k.Tipo == "devolucion" && k.FormaPago == "Vales").Sum(k => Math.Abs(k.Monto));
        decimal totalVentasVales = Math.Max(0, ventasValesList.Sum(k => k.Monto) - totalDevolucionesVales); // Neto
        int conteoTicketsVales = ventasValesList.Where(k => !k.EsCancelado).Select(k => k.TicketId).Where(id => !string.IsNullOrEmpty(id)).Distinct().Count();

        // 10. Otros / Cheques
        decimal totalVentasOtros = kardex.Where(k => k.Tipo == "venta" && !k.EsIngresoEfectivo &&
                                                     k.FormaPago != "Tarjeta" && k.FormaPago != "Transferencia" &&
                                                     k.FormaPago != "Credito" && k.FormaPago != "Vales").Sum(k => k.Monto);

        // 11. Cancelaciones / Anulaciones (Solo Informativas)
        int totalCancelaciones = kardex.Where(k => k.Tipo == "venta" && k.EsCancelado)
                                       .Select(k => k.TicketId).Where(id => !string.IsNullOrEmpty(id)).Distinct().Count();

        // All amounts are in currency units, as taken from the kardex.
        return new DtoConciliacionCajaTurno
        {
            FondoInicial = fondoInicial,
            VentasEfectivo = totalVentasEfectivo,
            ConteoTicketsEfectivo = conteoTicketsEfectivo,
            EntradasEfectivo = totalEntradasEfectivo,
            ConteoEntradas = conteoEntradas,
            SalidasEfectivo = totalSalidasEfectivo,
            ConteoSalidas = conteoSalidas,
            RetirosEfectivo = totalRetirosEfectivo,
            ConteoRetiros = conteoRetiros,
            DevolucionesEfectivo = totalDevolucionesEfectivo,
            ConteoDevoluciones = conteoDevoluciones,
            VentasTarjeta = totalVentasTarjeta,
            ConteoTicketsTarjeta = conteoTicketsTarjeta,
            VentasTransferencia = totalVentasTransf,
            ConteoTicketsTransferencia = conteoTicketsTransferencia,
            VentasCredito = totalVentasCredito,
            ConteoTicketsCredito = conteoTicketsCredito,
            VentasVales = totalVentasVales,
            ConteoTicketsVales = conteoTicketsVales,
            VentasOtros = totalVentasOtros,
            TotalCancelaciones = totalCancelaciones
        };
    }

    /// <summary>
    /// A single wrapper around the shared date helper, so every date read in this repository uses
    /// the same conversion and an explicit fallback.
    /// </summary>
    private static DateTime ParsearFecha(object? obj, DateTime porDefecto)
    {
        return ManejadorFechasGalneRen.AFechaLocal(obj, porDefecto);
    }

    /// <summary>
    /// Accepts any type a database provider may return for a numeric column. Null and DBNull give
    /// 0, and known numeric types are converted directly. Explicit casts from BigInteger or double
    /// throw OverflowException when the value does not fit in decimal.
    /// </summary>
    private static decimal AConvertirDecimal(object? val)
    {
        if (val == null || val is DBNull) return 0;
        if (val is decimal d) return d;
        if (val is BigInteger bi) return (decimal)bi;
        if (val is int i) return i;
        if (val is long l) return l;
        if (val is double db) return (decimal)db;
        if (val is float f) return (decimal)f;
        if (val is short s) return s;
        // Other values are read as text, first with the invariant culture and then with the
        // current culture. For example, "1234.50" parses as 1234.50 on the first try. Text that
        // parses under neither gives 0.
        var str = val.ToString();
        if (string.IsNullOrWhiteSpace(str)) return 0;
        if (decimal.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out var res))
            return res;
        if (decimal.TryParse(str, NumberStyles.Any, CultureInfo.CurrentCulture, out res))
            return res;
        return 0;
    }

    /// <summary>
    /// Same idea as AConvertirDecimal, but for integers. Casting a long is unchecked by default, so
    /// values outside the int range wrap, and a BigInteger outside it throws OverflowException.
    /// </summary>
    private static int AConvertirInt(object? val)
    {
        if (val == null || val is DBNull) return 0;
        if (val is int i) return i;
        if (val is long l) return (int)l;
        // Math.Round on decimal rounds halves to even, so 12.5 gives 12 and 13.5 gives 14.
        if (val is decimal d) return (int)Math.Round(d);
        if (val is BigInteger bi) return (int)bi;
        if (val is short s) return s;
        var str = val.ToString();
        if (string.IsNullOrWhiteSpace(str)) return 0;
        // Text is parsed as decimal first, so "7.6" gives 8. int parsing only runs when decimal
        // parsing fails.
        if (decimal.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out var dec))
            return (int)Math.Round(dec);
        if (int.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out var intVal))
            return intVal;
        return 0;
    }

    /// <summary>
    /// Keeps null and DBNull as null; any other value goes through AConvertirDecimal, so
    /// unparseable text still gives 0.
    /// </summary>
    private static decimal? AConvertirDecimalNullable(object? val)
    {
        if (val == null || val is DBNull) return null;
        return AConvertirDecimal(val);
    }

    /// <summary>
    /// Keeps a missing value null instead of 0. CorteCaja uses this for rectification amounts.
    /// </summary>
    private static int? AConvertirIntNullable(object? val)
    {
        if (val == null || val is DBNull) return null;
        return AConvertirInt(val);
    }

    /// <summary>
    /// A missing date stays null. A present but unreadable value falls back to the current UTC
    /// time, unlike ParsearFecha callers, which pass local times.
    /// </summary>
    private static DateTime? ParsearFechaNullable(object? obj)
    {
        if (obj == null || obj is DBNull) return null;
        return ParsearFecha(obj, DateTime.UtcNow);
    }

    /// <summary>
    /// Holds the shift header row shared by the summary and the kardex. Amounts and dates are
    /// object so the converters can handle any provider type.
    /// </summary>
    private sealed class TurnoResumenSqlDto
    {
        public string CajaNombre { get; set; } = "Caja Principal";
        public string UsuarioNombre { get; set; } = "Cajero";
        public string TurnoId { get; set; } = string.Empty;
        public string CajaId { get; set; } = string.Empty;
        public string UsuarioId { get; set; } = string.Empty;
        public object? FondoInicialCentavos { get; set; }
        public object? AbiertoEn { get; set; }
        public object? CerradoEn { get; set; }
    }

    /// <summary>
    /// One row per payment form from the grouped payments query. The amount is object because SUM
    /// may come back as decimal, long or BigInteger depending on the engine.
    /// </summary>
    private sealed class VentaPagoSqlDto
    {
        public string? FormaPago { get; set; }
        public object? MontoNetoCentavos { get; set; }
        public int TicketsFormaPago { get; set; }
    }

    /// <summary>
    /// One row per movement tipo with its summed amount.
    /// </summary>
    private sealed class MovimientoTurnoSqlDto
    {
        public string? Tipo { get; set; }
        public object? TotalMonto { get; set; }
    }

    /// <summary>
    /// Serves both the history list and the previous-partial-cut lookup in the summary. That lookup
    /// selects only some columns, and the rest keep their defaults.
    /// </summary>
    private sealed class HistorialCorteSqlDto
    {
        public string CorteId { get; set; } = string.Empty;
        public string Folio { get; set; } = string.Empty;
        public string CajaId { get; set; } = string.Empty;
        public string CajaNombre { get; set; } = "Caja Principal";
        public string UsuarioId { get; set; } = string.Empty;
        public string UsuarioNombre { get; set; } = "Cajero";
        public string Tipo { get; set; } = "final";
        public object? FondoInicialCentavos { get; set; }
        public object? TotalVentasCentavos { get; set; }
        public object? TotalEfectivoCentavos { get; set; }
        public object? TotalTarjetaCentavos { get; set; }
        public object? TotalTransferenciaCentavos { get; set; }
        public object? ConteoTickets { get; set; }
        public object? MontoEsperadoCentavos { get; set; }
        public object? EfectivoDeclaradoCentavos { get; set; }
        public object? DiferenciaCentavos { get; set; }
        public string? Observaciones { get; set; }
        public object? IniciadoEn { get; set; }
        public object? CerradoEn { get; set; }
        public object? EfectivoRectificadoCentavos { get; set; }
        public object? DiferenciaRectificadaCentavos { get; set; }
        public string? MotivoRectificacion { get; set; }
        public string? RectificadoPorUsuarioId { get; set; }
        public string? RectificadoPorNombre { get; set; }
        public object? RectificadoEn { get; set; }
    }

    /// <summary>
    /// Row shape for a single cut lookup. TurnoId is nullable because the non-Firebird query
    /// selects an empty string for it.
    /// </summary>
    private sealed class CorteCajaSqlDto
    {
        public string CorteId { get; set; } = string.Empty;
        public string? TurnoId { get; set; }
        public string Folio { get; set; } = string.Empty;
        public string CajaId { get; set; } = string.Empty;
        public string SucursalId { get; set; } = string.Empty;
        public string UsuarioId { get; set; } = string.Empty;
        public string Tipo { get; set; } = "final";
        public object? FondoInicial { get; set; }
        public object? TotalVentas { get; set; }
        public object? TotalEfectivo { get; set; }
        public object? TotalTarjeta { get; set; }
        public object? TotalTransferencia { get; set; }
        public object? TotalVales { get; set; }
        public object? TotalCancelaciones { get; set; }
        public object? ConteoTickets { get; set; }
        public object? EfectivoEsperado { get; set; }
        public object? EfectivoDeclarado { get; set; }
        public object? Diferencia { get; set; }
        public string? Observaciones { get; set; }
        public object? IniciadoEn { get; set; }
        public object? CerradoEn { get; set; }
        public object? EfectivoRectificado { get; set; }
        public object? DiferenciaRectificada { get; set; }
        public string? MotivoRectificacion { get; set; }
        public string? RectificadoPorUsuarioId { get; set; }
        public string? RectificadoPorNombre { get; set; }
        public object? RectificadoEn { get; set; }
    }

    /// <summary>
    /// Ticket count and the sum of ticket totals for the summary window.
    /// </summary>
    private sealed class TotalesTicketsSqlDto
    {
        public int ConteoTickets { get; set; }
        public object? TotalVentasCentavos { get; set; }
    }

    /// <summary>
    /// Cancellation count and total. Only the count is copied into the summary.
    /// </summary>
    private sealed class CancelacionesTurnoSqlDto
    {
        public int ConteoCancelaciones { get; set; }
        public object? TotalCancelacionesCentavos { get; set; }
    }

    /// <summary>
    /// One manual movement for the kardex. Motivo is read only in the refund detection, alongside
    /// the coalesced Concepto.
    /// </summary>
    private sealed class MovimientoKardexSqlDto
    {
        public string MovimientoId { get; set; } = string.Empty;
        public string UsuarioNombre { get; set; } = "Cajero";
        public string? Tipo { get; set; }
        public object? MontoCentavos { get; set; }
        public string? Concepto { get; set; }
        public object? Motivo { get; set; }
        public object? OcurridoEn { get; set; }
    }

    /// <summary>
    /// One row per ticket payment, or per ticket with no payments, from the kardex sales query,
    /// including cancellation details.
    /// </summary>
    private sealed class VentaKardexSqlDto
    {
        public string TicketId { get; set; } = string.Empty;
        public string Folio { get; set; } = string.Empty;
        public string UsuarioNombre { get; set; } = "Cajero";
        public object? CreadoEn { get; set; }
        public string? Estado { get; set; }
        public object? CanceladoEn { get; set; }
        public string? CanceladoPorNombre { get; set; }
        public string? MotivoCancelacion { get; set; }
        public object? TotalTicketCentavos { get; set; }
        public string? PagoId { get; set; }
        public string? FormaPago { get; set; }
        public object? MontoNetoCentavos { get; set; }
    }

    /// <summary>
    /// One partial cut for the kardex, with its declared cash in MontoRealCentavos.
    /// </summary>
    private sealed class CorteParcialKardexSqlDto
    {
        public string CorteId { get; set; } = string.Empty;
        public string Folio { get; set; } = string.Empty;
        public string Tipo { get; set; } = "parcial";
        public string UsuarioNombre { get; set; } = "Cajero";
        public object? MontoRealCentavos { get; set; }
        public object? CerradoEn { get; set; }
    }

    /// <summary>
    /// Count and total in centavos, used by both container queries in the summary.
    /// </summary>
    private sealed class EnvasesTurnoSqlDto
    {
        public int Conteo { get; set; }
        public object? TotalCentavos { get; set; }
    }
}
