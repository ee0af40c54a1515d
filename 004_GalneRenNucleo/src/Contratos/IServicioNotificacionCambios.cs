/*
 * Declares a change-notification hub in which each event has a matching Notificar method.
 * SucursalGlobalCambiada is the only event that carries a payload, a string branch id.
 */
namespace GalneRen.Nucleo.Contratos;

public interface IServicioNotificacionCambios
{
    /// <summary>
    /// These events use plain Action delegates with no sender or arguments, so a handler learns
    /// only that something changed, not what changed.
    /// </summary>
    event Action CatalogoModificado;
    event Action StockModificado;
    event Action ClientesModificado;
    event Action PromocionesModificado;
    event Action TurnoCajaModificado;
    event Action PreferenciasModificadas;
    event Action<string> SucursalGlobalCambiada;
    event Action SesionUsuarioCambiada;
    event Action SucursalesModificadas;
    void NotificarCatalogoModificado();
    void NotificarStockModificado();
    void NotificarClientesModificado();
    void NotificarPromocionesModificado();
    void NotificarTurnoCajaModificado();
    void NotificarPreferenciasModificadas();
    void NotificarSucursalGlobalCambiada(string sucursalId);
    void NotificarSesionUsuarioCambiada();

    /// <summary>Dispara cuando se crean, editan o eliminan sucursales.</summary>
    void NotificarSucursalesModificadas();
}
