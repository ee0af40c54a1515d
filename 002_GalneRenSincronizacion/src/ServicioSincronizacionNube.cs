/*
 * Sends pending sync events to the cloud one batch at a time and publishes each state change as an
 * observable snapshot. A single pass counts pending events in the default module, checks
 * connectivity, reads up to 50 events, sends them together, then marks each one as sent or as
 * failed. A one-slot semaphore lets only one pass run at a time. The pass shares state only
 * through the subject, whose latest value also serves as the source for the fields a report leaves
 * unchanged.
 */
using Microsoft.Extensions.Logging;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Dominio.DTOs;
using System.Reactive.Subjects;

namespace GalneRen.Sincronizacion;

/// <summary>
/// Servicio de sincronización que procesa un lote de eventos pendientes y los envía a la nube.
/// </summary>
public class ServicioSincronizacionNube : IServicioSincronizacionNube, IServicioSincronizacion, IDisposable
{
    private readonly IRepositorioSync _repositorioSync;
    private readonly IClienteApiNube _clienteNube;
    private readonly ILogger<ServicioSincronizacionNube> _logger;

    /// <summary>
    /// A BehaviorSubject replays its latest snapshot to each new subscriber and exposes it through
    /// Value, so subscribers and readers of EstadoActual always see the most recent report.
    /// </summary>
    private readonly BehaviorSubject<EstadoSyncNubeInfo> _estadoStream;
    public IObservable<EstadoSyncNubeInfo> EstadoSyncStream => _estadoStream;
    public EstadoSyncNubeInfo EstadoActual => _estadoStream.Value;
    private readonly SemaphoreSlim _semaforoSync = new(1, 1);

    public ServicioSincronizacionNube(
        IRepositorioSync repositorioSync,
        IClienteApiNube clienteNube,
        ILogger<ServicioSincronizacionNube> logger)
    {
        _repositorioSync = repositorioSync;
        _clienteNube = clienteNube;
        _logger = logger;
        _estadoStream = new BehaviorSubject<EstadoSyncNubeInfo>(new EstadoSyncNubeInfo
        {
            EstaEnLinea = false,
            EstaSincronizando = false,
            EventosPendientes = 0,
            UltimoMensaje = "Esperando conexión..."
        });
    }

    /// <summary>
    /// Sincroniza un lote de eventos pendientes hacia la nube.
    /// </summary>
    public async Task<ResultadoOperacion<int>> SincronizarLoteNubeAsync(CancellationToken cancellationToken = default)
    {
        // A zero timeout means an overlapping call returns at once with 0 and the skipped message
        // instead of waiting. A token that is already cancelled throws here, before the try, so
        // that exception reaches the caller.
        if (!await _semaforoSync.WaitAsync(0, cancellationToken))
        {
            return ResultadoOperacion<int>.Exito(0, ConstantesSync.MensajeSincronizacionOmitida);
        }

        // The wait succeeded only if control reaches this point, so the finally block releases
        // exactly the slot taken.
        try
        {
            // 1. Contar cuántos hay pendientes
            var eventosPendientes = await _repositorioSync.ContarEventosPendientesAsync(ConstantesSync.ModuloDefault);
            if (eventosPendientes == 0)
            {
                ReportarEstado(false, false, 0, EstadoActual.UltimaSincronizacion, "Esperando conexión...");
                return ResultadoOperacion<int>.Exito(0, ConstantesSync.MensajeSincronizacionSinCambios);
            }

            // Reporting online and syncing before the connectivity check means the next report may
            // set both flags back to false.
            ReportarEstado(true, true, eventosPendientes, EstadoActual.UltimaSincronizacion, $"Sincronizando {eventosPendientes} registros...");

            // 2. Verificar conexión
            var hayNube = await _clienteNube.VerificarConectividadAsync(cancellationToken);
            if (!hayNube)
            {
                ReportarEstado(false, false, eventosPendientes, EstadoActual.UltimaSincronizacion, ConstantesSync.MensajeSinConexionNube);
                return ResultadoOperacion<int>.Falla(
                    ConstantesSync.MensajeErrorSincronizacion,
                    ConstantesSync.CodigoSinConexionNube);
            }

            // 3. Obtener lote de eventos pendientes
            var eventosLote = (await _repositorioSync.ObtenerEventosPendientesAsync(50, ConstantesSync.ModuloDefault)).ToList();

            if (eventosLote.Count == 0)
            {
                ReportarEstado(true, false, 0, EstadoActual.UltimaSincronizacion, ConstantesSync.MensajeListoParaSincronizar);
                return ResultadoOperacion<int>.Exito(0, ConstantesSync.MensajeSinEventosLote);
            }

            // 4. Enviar a la nube en lote
            var resultadoEnvio = await _clienteNube.EnviarLoteEventosAsync(eventosLote, cancellationToken);

            if (!resultadoEnvio.IsExito)
            {
                // Si el envío falló, marcar registros con error (pero no eliminarlos)
                foreach (var evento in eventosLote)
                {
                    // Every event in the batch is recorded with the same failure message, because
                    // the batch is sent as a unit and a failure is not split per event.
                    await _repositorioSync.RegistrarFalloEventoAsync(evento.EventoId, resultadoEnvio.Mensaje);
                }

                ReportarEstado(true, false, eventosPendientes, EstadoActual.UltimaSincronizacion, ConstantesSync.MensajeErrorAlSincronizar);
                return ResultadoOperacion<int>.Falla(
                    resultadoEnvio.Mensaje,
                    resultadoEnvio.CodigoError ?? ConstantesSync.CodigoErrorEnvioLote);
            }

            // 5. Si envío tuvo éxito, marcar como sincronizados
            int registrosBorrados = 0;
            // The returned count grows only as each mark completes. If a mark throws partway, the
            // catch returns a failure even though earlier events in the batch were already marked.
            foreach (var evento in eventosLote)
            {
                await _repositorioSync.MarcarEventoComoEnviadoAsync(evento.EventoId);
                registrosBorrados++;
            }

            // 6. Recalcular estado
            eventosPendientes = await _repositorioSync.ContarEventosPendientesAsync(ConstantesSync.ModuloDefault);
            // The count is taken again because new events may have arrived during the send. For
            // example, with 120 pending and a batch of 50 sent, a recount of 70 yields the message
            // "70 registros por sincronizar". Only this path stamps a new UltimaSincronizacion.
            ReportarEstado(true, false, eventosPendientes, DateTime.UtcNow, eventosPendientes > 0 ? $"{eventosPendientes} registros por sincronizar" : ConstantesSync.MensajeTodoSincronizado);

            _logger.LogInformation(
                "Sincronización completada: {Sincronizados} registros sincronizados, {Enviados} enviados exitosamente",
                registrosBorrados, eventosLote.Count);

            return ResultadoOperacion<int>.Exito(
                registrosBorrados,
                $"Se sincronizaron {registrosBorrados} eventos exitosamente");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ConstantesSync.MensajeErrorSincronizacionNube);
            // The pending count and last sync time carry over from the previous snapshot, because
            // the point of failure is unknown.
            ReportarEstado(false, false, EstadoActual.EventosPendientes, EstadoActual.UltimaSincronizacion, "Error de sincronización");
            return ResultadoOperacion<int>.Falla(
                $"{ConstantesSync.MensajeErrorSincronizacion}: {ex.Message}",
                ConstantesSync.CodigoErrorInterno);
        }
        finally
        {
            _semaforoSync.Release();
        }
    }

    /// <summary>
    /// Serves the older interface through the same pass, so both entry points share one semaphore
    /// gate.
    /// </summary>
    public Task<ResultadoOperacion<int>> SincronizarLoteAsync(CancellationToken cancellationToken = default)
    {
        return SincronizarLoteNubeAsync(cancellationToken);
    }

    private void ReportarEstado(bool enLinea, bool sincronizando, int pendientes, DateTime? ultimoSync, string? mensaje)
    {
        _estadoStream.OnNext(new EstadoSyncNubeInfo
        {
            EstaEnLinea = enLinea,
            EstaSincronizando = sincronizando,
            EventosPendientes = pendientes,
            UltimaSincronizacion = ultimoSync,
            UltimoMensaje = mensaje
        });
    }

    public void Dispose()
    {
        // After disposal, reading EstadoActual or calling a sync method touches disposed objects,
        // so neither may be used once Dispose has run.
        _estadoStream.Dispose();
        _semaforoSync.Dispose();
    }
}
