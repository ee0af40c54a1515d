/*
 * Provides a DataGrid column header with a toggle that switches the action cells between icon-only
 * and icon-plus-label display. The switch is stored as the AjustadorTablasGalneRen
 * MostrarTextoAcciones attached value on the grid. The grid is either set explicitly or found by
 * walking up from this control, and the owning column is found the same way. SincronizarEstado
 * copies the grid's value onto the toggle button; it runs on Loaded, when the control becomes
 * visible, and when DataGrid or ActivarPorDefecto change. Clicks flip the grid value directly.
 * After the state is known, ActualizarGeometriaColumna measures the cells on a deferred dispatcher
 * call and widens or narrows the column to fit.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace GalneRen.Interfaz.Controles;

/// <summary>
/// Control reutilizable de encabezado de columnas de acciones (Opciones) en DataGrid.
/// Proporciona un botón interactivo a nivel de componente para alternar entre la vista
/// reducida (solo íconos) y la vista expandida (íconos con etiquetas).
/// </summary>
public partial class EncabezadoColumnaAccionesGalneRen : UserControl
{
    public static readonly DependencyProperty TituloProperty =
        DependencyProperty.Register(
            nameof(Titulo),
            typeof(string),
            typeof(EncabezadoColumnaAccionesGalneRen),
            new PropertyMetadata("Acciones", OnTituloChanged));

    public static readonly DependencyProperty DataGridProperty =
        DependencyProperty.Register(
            nameof(DataGrid),
            typeof(DataGrid),
            typeof(EncabezadoColumnaAccionesGalneRen),
            new PropertyMetadata(null, OnDataGridChanged));

    public static readonly DependencyProperty ActivarPorDefectoProperty =
        DependencyProperty.Register(
            nameof(ActivarPorDefecto),
            typeof(bool),
            typeof(EncabezadoColumnaAccionesGalneRen),
            new PropertyMetadata(false, OnActivarPorDefectoChanged));

    /// <summary>
    /// Makes sure ActivarPorDefecto forces the expanded state only once per instance. Later syncs
    /// read the grid's own value, so a user's collapse is not undone on the next Loaded or
    /// visibility change.
    /// </summary>
    private bool _estadoInicialAplicado = false;

    public EncabezadoColumnaAccionesGalneRen()
    {
        InitializeComponent();

        // Manejar el evento Loaded del encabezado galneren para sincronizarnos automáticamente
        Loaded += EncabezadoColumnaAccionesGalneRen_Loaded;
        // Collapsed or virtualized headers can miss changes, so the control syncs again each time
        // it becomes visible. It does nothing when it becomes hidden.
        IsVisibleChanged += EncabezadoColumnaAccionesGalneRen_IsVisibleChanged;
    }

    public string Titulo
    {
        get => (string)GetValue(TituloProperty);
        set => SetValue(TituloProperty, value);
    }

    public DataGrid? DataGrid
    {
        get => (DataGrid?)GetValue(DataGridProperty);
        set => SetValue(DataGridProperty, value);
    }

    public bool ActivarPorDefecto
    {
        get => (bool)GetValue(ActivarPorDefectoProperty);
        set => SetValue(ActivarPorDefectoProperty, value);
    }

    private static void OnTituloChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is EncabezadoColumnaAccionesGalneRen encabezado && encabezado.TxtTitulo != null)
        {
            encabezado.TxtTitulo.Text = (string)e.NewValue;
        }
    }

    private static void OnDataGridChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is EncabezadoColumnaAccionesGalneRen encabezado)
        {
            encabezado.SincronizarEstado();
        }
    }

    private static void OnActivarPorDefectoChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is EncabezadoColumnaAccionesGalneRen encabezado)
        {
            encabezado.SincronizarEstado();
        }
    }

    private void EncabezadoColumnaAccionesGalneRen_Loaded(object sender, RoutedEventArgs e)
    {
        SincronizarEstado();
    }

    private void EncabezadoColumnaAccionesGalneRen_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if ((bool)e.NewValue)
        {
            SincronizarEstado();
        }
    }

    /// <summary>
    /// Sincroniza el estilo visual del botón frente al estado de texto de las acciones del DataGrid (AjustadorTablasGalneRen).
    /// </summary>
    public void SincronizarEstado()
    {
        // An explicit DataGrid takes priority over the tree search. With no grid found, or before
        // the button exists, nothing changes, and the first-time default remains pending.
        var dg = DataGrid ?? BuscarDataGridPadre();
        if (dg != null && BtnToggle != null)
        {
            // Si estaba configurado por defecto expandido y es la carga inicial del DataGrid
            if (!_estadoInicialAplicado && ActivarPorDefecto)
            {
                _estadoInicialAplicado = true;
                // The expanded flag is written to the grid, so every action cell sees it, not just
                // this header's button.
                AjustadorTablasGalneRen.SetMostrarTextoAcciones(dg, true);
                BtnToggle.IsChecked = true;
                ActualizarGeometriaColumna(true);
                return;
            }

            // The button mirrors the grid value, so several headers or external code that set it
            // stay consistent. Collapsed state leaves the current width untouched here; only a
            // click recomputes it.
            bool mostrarTexto = AjustadorTablasGalneRen.GetMostrarTextoAcciones(dg);
            BtnToggle.IsChecked = mostrarTexto;

            if (mostrarTexto)
            {
                // Al estar expandido, garantizamos que la columna se ajuste al ancho nativo de los iconos + letras
                ActualizarGeometriaColumna(true);
            }
        }
    }

    private void BtnToggle_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Handling the tunnelling press first keeps the column header underneath from also
        // processing it. Because the toggle button then never toggles itself, its IsChecked is set
        // explicitly below.
        e.Handled = true;

        var dg = DataGrid ?? BuscarDataGridPadre();
        if (dg != null)
        {
            // The new state is the inverse of the grid's stored value, not of the button's, so the
            // grid stays the single source of truth.
            bool nuevoEstado = !AjustadorTablasGalneRen.GetMostrarTextoAcciones(dg);
            AjustadorTablasGalneRen.SetMostrarTextoAcciones(dg, nuevoEstado);

            if (BtnToggle != null)
            {
                BtnToggle.IsChecked = nuevoEstado;
            }

            // Actualizar el ancho de la columna dinámicamente
            ActualizarGeometriaColumna(nuevoEstado);
        }
    }

    public void ActualizarGeometriaColumna(bool mostrarTexto)
    {
        var dataGrid = DataGrid ?? BuscarDataGridPadre();
        if (dataGrid == null)
        {
            return;
        }

        // Without an owning column there is nothing to resize, and the call returns silently.
        var col = BuscarColumnaPropietaria(dataGrid);
        if (col == null)
        {
            return;
        }

        // Ejecutamos asíncronamente para dejar que WPF actualice el enmarcado y el estilo de cada fila
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // These values are computed inside the deferred call, running at Loaded priority,
            // after rows have restyled for the new label mode.
            double maxAncho = 0;
            int rowsMedidas = 0;

            // Medir las primeras 30 filas generadas actualmente en el grid
            for (int i = 0; i < dataGrid.Items.Count && rowsMedidas < 30; i++)
            {
                // Non-realized rows return no container and are skipped without counting. The loop
                // keeps scanning items until 30 realized rows are measured or the items run out.
                if (dataGrid.ItemContainerGenerator.ContainerFromIndex(i) is DataGridRow row)
                {
                    rowsMedidas++;
                    var cellContent = col.GetCellContent(row);
                    if (cellContent != null)
                    {
                        // Measuring with unlimited space yields each cell's natural width instead
                        // of its current column-constrained width.
                        cellContent.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                        if (cellContent.DesiredSize.Width > maxAncho)
                        {
                            maxAncho = cellContent.DesiredSize.Width;
                        }
                    }
                }
            }

            // Fallback para grids sin filas generadas o vacíos
            if (maxAncho <= 0)
            {
                // With no realized rows, a fresh copy of the cell template is built and measured.
                // It is flagged expanded when labels are shown, so its width reflects that mode.
                if (col is DataGridTemplateColumn templateCol && templateCol.CellTemplate != null)
                {
                    try
                    {
                        if (templateCol.CellTemplate.LoadContent() is FrameworkElement dummy)
                        {
                            if (mostrarTexto)
                            {
                                AjustadorTablasGalneRen.SetMostrarTextoAcciones(dummy, true);
                            }

                            dummy.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                            maxAncho = dummy.DesiredSize.Width;
                        }
                    }
                    catch
                    {
                        // Any failure building or measuring the copy leaves the width at zero,
                        // which selects the fixed widths below.
                        maxAncho = 0;
                    }
                }
            }

            // Calcular ancho final
            if (maxAncho > 0)
            {
                // Slack is added, the result is rounded up and floored at 115; expanded mode is
                // floored further at 195. Examples: measured 80 collapsed → 98 → 115; 150.4
                // expanded → 177 → 195; 200.2 expanded → 227.
                double holgura = mostrarTexto ? 26 : 18;
                double anchoPremium = Math.Max(Math.Ceiling(maxAncho + holgura), 115);

                if (mostrarTexto)
                {
                    if (anchoPremium < 195)
                    {
                        anchoPremium = 195;
                    }
                }

                // MinWidth is set equal to Width, so the column cannot be dragged narrower than
                // the computed width.
                col.MinWidth = anchoPremium;
                col.Width = new DataGridLength(anchoPremium);
            }
            else
            {
                // Si no se pudo medir, asignar anchos recomendados seguros
                if (mostrarTexto)
                {
                    // These fixed widths apply only when nothing could be measured.
                    col.MinWidth = 240;
                    col.Width = new DataGridLength(240);
                }
                else
                {
                    col.MinWidth = 115;
                    col.Width = new DataGridLength(115);
                }
            }

            // Forces an immediate layout pass so the new width shows without waiting for the next
            // one.
            dataGrid.UpdateLayout();
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// The first pass climbs from this control toward the grid and returns the column of the first
    /// header holding one. It falls back to the logical parent wherever there is no visual parent,
    /// or where VisualTreeHelper throws for a non-visual element. The second pass matches columns
    /// whose Header is this control or an element containing it. Returns null when neither pass
    /// finds a match.
    /// </summary>
    private DataGridColumn? BuscarColumnaPropietaria(DataGrid dataGrid)
    {
        // 1. Buscar hacia arriba en el árbol visual buscando el DataGridColumnHeader propietario
        DependencyObject? current = this;
        while (current != null && current != dataGrid)
        {
            if (current is DataGridColumnHeader header && header.Column != null)
            {
                return header.Column;
            }

            DependencyObject? parent = null;
            try
            {
                parent = VisualTreeHelper.GetParent(current);
            }
            catch
            {
            }

            if (parent == null)
            {
                parent = LogicalTreeHelper.GetParent(current);
            }

            current = parent;
        }

        // 2. Comparar directamente con las cabeceras de las columnas del DataGrid
        foreach (var c in dataGrid.Columns)
        {
            if (c.Header == this)
            {
                return c;
            }

            if (c.Header is FrameworkElement hfe)
            {
                if (hfe == this || hfe.IsAncestorOf(this))
                {
                    return c;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The search uses the same upward walk as BuscarColumnaPropietaria, with one shortcut: at a
    /// column header it reads the column's DataGridOwner property through reflection, including
    /// non-public members. If that property is absent or not a grid, the walk continues. A null
    /// result makes every caller skip its work.
    /// </summary>
    private DataGrid? BuscarDataGridPadre()
    {
        DependencyObject? parent = this;
        while (parent != null)
        {
            if (parent is DataGrid dg)
            {
                return dg;
            }

            // Búsqueda desde el DataGridColumnHeader
            if (parent is DataGridColumnHeader header)
            {
                var col = header.Column;
                if (col != null)
                {
                    // La clase DataGridColumn guarda una referencia interna DataGridOwner
                    var ownerProp = col.GetType().GetProperty("DataGridOwner",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                    if (ownerProp != null)
                    {
                        if (ownerProp.GetValue(col) is DataGrid ownerDg)
                        {
                            return ownerDg;
                        }
                    }
                }
            }

            DependencyObject? next = null;
            try
            {
                next = VisualTreeHelper.GetParent(parent);
            }
            catch
            {
                next = null;
            }

            if (next == null)
            {
                next = LogicalTreeHelper.GetParent(parent);
            }

            parent = next;
        }

        return null;
    }
}
