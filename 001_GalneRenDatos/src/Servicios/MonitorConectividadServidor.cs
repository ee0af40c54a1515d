/*
 * Polls the central server through the primary connection and drives the connection state held in
 * `IServicioEstadoConexion`. A successful probe after a disconnect moves the state through
 * Sincronizando to EnLinea, uploading local sales and then downloading the catalog; a failed probe
 * moves EnLinea to Desconectado. On LAN clients with an assigned caja it also reads unlink markers
 * from the server's preferences table, and on a match uploads pending sales, clears the caja from
 * local configuration and notifies the state service. `Iniciar` starts the timer, `Dispose` stops
 * it, and `_verificando` makes overlapping checks return early.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using Dapper;
using Serilog;

namespace GalneRen.Datos.Servicios;

/// <summary>
/// Monitor de conectividad de red que sondea el Servidor Central periódicamente
/// para actualizar el estado y disparar la sincronización autónoma de ventas offline en la LAN.
/// </summary>
public class MonitorConectividadServidor : IMonitorConectividadServidor, IDisposable
{
    private readonly IConexionBD _conexionPrimaria;
    private readonly IServicioEstadoConexion _servicioEstado;
    private readonly IServicioSincronizacionLan _sincronizador;
    private System.Threading.Timer? _temporizador;
    /// <summary>
    /// Set while a check runs and cleared in `finally`, so every exit path, including early
    /// returns, releases it.
    /// </summary>
    private bool _verificando = false;

    public MonitorConectividadServidor(
        IConexionBD conexionPrimaria,
        IServicioEstadoConexion servicioEstado,
        IServicioSincronizacionLan sincronizador)
    {
        _conexionPrimaria = conexionPrimaria;
        _servicioEstado = servicioEstado;
        _sincronizador = sincronizador;
    }

    /// <summary>
    /// The first check runs 5 seconds after the call, then every `intervaloSegundos`; with the
    /// default 15, checks run at about 5s, 20s, 35s and so on.
    /// </summary>
    public void Iniciar(int intervaloSegundos = 15)
    {
        _temporizador = new System.Threading.Timer(async _ =>
        {
            await EjecutarVerificacionAsync();
        }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(intervaloSegundos));
    }

    /// <summary>
    /// Returns whether the server answered the probe; false is also returned when a check was
    /// already running, and true after an unlink or a failed sync, since the server was reachable
    /// in both cases.
    /// </summary>
    public async Task<bool> EjecutarVerificacionAsync()
    {
        // An overlapping call, such as a tick while a slow check runs, leaves the state untouched
        // and returns false without probing.
        if (_verificando) return false;
        _verificando = true;

        try
        {
            bool servidorAccesible = false;
            try
            {
                await using var conexion = await _conexionPrimaria.AbrirConexionAsync();
                // Reachable only if the open and the query both succeed and yield 1; any exception
                // counts as unreachable.
                var resultado = await conexion.ExecuteScalarAsync<int>("SELECT 1 FROM RDB$DATABASE;");
                servidorAccesible = (resultado == 1);
            }
            catch
            {
                servidorAccesible = false;
            }

            if (servidorAccesible)
            {
                // Verificar si esta terminal fue desvinculada remotamente desde el Servidor Central
                if (_servicioEstado.EsClienteLan)
                {
                    try
                    {
                        // The outer `catch` around this block swallows any error, so a failed
                        // unlink check falls through to the normal state handling.
                        var cfgLocal = GalneRen.Nucleo.Dominio.Entidades.ConfiguracionConexionLocal.Cargar();
                        // A terminal with no caja assigned skips the unlink check entirely.
                        if (!string.IsNullOrEmpty(cfgLocal.TerminalCajaId))
                        {
                            string hwid = GalneRen.Nucleo.Seguridad.GeneradorHardwareId.ObtenerHardwareId();
                            await using var conexion = await _conexionPrimaria.AbrirConexionAsync();
                            
                            // Two keys are built from the hardware id and two from the caja id,
                            // for example caja "C1" gives "terminal_caja_C1_hwid" and
                            // "terminal_caja_C1_desvinculada".
                            string prefKeyHwid = "terminal_hwid_" + hwid;
                            string prefKeyDesvinculadaHwid = "terminal_desvinculada_" + hwid;
                            string prefKeyCajaHwid = "terminal_caja_" + cfgLocal.TerminalCajaId + "_hwid";
                            string prefKeyCajaDesvinculada = "terminal_caja_" + cfgLocal.TerminalCajaId + "_desvinculada";

                            // Keys are matched case-insensitively and null values become empty
                            // strings; two stored keys that differ only in case make
                            // `ToDictionary` throw, which the outer `catch` absorbs.
                            var preferences = (await conexion.QueryAsync<DtoPreferenciaSqlRow>(@"
                                SELECT clave AS Clave, valor AS Valor
                                FROM config_preferencias
                                WHERE clave IN (@prefKeyHwid, @prefKeyDesvinculadaHwid, @prefKeyCajaHwid, @prefKeyCajaDesvinculada);",
                                new { prefKeyHwid, prefKeyDesvinculadaHwid, prefKeyCajaHwid, prefKeyCajaDesvinculada }))
                                .ToDictionary(p => p.Clave, p => p.Valor ?? string.Empty, StringComparer.OrdinalIgnoreCase);

                            // A key with no row leaves its variable null, which the blank checks
                            // below treat like an empty value.
                            preferences.TryGetValue(prefKeyHwid, out string? hwidAsignado);
                            preferences.TryGetValue(prefKeyDesvinculadaHwid, out string? desvinculadaPorHwid);
                            preferences.TryGetValue(prefKeyCajaHwid, out string? hwidAsignadoCaja);
                            preferences.TryGetValue(prefKeyCajaDesvinculada, out string? desvinculadaPorCaja);

                            bool estaDesvinculada = false;
                            // Any non-blank unlink marker marks the terminal as unlinked whatever
                            // its content, so even a value like "false" counts.
                            if (string.IsNullOrWhiteSpace(desvinculadaPorHwid) && string.IsNullOrWhiteSpace(desvinculadaPorCaja))
                            {
                                if (!string.IsNullOrWhiteSpace(hwidAsignado) && !string.Equals(hwidAsignado.Trim(), cfgLocal.TerminalCajaId.Trim(), StringComparison.OrdinalIgnoreCase))
                                    estaDesvinculada = true;
                                else if (!string.IsNullOrWhiteSpace(hwidAsignadoCaja) && !string.Equals(hwidAsignadoCaja.Trim(), hwid, StringComparison.OrdinalIgnoreCase))
                                    estaDesvinculada = true;
                            }
                            else
                            {
                                estaDesvinculada = true;
                            }

                            // Pending sales are uploaded before the local caja is cleared; an
                            // upload failure is only logged and the unlink still proceeds.
                            if (estaDesvinculada)
                            {
                                // Sincronizar ventas offline huérfanas antes de desvincular
                                try { await _sincronizador.SincronizarVentasLocalesAServidorAsync(); } 
                                catch (Exception exSync) { Log.Warning(exSync, "Error al sincronizar ventas locales pendientes antes de procesar desvinculación de terminal"); }

                                // Desvincular localmente los metadatos de caja
                                try
                                {
                                    // With `TerminalCajaId` cleared, later checks skip this block
                                    // at the caja test above; errors while saving are ignored.
                                    cfgLocal.TerminalCajaId = null;
                                    cfgLocal.TerminalCajaNombre = null;
                                    cfgLocal.Guardar();
                                }
                                catch { }

                                _servicioEstado.NotificarTerminalDesvinculada("Esta computadora ha sido desvinculada de su Caja de cobro por el Administrador desde la Computadora Central. Sus ventas locales fueron resguardadas y enviadas al Servidor Central.");
                                // Returning here skips the state transitions below for this cycle.
                                return true;
                            }
                        }
                    }
                    catch { }
                }

                // Only the step from contingency back to connected runs a sync. Sync errors are
                // logged and the state returns to contingency, so a later check retries.
                if (_servicioEstado.EstadoActual == EstadoConexionServidor.Desconectado)
                {
                    // Sincronizando is set before the work starts; while in that state, neither
                    // the reconnect branch nor the EnLinea branch runs.
                    _servicioEstado.ActualizarEstado(
                        EstadoConexionServidor.Sincronizando,
                        "Servidor Principal detectado. Sincronizando ventas locales...");

                    try
                    {
                        await _sincronizador.SincronizarVentasLocalesAServidorAsync();
                        // The catalog download runs only after the upload succeeded.
                        await _sincronizador.DescargarCatalogoServidorALocalAsync(null);
                    }
                    catch (Exception exSync)
                    {
                        Log.Warning(exSync, "Error al sincronizar con el Servidor Central tras restablecer la conexión");
                        _servicioEstado.ActualizarEstado(
                            EstadoConexionServidor.Desconectado,
                            "No se pudo completar la sincronización con el servidor central. Se reintentará.");
                        return true;
                    }

                    _servicioEstado.ActualizarEstado(
                        EstadoConexionServidor.EnLinea,
                        "Servidor central restablecido y sincronizado.");
                }
                else if (_servicioEstado.EstadoActual == EstadoConexionServidor.EnLinea)
                {
                    // Repeats EnLinea with a null message; states other than Desconectado and
                    // EnLinea are left unchanged.
                    _servicioEstado.ActualizarEstado(
                        EstadoConexionServidor.EnLinea,
                        null);
                }
            }
            else
            {
                // Only EnLinea drops to Desconectado; a server lost during Sincronizando leaves
                // that state as it is.
                if (_servicioEstado.EstadoActual == EstadoConexionServidor.EnLinea)
                {
                    _servicioEstado.ActualizarEstado(
                        EstadoConexionServidor.Desconectado,
                        "El servidor central no responde a los latidos de red.");
                }
            }

            return servidorAccesible;
        }
        finally
        {
            _verificando = false;
        }
    }

    /// <summary>
    /// Stops future ticks; `Timer.Dispose` does not wait for a check already in progress.
    /// </summary>
    public void Dispose()
    {
        _temporizador?.Dispose();
        _temporizador = null;
    }

    /// <summary>
    /// Dapper fills this row through the `Clave` and `Valor` column aliases in the query.
    /// </summary>
    private sealed class DtoPreferenciaSqlRow
    {
        public string Clave { get; set; } = string.Empty;
        public string? Valor { get; set; }
    }
}
