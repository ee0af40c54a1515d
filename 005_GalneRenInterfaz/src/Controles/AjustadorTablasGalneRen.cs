/*
 * Adjusts WPF DataGrids through attached properties. Turning on ColumnasAdaptativas hooks the
 * grid's Loaded and Sorting events, and each hook walks the columns to lock row editing, set
 * minimum widths and give sortable columns a SortMemberPath that names a real property of the row
 * type. Sort paths come from the column's binding or, for template columns, from the first usable
 * binding in a freshly loaded copy of the cell template. They are then rewritten from display
 * properties to raw ones, through an explicit table or by stripping a Formato/Texto suffix. A
 * second, inherited property forwards its changes to action buttons and action column headers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace GalneRen.Interfaz.Controles;

public static class AjustadorTablasGalneRen
{
    /// <summary>
    /// Maps a bound display property to the property used for sorting, with keys matched ignoring
    /// case. An entry applies only when the row type is unknown or has the target property. It is
    /// checked before suffix stripping, so it also covers pairs that stripping cannot derive, such
    /// as PeriodoVigenciaFormato to FechaInicio.
    /// </summary>
    private static readonly Dictionary<string, string> MapeosOrdenamientoExplicito = new(StringComparer.OrdinalIgnoreCase)
    {
        ["PeriodoVigenciaFormato"] = "FechaInicio",
        ["ResumenUsosKardex"] = "TotalUsosHistoricos",
        ["PrecioVentaFormato"] = "PrecioVenta",
        ["PrecioCostoFormato"] = "PrecioCosto",
        ["CostoPromedioFormato"] = "CostoPromedio",
        ["PrecioMayoreoFormato"] = "PrecioMayoreo",
        ["TotalFormato"] = "Total",
        ["SubtotalFormato"] = "Subtotal",
        ["DescuentoFormato"] = "Descuento",
        ["CambioFormato"] = "Cambio",
        ["MontoFormato"] = "Monto",
        ["SaldoActualFormato"] = "SaldoActual",
        ["LimiteCreditoFormato"] = "LimiteCredito",
        ["CreditoDisponibleFormato"] = "CreditoDisponible",
        ["EfectivoEsperadoFormato"] = "EfectivoEsperado",
        ["EfectivoDeclaradoFormato"] = "EfectivoDeclarado",
        ["DiferenciaFormato"] = "Diferencia",
        ["TotalVentasFormato"] = "TotalVentas",
        ["FondoInicialFormato"] = "FondoInicial",
        ["FechaFormato"] = "Fecha",
        ["HoraFormato"] = "OcurridoEn",
        ["StockActualTexto"] = "StockActual",
        ["StockMinimoTexto"] = "StockMinimo"
    };

    /// <summary>
    /// Set to true on a DataGrid to attach the Loaded and Sorting handlers; it defaults to false
    /// and has no effect on elements that are not a DataGrid.
    /// </summary>
    public static readonly DependencyProperty ColumnasAdaptativasProperty = 
        DependencyProperty.RegisterAttached("ColumnasAdaptativas", typeof(bool), typeof(AjustadorTablasGalneRen),
            new PropertyMetadata(false, OnColumnasAdaptativasChanged));

    // Propiedad heredable que indica si las acciones de la tabla muestran su texto.
    public static readonly DependencyProperty MostrarTextoAccionesProperty =
        DependencyProperty.RegisterAttached("MostrarTextoAcciones", typeof(bool), typeof(AjustadorTablasGalneRen),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits, OnMostrarTextoAccionesChanged));

    public static bool GetColumnasAdaptativas(DependencyObject obj) => (bool)obj.GetValue(ColumnasAdaptativasProperty);
    public static void SetColumnasAdaptativas(DependencyObject obj, bool value) => obj.SetValue(ColumnasAdaptativasProperty, value);

    public static bool GetMostrarTextoAcciones(DependencyObject obj) => (bool)obj.GetValue(MostrarTextoAccionesProperty);
    public static void SetMostrarTextoAcciones(DependencyObject obj, bool value) => obj.SetValue(MostrarTextoAccionesProperty, value);

    /// <summary>
    /// Because the property inherits, setting it on an ancestor such as the grid raises this
    /// callback on each descendant whose value changes; buttons and headers react differently, and
    /// other elements ignore it.
    /// </summary>
    private static void OnMostrarTextoAccionesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is BotonAccionGalneRen boton)
        {
            boton.ActualizarDesdeInheritedMostrarTexto();
            return;
        }
        if (d is EncabezadoColumnaAccionesGalneRen encabezado)
        {
            encabezado.SincronizarEstado();
            encabezado.ActualizarGeometriaColumna((bool)e.NewValue);
        }
    }

    private static void OnColumnasAdaptativasChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DataGrid dataGrid) return;

        // Handlers are removed before being added, so setting true more than once never subscribes
        // twice; a grid that has already loaded will not raise Loaded again, so its columns are
        // configured right away.
        if ((bool)e.NewValue)
        {
            dataGrid.Loaded -= DataGrid_Loaded;
            dataGrid.Loaded += DataGrid_Loaded;
            dataGrid.Sorting -= DataGrid_Sorting;
            dataGrid.Sorting += DataGrid_Sorting;
            if (dataGrid.IsLoaded)
            {
                AplicarOptimizacionResponsiva(dataGrid);
            }
        }
        else
        {
            dataGrid.Loaded -= DataGrid_Loaded;
            dataGrid.Sorting -= DataGrid_Sorting;
        }
    }

    private static void DataGrid_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is DataGrid dataGrid)
        {
            AplicarOptimizacionResponsiva(dataGrid);
        }
    }

    /// <summary>
    /// Runs before the grid applies its default sort, so re-normalising the clicked column here
    /// lets that sort use the row type even if it was unknown at Loaded, for example because
    /// ItemsSource was still empty.
    /// </summary>
    private static void DataGrid_Sorting(object sender, DataGridSortingEventArgs e)
    {
        if (sender is not DataGrid dataGrid) return;
        Type? tipoItem = ObtenerTipoElemento(dataGrid);
        ConfigurarColumna(e.Column, tipoItem, forzarActualizacionRuta: true);
    }

    /// <summary>
    /// Public so it can be called directly; a null grid is ignored. Grid-wide flags are set first,
    /// then every column is configured against a row type resolved once.
    /// </summary>
    public static void AplicarOptimizacionResponsiva(DataGrid dataGrid)
    {
        if (dataGrid == null) return;

        dataGrid.AutoGenerateColumns = false;
        dataGrid.CanUserAddRows = false;
        dataGrid.CanUserDeleteRows = false;
        dataGrid.CanUserResizeRows = false;
        dataGrid.CanUserResizeColumns = true;
        dataGrid.CanUserSortColumns = true;
        dataGrid.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;

        Type? tipoItem = ObtenerTipoElemento(dataGrid);

        foreach (var columna in dataGrid.Columns)
        {
            ConfigurarColumna(columna, tipoItem, forzarActualizacionRuta: false);
        }
    }

    /// <summary>
    /// forzarActualizacionRuta is true only from the Sorting handler, letting paths left by an
    /// earlier pass be recomputed now that the row type may be known.
    /// </summary>
    private static void ConfigurarColumna(DataGridColumn col, Type? tipoItem, bool forzarActualizacionRuta)
    {
        if (col == null) return;

        if (EsColumnaAcciones(col))
        {
            col.CanUserSort = false;
            col.CanUserResize = false;
            return;
        }

        col.CanUserResize = true;

        // ReadLocalValue tells an unset MinWidth from an explicit one, so XAML values survive and
        // a value assigned here is kept on later passes. Star columns get 90; a fixed width is
        // clamped to 38–65, e.g. 120 gives 65 and 30 gives 38; Auto and other widths get 55.
        if (col.ReadLocalValue(DataGridColumn.MinWidthProperty) == DependencyProperty.UnsetValue)
        {
            if (col.Width.IsStar)
            {
                col.MinWidth = 90;
            }
            else if (col.Width.IsAbsolute && col.Width.Value > 0)
            {
                col.MinWidth = Math.Max(38, Math.Min(col.Width.Value, 65));
            }
            else
            {
                col.MinWidth = 55;
            }
        }

        // When forced, a path is replaced only if it still equals the raw binding path. For
        // example, TotalTexto left as is at Loaded because the type was unknown becomes Total at
        // sort time if the type has Total, while a different path chosen in XAML is kept.
        if (col is DataGridBoundColumn boundColumn && boundColumn.Binding is Binding bind && bind.Path?.Path is string ruta && !string.IsNullOrWhiteSpace(ruta))
        {
            string rutaNormalizada = NormalizarRutaOrdenamiento(ruta, tipoItem);
            // Solo asignamos SortMemberPath si el desarrollador no lo definió explícitamente en XAML.
            if (string.IsNullOrWhiteSpace(col.SortMemberPath) || (forzarActualizacionRuta && string.Equals(col.SortMemberPath, ruta, StringComparison.Ordinal)))
            {
                col.SortMemberPath = rutaNormalizada;
            }
        }
        else if (col is DataGridTemplateColumn templateCol && (string.IsNullOrWhiteSpace(templateCol.SortMemberPath) || forzarActualizacionRuta))
        {
            // An existing SortMemberPath is reused and only re-normalised; otherwise a path is
            // searched for in the cell template. A found path enables sorting, and finding none
            // disables it unless a path is already set.
            string? rutaDerivada = !string.IsNullOrWhiteSpace(templateCol.SortMemberPath) ? templateCol.SortMemberPath : ExtraerRutaBindingDeTemplate(templateCol.CellTemplate);
            if (!string.IsNullOrWhiteSpace(rutaDerivada))
            {
                templateCol.SortMemberPath = NormalizarRutaOrdenamiento(rutaDerivada, tipoItem);
                templateCol.CanUserSort = true;
            }
            else if (string.IsNullOrWhiteSpace(templateCol.SortMemberPath))
            {
                templateCol.CanUserSort = false;
            }
        }
    }

    /// <summary>
    /// Recognises an action column by its header: the dedicated header control, or one of four
    /// words compared after trimming and ignoring case, so " acciones " matches.
    /// </summary>
    private static bool EsColumnaAcciones(DataGridColumn col)
    {
        if (col.Header is EncabezadoColumnaAccionesGalneRen) return true;
        if (col.Header is string header)
        {
            string texto = header.Trim();
            if (string.Equals(texto, "Acciones", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(texto, "Acción", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(texto, "Accion", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(texto, "Opciones", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Tries, in order, the T of an IEnumerable&lt;T&gt; the source implements (skipped when T is
    /// object), then the type of the first non-null source item, then the type of Items[0]. An
    /// exception or no answer gives null, which callers treat as an unknown type.
    /// </summary>
    private static Type? ObtenerTipoElemento(DataGrid dataGrid)
    {
        try
        {
            if (dataGrid.ItemsSource != null)
            {
                var tipoGenerico = dataGrid.ItemsSource.GetType().GetInterfaces()
                    .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(System.Collections.Generic.IEnumerable<>));
                if (tipoGenerico != null)
                {
                    var t = tipoGenerico.GetGenericArguments()[0];
                    if (t != typeof(object)) return t;
                }

                foreach (object? item in dataGrid.ItemsSource)
                {
                    if (item != null) return item.GetType();
                }
            }
            if (dataGrid.Items.Count > 0 && dataGrid.Items[0] != null)
            {
                return dataGrid.Items[0].GetType();
            }
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Example: with a known row type, NombreTexto becomes Nombre if the type has Nombre. The
    /// suffix check is case-sensitive and needs the path to be longer than the suffix, so "Formato"
    /// alone is never reduced to an empty path. Without a row type only the table applies.
    /// </summary>
    private static string NormalizarRutaOrdenamiento(string rutaOriginal, Type? tipoItem)
    {
        if (string.IsNullOrWhiteSpace(rutaOriginal)) return rutaOriginal;

        if (MapeosOrdenamientoExplicito.TryGetValue(rutaOriginal, out string? mapeado))
        {
            if (tipoItem == null || ExistePropiedad(tipoItem, mapeado))
            {
                return mapeado;
            }
        }

        if (tipoItem != null)
        {
            string[] sufijosFormato = { "Formato", "Texto" };
            foreach (string sufijo in sufijosFormato)
            {
                if (rutaOriginal.EndsWith(sufijo, StringComparison.Ordinal) && rutaOriginal.Length > sufijo.Length)
                {
                    string baseName = rutaOriginal[..^sufijo.Length];
                    if (ExistePropiedad(tipoItem, baseName))
                    {
                        return baseName;
                    }
                }
            }
        }

        return rutaOriginal;
    }

    private static bool ExistePropiedad(Type tipo, string nombrePropiedad)
    {
        return tipo.GetProperty(nombrePropiedad, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance) != null;
    }

    /// <summary>
    /// LoadContent builds a new, unattached instance of the template's tree just for inspection.
    /// Bindings on Visibility are tried only when the first pass over content controls finds
    /// nothing, and any failure counts as no path.
    /// </summary>
    private static string? ExtraerRutaBindingDeTemplate(DataTemplate? template)
    {
        if (template == null) return null;

        try
        {
            DependencyObject? contenido = template.LoadContent();
            if (contenido == null) return null;

            string? ruta = BuscarBindingRecursivo(contenido, incluirVisibilidad: false);
            if (!string.IsNullOrWhiteSpace(ruta)) return ruta;

            return BuscarBindingRecursivo(contenido, incluirVisibilidad: true);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Searches depth-first over the logical tree and returns the first usable path, so a node's
    /// own bindings win over its children's and earlier children win over later ones; on a badge,
    /// Estado is tried before Texto.
    /// </summary>
    private static string? BuscarBindingRecursivo(DependencyObject nodo, bool incluirVisibilidad)
    {
        if (nodo == null) return null;
        if (!incluirVisibilidad)
        {
            if (nodo is TextBlock textBlock)
            {
                string? ruta = ObtenerRutaValida(BindingOperations.GetBinding(textBlock, TextBlock.TextProperty));
                if (!string.IsNullOrWhiteSpace(ruta)) return ruta;
            }
            else if (nodo is BadgeEstadoGalneRen badge)
            {
                string? rutaEstado = ObtenerRutaValida(BindingOperations.GetBinding(badge, BadgeEstadoGalneRen.EstadoProperty));
                if (!string.IsNullOrWhiteSpace(rutaEstado)) return rutaEstado;

                string? rutaTexto = ObtenerRutaValida(BindingOperations.GetBinding(badge, BadgeEstadoGalneRen.TextoProperty));
                if (!string.IsNullOrWhiteSpace(rutaTexto)) return rutaTexto;
            }
            else if (nodo is ToggleButton toggle)
            {
                string? ruta = ObtenerRutaValida(BindingOperations.GetBinding(toggle, ToggleButton.IsCheckedProperty));
                if (!string.IsNullOrWhiteSpace(ruta)) return ruta;
            }
            else if (nodo is CheckBoxGalneRen checkBox)
            {
                string? ruta = ObtenerRutaValida(BindingOperations.GetBinding(checkBox, CheckBoxGalneRen.IsCheckedProperty));
                if (!string.IsNullOrWhiteSpace(ruta)) return ruta;
            }
        }
        else
        {
            if (nodo is UIElement uiElement)
            {
                string? ruta = ObtenerRutaValida(BindingOperations.GetBinding(uiElement, UIElement.VisibilityProperty));
                if (!string.IsNullOrWhiteSpace(ruta)) return ruta;
            }
        }

        foreach (object hijo in LogicalTreeHelper.GetChildren(nodo))
        {
            if (hijo is DependencyObject hijoDo)
            {
                string? ruta = BuscarBindingRecursivo(hijoDo, incluirVisibilidad);
                if (!string.IsNullOrWhiteSpace(ruta)) return ruta;
            }
        }

        return null;
    }

    /// <summary>
    /// Keeps only bindings that resolve against the row's DataContext. Those with RelativeSource,
    /// Source or ElementName point elsewhere, and "." or paths mentioning DataContext do not name a
    /// single row property.
    /// </summary>
    private static string? ObtenerRutaValida(Binding? binding)
    {
        if (binding == null) return null;
        if (binding.RelativeSource != null || binding.Source != null || binding.ElementName != null) return null;
        
        string? ruta = binding.Path?.Path;
        if (string.IsNullOrWhiteSpace(ruta) || ruta == "." || ruta.Contains("DataContext", StringComparison.OrdinalIgnoreCase)) 
            return null;
        
        return ruta;
    }
}
