using GalneRen.Nucleo.Contratos;

namespace GalneRen.Nucleo.Servicios;

/// <summary>
/// Bus de cambios en proceso: cada Notificar* dispara su evento para todos los suscriptores.
/// Se registra como singleton para que las suscripciones vivan toda la sesión.
/// </summary>
public class ServicioNotificacionCambios : IServicioNotificacionCambios
{
    public event Action? CatalogoModificado;
    public event Action? StockModificado;
    public event Action? ClientesModificado;
    public event Action? PromocionesModificado;
    public event Action? TurnoCajaModificado;
    public event Action? PreferenciasModificadas;
    public event Action<string>? SucursalGlobalCambiada;
    public event Action? SesionUsuarioCambiada;
    public event Action? SucursalesModificadas;

    public void NotificarCatalogoModificado() => CatalogoModificado?.Invoke();
    public void NotificarStockModificado() => StockModificado?.Invoke();
    public void NotificarClientesModificado() => ClientesModificado?.Invoke();
    public void NotificarPromocionesModificado() => PromocionesModificado?.Invoke();
    public void NotificarTurnoCajaModificado() => TurnoCajaModificado?.Invoke();
    public void NotificarPreferenciasModificadas() => PreferenciasModificadas?.Invoke();
    public void NotificarSucursalGlobalCambiada(string sucursalId) => SucursalGlobalCambiada?.Invoke(sucursalId);
    public void NotificarSesionUsuarioCambiada() => SesionUsuarioCambiada?.Invoke();
    public void NotificarSucursalesModificadas() => SucursalesModificadas?.Invoke();
}
