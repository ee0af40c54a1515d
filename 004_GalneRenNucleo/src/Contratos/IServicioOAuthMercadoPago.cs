using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Contrato para inicializar el consentimiento seguro OAuth entre la aplicación de escritorio y el Cloud Gateway.
/// </summary>
public interface IServicioOAuthMercadoPago
{
    /// <summary>
    /// Arranca el flujo de vinculación.
    /// </summary>
    Task<ResultadoOperacion<DtoResultadoOAuthMercadoPago>> IniciarFlujoVinculacionAsync(
        CancellationToken ct = default,
        IProgress<string>? progreso = null);
    
    /// <summary>Canjea un código de autorización.</summary>
    Task<ResultadoOperacion<DtoResultadoOAuthMercadoPago>> CanjearCodigoAsync(string codigo, CancellationToken ct = default);
    
    /// <summary>Refresca el token de acceso.</summary>
    Task<ResultadoOperacion<DtoResultadoOAuthMercadoPago>> RefrescarTokenAsync(string refreshToken, CancellationToken ct = default);
}
