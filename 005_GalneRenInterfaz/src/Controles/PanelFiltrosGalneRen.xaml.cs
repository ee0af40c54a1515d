/*
 * Shows the active filters as removable chips and opens a popup for editing them. The host binds
 * an ObservableCollection to FiltrosActivos. The panel subscribes to that collection so that
 * ContadorFiltros and TieneFiltrosActivos are recomputed on every add, remove or clear. Chip,
 * clear and apply buttons change the collection or close the popup, then raise FiltrosAplicados,
 * and also FiltrosLimpiados when clearing, so the host can re-run its query.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace GalneRen.Interfaz.Controles;

/// <summary>
/// One chip in the panel; the chip's button carries the whole item in its Tag, which is how
/// BtnQuitarChip_Click finds what to remove.
/// </summary>
public class FiltroActivoItem
{
    public string Clave { get; set; } = string.Empty;
    public string Etiqueta { get; set; } = string.Empty;
    public object? Valor { get; set; }
    public string ValorTexto { get; set; } = string.Empty;
    /// <summary>
    /// Items set to false survive both chip removal and LimpiarTodos, and do not count toward
    /// TieneFiltrosActivos.
    /// </summary>
    public bool EsRemovible { get; set; } = true;
}

public partial class PanelFiltrosGalneRen : UserControl
{
    public static readonly DependencyProperty FiltrosActivosProperty =
        DependencyProperty.Register(
            nameof(FiltrosActivos),
            typeof(ObservableCollection<FiltroActivoItem>),
            typeof(PanelFiltrosGalneRen),
            new PropertyMetadata(null, OnFiltrosActivosChanged));

    public static readonly DependencyProperty ContadorFiltrosProperty =
        DependencyProperty.Register(
            nameof(ContadorFiltros),
            typeof(int),
            typeof(PanelFiltrosGalneRen),
            new PropertyMetadata(0));

    public static readonly DependencyProperty TieneFiltrosActivosProperty =
        DependencyProperty.Register(
            nameof(TieneFiltrosActivos),
            typeof(bool),
            typeof(PanelFiltrosGalneRen),
            new PropertyMetadata(false));

    public static readonly DependencyProperty TextoBotonProperty =
        DependencyProperty.Register(
            nameof(TextoBoton),
            typeof(string),
            typeof(PanelFiltrosGalneRen),
            new PropertyMetadata("Filtros avanzados"));

    public static readonly DependencyProperty ContenidoPanelProperty =
        DependencyProperty.Register(
            nameof(ContenidoPanel),
            typeof(object),
            typeof(PanelFiltrosGalneRen),
            new PropertyMetadata(null));

    public ObservableCollection<FiltroActivoItem>? FiltrosActivos
    {
        get => (ObservableCollection<FiltroActivoItem>?)GetValue(FiltrosActivosProperty);
        set => SetValue(FiltrosActivosProperty, value);
    }

    /// <summary>
    /// Fires when the whole collection is replaced, not when items change; item changes arrive
    /// through OnColeccionChanged once subscribed here.
    /// </summary>
    private static void OnFiltrosActivosChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is PanelFiltrosGalneRen panel)
        {
            panel.ActualizarContador();

            // Unhooks the old collection so it can no longer refresh this panel's counters after
            // being swapped out.
            if (e.OldValue is ObservableCollection<FiltroActivoItem> oldColeccion)
                oldColeccion.CollectionChanged -= panel.OnColeccionChanged;

            if (e.NewValue is ObservableCollection<FiltroActivoItem> nuevoColeccion)
                nuevoColeccion.CollectionChanged += panel.OnColeccionChanged;
        }
    }

    private void OnColeccionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        ActualizarContador();
    }

    private void ActualizarContador()
    {
        // The two values count different things. With three items, one of them fixed,
        // ContadorFiltros is 3 and TieneFiltrosActivos is true. With only that fixed item, they
        // are 1 and false.
        int total = FiltrosActivos?.Where(f => f.EsRemovible).Count() ?? 0;
        int todos = FiltrosActivos?.Count ?? 0;

        ContadorFiltros = todos;
        TieneFiltrosActivos = total > 0;
    }

    public int ContadorFiltros
    {
        get => (int)GetValue(ContadorFiltrosProperty);
        private set => SetValue(ContadorFiltrosProperty, value);
    }

    public bool TieneFiltrosActivos
    {
        get => (bool)GetValue(TieneFiltrosActivosProperty);
        private set => SetValue(TieneFiltrosActivosProperty, value);
    }

    public string TextoBoton
    {
        get => (string)GetValue(TextoBotonProperty);
        set => SetValue(TextoBotonProperty, value);
    }

    public object? ContenidoPanel
    {
        get => GetValue(ContenidoPanelProperty);
        set => SetValue(ContenidoPanelProperty, value);
    }

    public event EventHandler? FiltrosAplicados;
    public event EventHandler? FiltrosLimpiados;

    public PanelFiltrosGalneRen()
    {
        InitializeComponent();
    }

    private void BtnAbrirFiltros_Click(object sender, RoutedEventArgs e)
    {
        // The same button both opens and closes the popup.
        PopupFiltros.IsOpen = !PopupFiltros.IsOpen;
    }

    private void BtnQuitarChip_Click(object sender, RoutedEventArgs e)
    {
        // Clicks whose sender is not a Button carrying a FiltroActivoItem in its Tag are ignored.
        if (sender is Button btn && btn.Tag is FiltroActivoItem filtro)
        {
            if (!filtro.EsRemovible)
                return;

            FiltrosActivos?.Remove(filtro);
            FiltrosAplicados?.Invoke(this, EventArgs.Empty);
        }
    }

    private void BtnLimpiarTodo_Click(object sender, RoutedEventArgs e)
    {
        LimpiarTodos();
    }

    private void BtnLimpiarEnPopup_Click(object sender, RoutedEventArgs e)
    {
        LimpiarTodos();
        PopupFiltros.IsOpen = false;
    }

    private void BtnAplicar_Click(object sender, RoutedEventArgs e)
    {
        // The popup closes before the event is raised, so handlers see it already closed.
        PopupFiltros.IsOpen = false;
        FiltrosAplicados?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Non-removable items are copied aside, the collection is cleared, and they are re-added in
    /// their original order. Each Clear and Add recomputes the counters through OnColeccionChanged.
    /// </summary>
    private void LimpiarTodos()
    {
        if (FiltrosActivos != null)
        {
            var removiblesIds = FiltrosActivos.Where(f => !f.EsRemovible).ToList();
            FiltrosActivos.Clear();
            foreach (var f in removiblesIds)
                FiltrosActivos.Add(f);
        }
        // Both events fire even when FiltrosActivos is null, FiltrosLimpiados first.
        FiltrosLimpiados?.Invoke(this, EventArgs.Empty);
        FiltrosAplicados?.Invoke(this, EventArgs.Empty);
    }
}
