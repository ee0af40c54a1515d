/*
 * Change hooks for the inventory view model, run after the matching properties change. Text
 * filters for search and audit each cancel and dispose their previous token source, then start a
 * new debounced run without awaiting it, so only the latest keystroke's run carries a live token.
 * Branch, audit-type and motive changes trigger reloads or notify dependent properties.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Datos.Repositorios;
using Microsoft.Extensions.Logging;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Contratos;
using Microsoft.Extensions.DependencyInjection;
using WpfBinding = System.Windows.Data.Binding;

namespace GalneRen.Interfaz.ModelosVista.Inventario;

/// <summary>
/// ViewModel principal del módulo de Inventario.
/// Controla Stock actual, Kardex, Movimientos, Alertas, Transferencias y Ajustes.
/// </summary>
public partial class ModeloVistaInventario : ModeloVistaBase, IActivableVista
{
    // ========================================================================
    // ESTADO
    // ========================================================================

    partial void OnAjusteCantidadTextoChanged(string value) => RecalcularVistaPreviaAjuste();
    /// <summary>
    /// Quantity text and mode both feed the adjustment preview, so changing either recomputes it.
    /// </summary>
    partial void OnAjusteModoChanged(string value) => RecalcularVistaPreviaAjuste();

    // ========================================================================
    // PESTAÑA AUDITORÍA — Logs del sistema con periodos y filtros
    // ========================================================================

    /// <summary>Cancela query anterior y lanza auditoría filtrada.</summary>
    partial void OnFiltroAuditoriaTextoChanged(string? value)
    {
        // Cancelling before replacing the source signals the pending debounced run to stop, so
        // only the newest filter text is applied.
        _ctsBusquedaAuditoria?.Cancel();
        _ctsBusquedaAuditoria?.Dispose();
        _ctsBusquedaAuditoria = new CancellationTokenSource();
        var ct = _ctsBusquedaAuditoria.Token;
        // The task is discarded, so the setter returns at once and the filter runs in the
        // background.
        _ = EjecutarFiltroAuditoriaDebouncedAsync(ct);
    }

    partial void OnProductoSeleccionadoChanged(DtoStockProducto? value)
    {
        // Solo se aplica automáticamente si el modal de ajuste está abierto.
        if (value is not null && MostrarModalAjuste)
            SeleccionarProductoParaAjuste(value);
    }

    partial void OnBusquedaTextoChanged(string? value)
    {
        // Cancelar búsqueda anterior y relanzar el filtro
        _ctsBusqueda?.Cancel();
        _ctsBusqueda?.Dispose();
        _ctsBusqueda = new CancellationTokenSource();
        var ct = _ctsBusqueda.Token;

        _ = EjecutarFiltroDebouncedAsync(ct);
    }

    partial void OnSucursalSeleccionadaChanged(DtoSucursalAlmacen? value)
    {
        // Skips reloading before the initial data load and when the selection is cleared to null.
        if (!_datosCargados || value is null) return;
        _ = RecargarPorCambioSucursalAsync();
    }

    partial void OnKardexTextoFiltroChanged(string value)
    {
        AplicarFiltroKardex();
    }
    [RelayCommand]
    private void FiltrarAuditoriaPorTarjeta(string? tipo)
    {
        // Clicking the same card again toggles the filter off. With the filter at "X", passing "X"
        // gives null and passing "Y" gives "Y". Null or empty input always clears it.
        FiltroAuditoriaTipo = string.IsNullOrEmpty(tipo) || FiltroAuditoriaTipo == tipo
            ? null : tipo;
    }

    partial void OnFiltroAuditoriaTipoChanged(string? value)
    {
        // Audit data reloads only while its tab is active.
        if (PestanaActiva == "auditoria") _ = CargarAuditoriaAsync();
    }

    /// <summary>
    /// The placeholder is derived from the motive, so bindings must be told it changed too.
    /// </summary>
    partial void OnNuevoMotivoOperacionChanged(string value) => OnPropertyChanged(nameof(NuevoMotivoPlaceholder));
}
