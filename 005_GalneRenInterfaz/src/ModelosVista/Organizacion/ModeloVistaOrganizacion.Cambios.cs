/*
 * Hooks that the MVVM toolkit's generated observable properties call after each value change,
 * sending that change to a filter, a load, a preference save or a dependent-property refresh.
 * Search text and status filters re-run the in-memory filters for boxes, roles, branches and
 * users. Column and action-text toggles persist user preferences. Async work is started by
 * discarding the returned task, so the property setter returns without waiting for the load or
 * save to finish.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Interfaz.Servicios;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Servicios;

namespace GalneRen.Interfaz.ModelosVista.Organizacion;

/// <summary>
/// ModeloVista para la vista de organización del negocio.
/// Gestiona datos del negocio, sucursales, cajas e impresoras.
/// </summary>
public partial class ModeloVistaOrganizacion : ModeloVistaBase, IActivableVista
{

    partial void OnTextoBusquedaCajaChanged(string value) => FiltrarCajas();

    partial void OnFiltroEstadoCajasChanged(string value) => FiltrarCajas();

    /// <summary>
    /// A cleared selection passes a null id to the loader rather than skipping the reload.
    /// </summary>
    partial void OnSucursalFiltroCajasSeleccionadaChanged(Sucursal? value)
        => _ = CargarCajasPorSucursalAsync(value?.SucursalId);

    /// <summary>
    /// Each toggle saves under its own column key, so changing one column stores only that column's
    /// preference.
    /// </summary>
    partial void OnMostrarColumnaPrefijoCajaChanged(bool value) => _ = GuardarPreferenciaColumnaCajaAsync("prefijo", value);
    partial void OnMostrarColumnaSecuencialCajaChanged(bool value) => _ = GuardarPreferenciaColumnaCajaAsync("secuencial", value);
    partial void OnMostrarColumnaImpresoraCajaChanged(bool value) => _ = GuardarPreferenciaColumnaCajaAsync("impresora", value);
    partial void OnMostrarColumnaBasculaCajaChanged(bool value) => _ = GuardarPreferenciaColumnaCajaAsync("bascula", value);
    partial void OnMostrarColumnaCajonCajaChanged(bool value) => _ = GuardarPreferenciaColumnaCajaAsync("cajon", value);

    partial void OnIndicePestanaChanged(int value)
    {
        // Tab 2 reloads boxes with the current branch filter on every visit, and tab 5 refreshes
        // license metrics; any other index does nothing here.
        if (value == 2)
        {
            // Recargar cajas de la sucursal seleccionada al abrir la pestaña
            _ = CargarCajasPorSucursalAsync(SucursalFiltroCajasSeleccionada?.SucursalId);
        }
        else if (value == 5)
        {
            ActualizarMetricasLicencia();
        }
    }

    partial void OnMostrarTextoAccionesChanged(bool value) => _ = GuardarPreferenciaTextoAccionesAsync(value);

    partial void OnNegocioRegimenFiscalChanged(string value)
    {
        // While organization data is being loaded, assigning the regime must not trigger an
        // auto-save of the value just read.
        if (_cargandoDatosOrganizacion) return;
        AutoGuardarRegimenFiscal(value);
    }

    partial void OnTextoBusquedaRolChanged(string value) => FiltrarRoles();

    partial void OnTextoBusquedaSucursalChanged(string value) => FiltrarSucursales();

    partial void OnFiltroEstadoSucursalesChanged(string value) => FiltrarSucursales();

    partial void OnSucursalSeleccionadaChanged(Sucursal? value) { }

    partial void OnFormSucursalOrigenIdChanged(string? value) => ActualizarMensajeReplicacion(value);

    /// <summary>
    /// EsCrearComoBodega is derived from this flag, so bindings are told to re-read it.
    /// </summary>
    partial void OnFormSucursalCrearCajaInicialChanged(bool value) => OnPropertyChanged(nameof(EsCrearComoBodega));

    partial void OnTextoBusquedaUsuarioChanged(string value) => FiltrarUsuarios();

    partial void OnFiltroEstadoUsuariosChanged(string value) => FiltrarUsuarios();

    /// <summary>
    /// Toggling global access changes which branches the user's summary describes.
    /// </summary>
    partial void OnFormUsuarioAccesoGlobalChanged(bool value)
        => ActualizarResumenSucursalesUsuario();
}
