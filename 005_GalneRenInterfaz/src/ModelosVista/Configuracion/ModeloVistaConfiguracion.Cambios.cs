/*
 * Reacts to changes in the configuration view model's generated observable properties through
 * CommunityToolkit.Mvvm's partial On…Changed hooks. Persisted settings are queued through
 * ProgramarAutoGuardadoPreferencia with a key, a string value and a status message. Display-only
 * properties instead re-raise PropertyChanged for the computed properties that depend on them. The
 * shared flags _cargandoConfiguracion and _sincronizandoDesdeVentana make several handlers skip
 * saving while values are being loaded or mirrored from the window. Some toggles ask for
 * confirmation and revert themselves on refusal, the two envase charging modes are kept mutually
 * exclusive, and the charging view model is updated live through static calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Interfaz.Controles;
using GalneRen.Nucleo.Contratos;
using Wpf.Ui.Controls;

namespace GalneRen.Interfaz.ModelosVista.Configuracion;

public partial class ModeloVistaConfiguracion : ModeloVistaBase, IDisposable, IActivableVista
{

    partial void OnPantallaCompletaActivaChanged(bool value)
    {
        // Skips saving when the change came from loading settings or mirroring the window's state.
        // The save task is discarded, so it runs fire-and-forget.
        if (_cargandoConfiguracion || _sincronizandoDesdeVentana) return;
        _ = GuardarPreferenciaPantallaCompletaAsync(value);
    }

    partial void OnCorteCiegasChanged(bool value)
    {
        ProgramarAutoGuardadoPreferencia("caja_corte_ciegas", value ? "true" : "false", "Política de arqueo a ciegas guardada.");
    }

    partial void OnPermitirVentaSinStockChanged(bool value)
    {
        // The revert on cancel assigns this same property, which calls this handler again. This
        // flag makes that nested call return at once, so it neither prompts nor saves.
        if (_cargandoConfiguracion || _revertiendoPermitirSinStock) return;

        bool confirmar;
        // The dialog follows the direction of the change. True means enabling sales when stock is
        // zero, which drives inventory negative; false means blocking them.
        if (value)
        {
            confirmar = ModalConfirmacionGalneRen.Preguntar(
                "Permitir Ventas sin Existencias",
                "¿Deseas permitir el cobro de productos sin existencias en inventario?\n\n" +
                "• Los cajeros podrán cobrar productos aunque el sistema marque 0 existencias.\n" +
                "• El inventario de los productos vendidos pasará a números negativos hasta que registres la compra o entrada de mercancía correspondiente.\n\n" +
                "¿Deseas activar esta opción?",
                false, "Sí, Permitir", "Cancelar", null, null);
        }
        else
        {
            confirmar = ModalConfirmacionGalneRen.Preguntar(
                "Bloquear Ventas sin Existencias",
                "¿Deseas bloquear las ventas de productos agotados?\n\n" +
                "• El punto de venta impedirá cobrar cualquier producto cuyo inventario sea 0 o insuficiente.\n" +
                "• Los cajeros no podrán vender mercancía agotada hasta que se registre una compra o entrada de inventario.\n\n" +
                "¿Deseas bloquear las ventas sin existencias?",
                false, "Sí, Bloquear", "Cancelar", null, null);
        }

        if (!confirmar)
        {
            // Restores the previous value with the guard set so the nested handler call is a
            // no-op. The flag is cleared right after, so later user changes prompt normally.
            _revertiendoPermitirSinStock = true;
            PermitirVentaSinStock = !value;
            _revertiendoPermitirSinStock = false;
            return;
        }

        ProgramarAutoGuardadoPreferencia("ventas_permitir_venta_sin_stock", value ? "true" : "false", "Política de existencias de inventario guardada.");
    }

    partial void OnAlertaStockInsuficienteChanged(bool value)
    {
        if (_cargandoConfiguracion) return;
        ProgramarAutoGuardadoPreferencia("ventas_alerta_stock_insuficiente", value ? "true" : "false", "Aviso de stock insuficiente guardado.");
    }

    partial void OnRecargasActivasPuntoVentaChanged(bool value)
    {
        if (_cargandoConfiguracion) return;
        ProgramarAutoGuardadoPreferencia("pos_recargas_activas", value ? "true" : "false", "Configuración de botón de recargas en mostrador guardada.");
        // Pushes the new value through a static call on the charging view model so the counter
        // reflects it without reloading settings.
        GalneRen.Interfaz.ModelosVista.Cobro.ModeloVistaCobro.ActualizarRecargasActivasEnCaliente(value);
    }

    partial void OnCobroAutomaticoEnvaseChanged(bool value)
    {
        if (_cargandoConfiguracion) return;
        // Turning automatic on clears manual. That nested change runs OnCobroManualEnvaseChanged,
        // which reads the already-updated CobroAutomaticoEnvase and schedules the same key with
        // "1".
        if (value && CobroManualEnvase)
        {
            CobroManualEnvase = false;
        }
        ProgramarAutoGuardadoPreferencia("envases_cobro_automatico", value ? "1" : "0", "Modo de cobro de envases guardado.");
        GalneRen.Interfaz.ModelosVista.Cobro.ModeloVistaCobro.ActualizarModoCobroEnvaseEnCaliente(value);
    }

    partial void OnCobroManualEnvaseChanged(bool value)
    {
        if (_cargandoConfiguracion) return;
        if (value && CobroAutomaticoEnvase)
        {
            CobroAutomaticoEnvase = false;
        }
        // Both toggles share the single key envases_cobro_automatico, so the saved value comes
        // from CobroAutomaticoEnvase rather than from value. Example: manual switched on while
        // automatic is true sets automatic to false; that handler saves "0", and this line saves
        // "0" again.
        ProgramarAutoGuardadoPreferencia("envases_cobro_automatico", CobroAutomaticoEnvase ? "1" : "0", "Modo de cobro de envases guardado.");
        GalneRen.Interfaz.ModelosVista.Cobro.ModeloVistaCobro.ActualizarModoCobroEnvaseEnCaliente(CobroAutomaticoEnvase);
    }

    partial void OnDiasVigenciaValesChanged(int value)
    {
        if (_cargandoConfiguracion) return;
        // Only the persisted value is clamped to 1–365 days, and the property keeps what was
        // typed. For example, 0 is saved as "1", 400 as "365", and 30 unchanged.
        var validado = Math.Clamp(value, 1, 365);
        ProgramarAutoGuardadoPreferencia("dias_vigencia_vale_envase", validado.ToString(), "Vigencia de vales de envase guardada.");
    }

    partial void OnFuentePrimariaSeleccionadaChanged(string value)
    {
        // Preview only; font changes are not auto-saved here.
        OnPropertyChanged(nameof(FuentePreview));
    }

    partial void OnPerfilEscalaSeleccionadoChanged(string value)
    {
        // All preview sizes derive from the selected scale profile, so each one is re-notified.
        OnPropertyChanged(nameof(FactorEscalaPreview));
        OnPropertyChanged(nameof(TamanoPreviewH2));
        OnPropertyChanged(nameof(TamanoPreviewCuerpo));
        OnPropertyChanged(nameof(TamanoPreviewSecundario));
    }

    partial void OnPreferenciaDisenoCobroChanged(GalneRen.Nucleo.Dominio.DTOs.DisenoCobro.DtoPreferenciaDisenoCobro value)
    {
        // Replacing the whole design DTO invalidates every binding derived from it.
        NotificarTodasPropiedadesDiseno();
    }

    partial void OnTopeAccesosRapidosDisenoChanged(int value)
    {
        // Unlike the toggles above, this handler has no loading guard before saving the design
        // settings.
        AutoGuardarAjustesDiseno();
    }

    partial void OnMetodoCosteoChanged(string value)
    {
        // The radio-style booleans and the description are computed from the method string, so
        // bindings must be told to re-read them.
        OnPropertyChanged(nameof(EsMetodoUltimoCosto));
        OnPropertyChanged(nameof(EsMetodoCostoPromedio));
        OnPropertyChanged(nameof(DescripcionMetodoCosteoActivo));
    }

    partial void OnMetodoCalculoMargenChanged(string value)
    {
        OnPropertyChanged(nameof(EsMetodoMargenSobreCosto));
        OnPropertyChanged(nameof(EsMetodoMargenSobreVenta));
        OnPropertyChanged(nameof(DescripcionMetodoCalculoMargenActivo));
    }

    partial void OnServidorFirebirdChanged(string value)
    {
        // Caja role and IP validity are computed from the server address, so any edit refreshes
        // all five.
        OnPropertyChanged(nameof(EsCajaPrincipal));
        OnPropertyChanged(nameof(EsCajaSecundaria));
        OnPropertyChanged(nameof(EsRolServidor));
        OnPropertyChanged(nameof(EsRolCliente));
        OnPropertyChanged(nameof(EsIpServidorInvalida));
    }

    partial void OnEsEnlaceVpnActivoChanged(bool value)
    {
        // The VPN address shown and the link status depend on the active flag, the matrix IP and
        // the assigned IP alike. The three handlers that follow therefore raise the same set.
        OnPropertyChanged(nameof(EquipoIpVpn));
        OnPropertyChanged(nameof(TieneIpVpn));
        OnPropertyChanged(nameof(TieneEnlaceNubeConfigurado));
    }

    partial void OnIpMatrizVpnChanged(string value)
    {
        OnPropertyChanged(nameof(EquipoIpVpn));
        OnPropertyChanged(nameof(TieneIpVpn));
        OnPropertyChanged(nameof(TieneEnlaceNubeConfigurado));
    }

    partial void OnIpVpnAsignadaChanged(string value)
    {
        OnPropertyChanged(nameof(EquipoIpVpn));
        OnPropertyChanged(nameof(TieneIpVpn));
        OnPropertyChanged(nameof(TieneEnlaceNubeConfigurado));
    }

    partial void OnSubredVpnTiendaChanged(string value)
    {
        // Only the cloud-link status depends on the store subnet.
        OnPropertyChanged(nameof(TieneEnlaceNubeConfigurado));
    }

    partial void OnNuevoImpuestoNombreChanged(string value)
    {
        // Blank names leave the code and percentage untouched.
        if (string.IsNullOrWhiteSpace(value)) return;

        // Checks run in this order, so the first match wins. "IEPS + IVA" becomes IEPS, and "IVA
        // EXENTO" becomes EXENTO at 0%. Only EXENTO forces the percentage, and a name with no
        // match keeps the current code.
        if (value.Contains("IEPS", StringComparison.OrdinalIgnoreCase))
        {
            NuevoImpuestoCodigo = "IEPS";
        }
        else if (value.Contains("EXENTO", StringComparison.OrdinalIgnoreCase))
        {
            NuevoImpuestoCodigo = "EXENTO";
            NuevoImpuestoPorcentaje = 0.00m;
        }
        else if (value.Contains("IVA", StringComparison.OrdinalIgnoreCase))
        {
            NuevoImpuestoCodigo = "IVA";
        }
    }

    partial void OnSyncHabilitadoChanged(bool value)
    {
        if (_cargandoConfiguracion) return;

        // Only enabling is gated by license and confirmation; disabling goes straight to notifying
        // and saving.
        if (value)
        {
            if (!TieneLicenciaNube)
            {
                // The revert writes the backing field directly instead of the property, so this
                // handler is not re-entered. It then raises the notifications by hand, queued on
                // the UI dispatcher.
                System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
                {
                    _syncHabilitado = false;
                    OnPropertyChanged(nameof(SyncHabilitado));
                    OnPropertyChanged(nameof(VarianteEstadoNube));
                    OnPropertyChanged(nameof(TextoBadgeEstadoNube));
                    OnPropertyChanged(nameof(PuedeSincronizarNube));
                    OnPropertyChanged(nameof(PuedeProbarConexionNube));
                });

                ModalConfirmacionGalneRen.MostrarAviso(
                    "Add-on GalneRen Cloud Requerido",
                    "La sincronización remota con GalneRen Cloud es un complemento opcional que requiere una licencia oficial con el Add-on de Nube activo.\n\nAdemás, el módulo de sincronización en la nube se encuentra actualmente en fase preliminar de desarrollo.\n\nTu negocio continúa operando al 100% de forma autónoma en modo local seguro sin depender de internet ni de pagos mensuales obligatorios.\n\nPara más información sobre disponibilidad y activación de este Add-on, contacta a soporte técnico.",
                    false,
                    "Entendido",
                    null,
                    Wpf.Ui.Controls.SymbolRegular.AlertUrgent24);
                // Returns before the save, so no preference is written when the license is
                // missing.
                return;
            }
            else
            {
                // Even with a license, enabling asks for explicit confirmation.
                bool confirmarActivacion = ModalConfirmacionGalneRen.Preguntar(
                    "Módulo en Desarrollo — GalneRen Cloud",
                    "El servicio de sincronización en la nube se encuentra actualmente en fase de desarrollo y pruebas técnicas activas.\n\nTus ventas y datos comerciales están protegidos permanentemente en tu base de datos local.\n\n¿Deseas activar la sincronización con la nube para pruebas?",
                    false,
                    "Sí, activar para pruebas",
                    "Mantener en modo local",
                    null,
                    Wpf.Ui.Controls.SymbolRegular.CloudArrowUp24);

                // On refusal the property is reverted the same way as in the no-license branch,
                // and nothing is saved.
                if (!confirmarActivacion)
                {
                    System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
                    {
                        _syncHabilitado = false;
                        OnPropertyChanged(nameof(SyncHabilitado));
                        OnPropertyChanged(nameof(VarianteEstadoNube));
                        OnPropertyChanged(nameof(TextoBadgeEstadoNube));
                        OnPropertyChanged(nameof(PuedeSincronizarNube));
                        OnPropertyChanged(nameof(PuedeProbarConexionNube));
                    });
                    return;
                }
            }
        }

        // Reached when disabling or after a confirmed enable. The badge and command availability
        // depend on SyncHabilitado.
        OnPropertyChanged(nameof(VarianteEstadoNube));
        OnPropertyChanged(nameof(TextoBadgeEstadoNube));
        OnPropertyChanged(nameof(PuedeSincronizarNube));
        OnPropertyChanged(nameof(PuedeProbarConexionNube));

        ProgramarAutoGuardadoPreferencia("sync_habilitado", value ? "true" : "false", "Estado de sincronización en la nube guardado.");

        // A silent connection test runs only when sync is being enabled, a token exists and no
        // test is already running. The task is discarded.
        if (value && TieneTokenNube && !EstaProbandoConexion)
        {
            _ = ProbarConexionSilenciosaAsync();
        }
    }

}
