using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using GalneRen.Nucleo.Contratos;

namespace GalneRen.Sincronizacion;

/// <summary>
/// Escucha el flujo de eventos de cambio de la nube (text/event-stream) y avisa a las pantallas
/// abiertas por IServicioNotificacionCambios. Como WorkerSincronizacionNube, no hace nada en un
/// cliente LAN y queda en espera mientras la sincronización con la nube está apagada o sin URL.
/// </summary>
public class WorkerEventosNubeSse : BackgroundService
{
    private static readonly TimeSpan EsperaInactivo = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan EsperaReconexion = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan EsperaTrasError = TimeSpan.FromSeconds(15);

    private readonly HttpClient _httpClient;
    private readonly IRepositorioPreferencias _repositorioPreferencias;
    private readonly IAppSesion _sesion;
    private readonly IServicioNotificacionCambios _notificador;
    private readonly ILogger<WorkerEventosNubeSse> _logger;
    private readonly IServicioEstadoConexion? _servicioEstado;
    private readonly IServicioPlanNube? _servicioPlan;

    public WorkerEventosNubeSse(
        HttpClient httpClient,
        IRepositorioPreferencias repositorioPreferencias,
        IAppSesion sesion,
        IServicioNotificacionCambios notificador,
        ILogger<WorkerEventosNubeSse> logger,
        IServicioEstadoConexion? servicioEstado = null,
        IServicioPlanNube? servicioPlan = null)
    {
        _httpClient = httpClient;
        _repositorioPreferencias = repositorioPreferencias;
        _sesion = sesion;
        _notificador = notificador;
        _logger = logger;
        _servicioEstado = servicioEstado;
        _servicioPlan = servicioPlan;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A LAN client takes its changes from the head office, never from the cloud.
        if (_servicioEstado is not null && _servicioEstado.EsClienteLan)
        {
            _logger.LogInformation("Eventos de la nube: cliente LAN, el flujo no se abre.");
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            TimeSpan espera;
            try
            {
                // URL and token are read again before each connection, as ClienteApiNube does.
                var conexion = await ObtenerConexionAsync();
                if (conexion is null)
                {
                    espera = EsperaInactivo;
                }
                else
                {
                    await EscucharAsync(conexion.Value.Url, conexion.Value.Token, stoppingToken);
                    espera = EsperaReconexion;
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _logger.LogWarning("Eventos de la nube: se perdió el flujo ({Error}); se reintenta.", ex.Message);
                espera = EsperaTrasError;
            }

            try
            {
                await Task.Delay(espera, stoppingToken);
            }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// URL of the stream and token when cloud sync is on and a cloud URL is set; null otherwise.
    /// </summary>
    private async Task<(string Url, string? Token)?> ObtenerConexionAsync()
    {
        if (_servicioPlan is not null && !_servicioPlan.EstaSincronizacionNubeHabilitada)
            return null;

        var negocioId = _sesion.NegocioId;
        if (string.IsNullOrEmpty(negocioId))
            return null;

        var habilitada = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, Constantes.ClaveSincronizacionHabilitada);
        if (!string.Equals(habilitada, Constantes.ValorHabilitado, StringComparison.OrdinalIgnoreCase)
            && habilitada != Constantes.ValorHabilitadoNumerico)
            return null;

        var urlGuardada = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, Constantes.ClaveApiUrl);
        if (string.IsNullOrWhiteSpace(urlGuardada))
            return null;

        var urlBase = GalneRen.Nucleo.Dominio.Constantes.ConfiguracionNubeGalneRen.ResolverUrlApi(urlGuardada);
        if (urlBase.Equals(Constantes.UrlNubeDefault, StringComparison.OrdinalIgnoreCase))
            return null;

        var token = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, Constantes.ClaveApiToken);
        return ($"{urlBase.TrimEnd('/')}{Constantes.RutaEventosNube}", token);
    }

    /// <summary>
    /// Holds the stream open and hands each event to the change bus; returns when the cloud closes it.
    /// </summary>
    private async Task EscucharAsync(string url, string? token, CancellationToken stoppingToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
        if (!string.IsNullOrWhiteSpace(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue(Constantes.EsquemaAutorizacionNube, token);
        }

        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stoppingToken);
        if (!response.IsSuccessStatusCode)
        {
            // A rejected token is renewed by ClienteApiNube on its next send; this worker only waits.
            _logger.LogInformation("Eventos de la nube: la API respondió {Estado}; se reintenta más tarde.", (int)response.StatusCode);
            return;
        }

        _logger.LogInformation("Eventos de la nube: flujo abierto.");
        await using var stream = await response.Content.ReadAsStreamAsync(stoppingToken);
        using var lector = new StreamReader(stream, Encoding.UTF8);

        string? tipoEvento = null;
        var datos = new StringBuilder();
        string? linea;
        while ((linea = await lector.ReadLineAsync(stoppingToken)) is not null)
        {
            // A blank line ends one event; lines starting with ':' are keep-alive comments.
            if (linea.Length == 0)
            {
                if (tipoEvento is not null || datos.Length > 0)
                {
                    Despachar(tipoEvento ?? "message", datos.ToString());
                }
                tipoEvento = null;
                datos.Clear();
            }
            else if (linea.StartsWith(':'))
            {
                continue;
            }
            else if (linea.StartsWith("event:", StringComparison.Ordinal))
            {
                tipoEvento = linea["event:".Length..].Trim();
            }
            else if (linea.StartsWith("data:", StringComparison.Ordinal))
            {
                if (datos.Length > 0) datos.Append('\n');
                datos.Append(linea["data:".Length..].TrimStart());
            }
        }

        _logger.LogInformation("Eventos de la nube: la API cerró el flujo.");
    }

    /// <summary>
    /// The event name is the area that changed in the cloud; each area reloads the screens that show it.
    /// </summary>
    private void Despachar(string tipoEvento, string datos)
    {
        switch (tipoEvento.Trim().ToLowerInvariant())
        {
            case "catalogo":
                _notificador.NotificarCatalogoModificado();
                break;
            case "stock":
                _notificador.NotificarStockModificado();
                break;
            case "clientes":
                _notificador.NotificarClientesModificado();
                break;
            case "promociones":
                _notificador.NotificarPromocionesModificado();
                break;
            case "turno_caja":
                _notificador.NotificarTurnoCajaModificado();
                break;
            case "preferencias":
                _notificador.NotificarPreferenciasModificadas();
                break;
            case "sucursales":
                _notificador.NotificarSucursalesModificadas();
                break;
            default:
                _logger.LogDebug("Eventos de la nube: evento {Tipo} sin pantalla que refrescar: {Datos}", tipoEvento, datos);
                break;
        }
    }
}
