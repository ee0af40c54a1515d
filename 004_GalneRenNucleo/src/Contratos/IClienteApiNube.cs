using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Abstracción para aislar toda llamada externa (API) de la capa de presentación y dominio puro.
/// </summary>
public interface IClienteApiNube
{
    Task<bool> VerificarConectividadAsync(CancellationToken cancellationToken = default);
    Task<ResultadoOperacion<bool>> EnviarLoteEventosAsync(IEnumerable<EventoSync> eventos, CancellationToken cancellationToken = default);

    /// <summary>
    /// By default reports success without contacting the URL; only an implementation that overrides
    /// it actually tests the connection.
    /// </summary>
    Task<ResultadoOperacion<bool>> ProbarConexionUrlAsync(string url, string? token = null, CancellationToken cancellationToken = default)
        => Task.FromResult(ResultadoOperacion<bool>.Exito(true));
}
