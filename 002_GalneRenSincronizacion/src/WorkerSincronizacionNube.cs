/*
 * Runs cloud batch synchronization as a hosted background loop. It stops at once on a LAN client,
 * waits five seconds, then repeatedly runs one batch and sleeps for an interval taken from the
 * active plan. Failed batches are logged without ending the loop, and cancelling the stopping
 * token ends it.
 */
using App.Text;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using GalneRen.Nucleo.Contratos;

namespace GalneRen.Sincronizacion;

public class WorkerSincronizacionNube : BackgroundService
{
    private readonly IServicioSincronizacionNube _servicioSincronizacion;
    private readonly IServicioEstadoConexion? _servicioEstado;
    private readonly IServicioPlanNube? _servicioPlan;
    private readonly ILogger<WorkerSincronizacionNube> _logger;

    public WorkerSincronizacionNube(
        IServicioSincronizacionNube servicioSincronizacion,
        ILogger<WorkerSincronizacionNube> logger,
        IServicioEstadoConexion? servicioEstado = null,
        IServicioPlanNube? servicioPlan = null)
    {
        _servicioSincronizacion = servicioSincronizacion;
        _logger = logger;
        _servicioEstado = servicioEstado;
        _servicioPlan = servicioPlan;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // With no connection-state service registered, the LAN check is skipped and
        // synchronization proceeds.
        if (_servicioEstado is not null && _servicioEstado.EsClienteLan)
        {
            _logger.LogInformation(StringTable.GetText261());
            return;
        }

        _logger.LogInformation(StringTable.GetText262());

        try
        {
            await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
        }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            // Reset on every pass, so a plan that disappears or reports a non-positive interval
            // falls back to 30 seconds.
            TimeSpan intervaloBase = TimeSpan.FromSeconds(30);

            try
            {
                // With no plan service, every pass synchronizes. When the plan disables sync, the
                // pass skips the batch but still waits and checks again.
                if (_servicioPlan is null || _servicioPlan.EstaSincronizacionNubeHabilitada)
                {
                    var planConfig = _servicioPlan?.ObtenerPlanActivo();
                    // For example, 120 seconds gives two-minute waits, while 0 or a negative value
                    // keeps 30 seconds.
                    if (planConfig is not null && planConfig.IntervaloSincronizacionSegundos > 0)
                        intervaloBase = TimeSpan.FromSeconds(planConfig.IntervaloSincronizacionSegundos);

                    await _servicioSincronizacion.SincronizarLoteNubeAsync(stoppingToken);
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                // Any other failure, including a cancellation not caused by stoppingToken, is
                // logged and the loop still reaches the delay.
                _logger.LogError(ex, StringTable.GetText263());
            }

            try
            {
                await Task.Delay(intervaloBase, stoppingToken);
            }
            catch (OperationCanceledException) { break; }
        }

        _logger.LogInformation(StringTable.GetText264());
    }
}

public class WorkerSincronizacion : WorkerSincronizacionNube
{
    /// <summary>
    /// Passes null for both optional services, so this worker never skips on LAN and always syncs
    /// every 30 seconds.
    /// </summary>
    public WorkerSincronizacion(IServicioSincronizacionNube servicioSincronizacion, ILogger<WorkerSincronizacionNube> logger)
        : base(servicioSincronizacion, logger, null, null) { }
}
