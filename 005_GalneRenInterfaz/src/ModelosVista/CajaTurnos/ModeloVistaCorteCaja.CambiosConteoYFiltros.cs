/*
 * Reacts to property changes on the cash-close view model. Coin counts recompute the bill tally,
 * and typed amounts are parsed into decimals. Tab changes raise notifications for the properties
 * that depend on them. Kardex and history filters either refilter at once or restart a debounced
 * search. Both searches follow one pattern: cancel and dispose the previous token source, create a
 * new one, and pass its token so an older pending search can be cancelled.
 */
using System;
using System.Globalization;
using System.Threading;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;

namespace GalneRen.Interfaz.ModelosVista.CajaTurnos;

public partial class ModeloVistaCorteCaja : ModeloVistaBase, IActivableVista
{
    // ==================== MODO CONTEO (Rapido / Desglose) ====================

    partial void OnCant1Changed(int value)
    {
        ActualizarConteoBilletes();
    }

    partial void OnCant050Changed(int value)
    {
        ActualizarConteoBilletes();
    }

    partial void OnEsModoConteoRapidoChanged(bool value)
    {
        OnPropertyChanged(nameof(EsModoConteoDesglose));
    }

    // ==================== CONTEO: EFECTIVO CAPTURADO ====================

    partial void OnTextoEfectivoContadoChanged(string value)
    {
        // When the flag is set, the text is being written from code, so it is not parsed back into
        // the stored amount.
        if (_actualizandoTextoInterno)
        {
            return;
        }

        // Strips the symbols first, so "$1,250.50" becomes "1250.50", which the invariant parse
        // reads as 1250.50.
        var textoLimpio = (value ?? string.Empty).Replace("$", "").Replace(",", "").Trim();

        // Invariant culture is tried first and es-MX second, and negative results clamp to 0. Text
        // that is not blank and not parseable leaves the previous amount unchanged.
        if (decimal.TryParse(textoLimpio, NumberStyles.Number, CultureInfo.InvariantCulture, out var monto))
        {
            _efectivoContado = Math.Max(0m, monto);
        }
        else if (decimal.TryParse(textoLimpio, NumberStyles.Number, CultureInfo.GetCultureInfo("es-MX"), out var montoLocal))
        {
            _efectivoContado = Math.Max(0m, montoLocal);
        }
        else if (string.IsNullOrWhiteSpace(textoLimpio))
        {
            _efectivoContado = 0m;
        }

        NotificarCambiosConteo();
    }

    // ==================== RECTIFICACIÓN DE CORTE ====================

    partial void OnTextoMontoRectificadoChanged(string value)
    {
        var textoLimpio = (value ?? string.Empty).Replace("$", "").Replace(",", "").Trim();

        if (decimal.TryParse(textoLimpio, NumberStyles.Number, CultureInfo.InvariantCulture, out var monto))
        {
            MontoRectificado = Math.Max(0m, monto);
        }
        else if (decimal.TryParse(textoLimpio, NumberStyles.Number, CultureInfo.GetCultureInfo("es-MX"), out var montoLocal))
        {
            MontoRectificado = Math.Max(0m, montoLocal);
        }
        else if (string.IsNullOrWhiteSpace(textoLimpio))
        {
            MontoRectificado = 0m;
        }

        // The error is cleared on every edit, even when the text did not parse.
        ErrorRectificacion = string.Empty;
    }

    // ==================== KARDEX: FILTROS Y BÚSQUEDA ====================

    partial void OnFiltroTipoKardexChanged(string value)
    {
        FiltrarKardexTurnoActivo();
    }

    partial void OnTextoBusquedaKardexChanged(string value)
    {
        // Cancel comes before Dispose, so the pending debounced search observes the cancellation.
        _ctsBusquedaKardex?.Cancel();
        _ctsBusquedaKardex?.Dispose();
        _ctsBusquedaKardex = new CancellationTokenSource();
        var token = _ctsBusquedaKardex.Token;

        // The call is not awaited, so the setter returns immediately.
        EjecutarFiltroKardexDebouncedAsync(token);
    }

    // ==================== PESTAÑAS ====================

    partial void OnPestanaCajaActivaChanged(string value)
    {
        OnPropertyChanged(nameof(MostrarPestanaKardex));
        OnPropertyChanged(nameof(MostrarPestanaHistorial));
    }

    partial void OnPestanaModalDetalleChanged(string value)
    {
        OnPropertyChanged(nameof(MostrarPestanaModalResumen));
        OnPropertyChanged(nameof(MostrarPestanaModalKardex));
    }

    // ==================== HISTORIAL: FILTROS Y BÚSQUEDA ====================

    partial void OnTextoBusquedaChanged(string value)
    {
        _ctsBusquedaHistorial?.Cancel();
        _ctsBusquedaHistorial?.Dispose();
        _ctsBusquedaHistorial = new CancellationTokenSource();
        var token = _ctsBusquedaHistorial.Token;

        EjecutarFiltroHistorialDebouncedAsync(token);
    }

    partial void OnFiltroTipoChanged(string value)
    {
        AplicarFiltrosHistorial();
    }

    partial void OnFiltroPeriodoChanged(string value)
    {
        // A period change reloads the history without awaiting it, whereas a type change only
        // calls AplicarFiltrosHistorial.
        CargarHistorialAsync();
    }
}
