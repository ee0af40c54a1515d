/*
 * Lets the user pick the options of a composite product in a modal window, counting each pick
 * against the minimum and maximum of the structure's first option group. On confirmation it turns
 * the picks, plus the structure's fixed inputs, into a list of selected components. Each option is
 * wrapped in an OpcionVisualVM, which works out stock blocking, display text and a fuzzy search
 * score, and raises change notifications so the bound list redraws. Typing in the search box
 * rescores and reorders the visible list, while arrow keys, Enter, Escape, clicks and the plus and
 * minus buttons all share one focus index and the same selection rules. After every quantity
 * change ActualizarEstadoSeleccion recomputes totals, per-option limit flags, counter colours and
 * whether confirming is allowed, and the caller reads ComponentesSeleccionados once DialogResult
 * is true.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Servicios;

namespace GalneRen.Interfaz.Vistas.Cobro;

public partial class ModalSeleccionCompuesto : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// Per-option view model where quantity, focus and limit flags raise PropertyChanged for
    /// themselves and for the computed properties that depend on them, while the plain properties
    /// are filled once through the object initializer.
    /// </summary>
    public class OpcionVisualVM : INotifyPropertyChanged
    {
        public string ProductoId { get; set; } = string.Empty;
        private int _indiceVisual;
        /// <summary>
        /// One-based number shown next to the option; FiltrarOpciones renumbers visible options
        /// after each search, so AtajoVisual is notified along with it.
        /// </summary>
        public int IndiceVisual
        {
            get => _indiceVisual;
            set
            {
                if (_indiceVisual != value)
                {
                    _indiceVisual = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(AtajoVisual));
                }
            }
        }
        public string AtajoVisual => IndiceVisual.ToString();

        private string _nombre = string.Empty;
        /// <summary>
        /// Setting the name also stores its normalized form and its words split on spaces, which
        /// EvaluarPuntaje compares against the normalized search term and tokens.
        /// </summary>
        public string Nombre
        {
            get => _nombre;
            set
            {
                _nombre = value;
                NombreNormalizado = MotorBusquedaProductos.Normalizar(value);
                PalabrasNombre = NombreNormalizado.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            }
        }
        public string NombreNormalizado { get; private set; } = string.Empty;
        public string[] PalabrasNombre { get; private set; } = System.Array.Empty<string>();

        public decimal StockActual { get; set; }
        public string UnidadId { get; set; }
        public string Unidad { get; set; } = string.Empty;
        public int PrecioExtraCentavos { get; set; }

        public int PoliticaStock { get; set; }
        public bool PermitirVentaSinStockGeneral { get; set; }

        /// <summary>
        /// Policy 1 always blocks selling without stock, policy 0 defers to the general flag, and
        /// any other value, such as 2, never blocks.
        /// </summary>
        public bool BloqueoEstricto => PoliticaStock == 1 || (PoliticaStock == 0 && !PermitirVentaSinStockGeneral);
        /// <summary>
        /// Out of stock only when blocking applies and less than one portion is left; with policy 1
        /// and portion 0.1, stock 0.05 counts as sold out while stock 0.1 does not.
        /// </summary>
        public bool EstaAgotado => BloqueoEstricto && StockActual < CantidadPorcion;

        public bool PuedeSeleccionarse => !EstaAgotado;

        /// <summary>
        /// Whole stock values print with no decimals and fractional ones with three, e.g. 5 and
        /// 2.5, with separators from the current culture; policy 2 with zero or negative stock adds
        /// a note that selling without stock is allowed.
        /// </summary>
        public string StockTexto => EstaAgotado ? "Agotado (Sin existencias)" :
            (PoliticaStock == 2 && StockActual <= 0) ? $"Disponible: {(StockActual % 1 == 0 ? StockActual.ToString("N0") : StockActual.ToString("N3"))} {Unidad} (Permite sin stock)" :
            $"Disponible: {(StockActual % 1 == 0 ? StockActual.ToString("N0") : StockActual.ToString("N3"))} {Unidad}";
        /// <summary>
        /// Cents are divided by 100 and formatted as currency in the current culture, so 1250 shows
        /// as 12.50 with the culture's symbol.
        /// </summary>
        public string PrecioExtraFormato => $"+{(PrecioExtraCentavos / 100m):C2}";
        public Visibility VisibilityPrecioExtra => PrecioExtraCentavos > 0 ? Visibility.Visible : Visibility.Collapsed;

        private decimal _cantidadSeleccionada;
        /// <summary>
        /// Holds a whole count of picks stored as decimal; changes also notify the selected flag,
        /// the badge text and the decrement flag derived from it.
        /// </summary>
        public decimal CantidadSeleccionada
        {
            get => _cantidadSeleccionada;
            set
            {
                if (_cantidadSeleccionada != value)
                {
                    _cantidadSeleccionada = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(EstaSeleccionado));
                    OnPropertyChanged(nameof(BadgeCantidadTexto));
                    OnPropertyChanged(nameof(PuedeDecrementar));
                }
            }
        }

        public bool EstaSeleccionado => CantidadSeleccionada > 0;
        /// <summary>
        /// Reads e.g. "3 seleccionados" above one and the singular label at exactly one.
        /// </summary>
        public string BadgeCantidadTexto => CantidadSeleccionada > 1 ? $"{CantidadSeleccionada:N0} seleccionados" : "Seleccionado";

        /// <summary>Cantidad de fracciones decimales por cada unidad física o seleccionada (ej. 0.1 para 10 porciones por unidad)</summary>
        public decimal CantidadPorcion { get; set; } = 0.1m;

        public Brush ColorStockBrush => EstaAgotado ? Brushes.IndianRed : Brushes.Gray;

        private bool _estaDesactivadoPorLimite;
        /// <summary>
        /// Set by ActualizarEstadoSeleccion on unselected options once the total reaches the
        /// maximum, which makes the limit text visible.
        /// </summary>
        public bool EstaDesactivadoPorLimite
        {
            get => _estaDesactivadoPorLimite;
            set
            {
                if (_estaDesactivadoPorLimite != value)
                {
                    _estaDesactivadoPorLimite = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(TextoLimiteVisible));
                }
            }
        }

        private bool _limiteTotalAlcanzado;
        /// <summary>
        /// Every option gets the same value from ActualizarEstadoSeleccion; it feeds
        /// PuedeIncrementar.
        /// </summary>
        public bool LimiteTotalAlcanzado
        {
            get => _limiteTotalAlcanzado;
            set
            {
                if (_limiteTotalAlcanzado != value)
                {
                    _limiteTotalAlcanzado = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(PuedeIncrementar));
                }
            }
        }

        public bool PuedeIncrementar => PuedeSeleccionarse && !LimiteTotalAlcanzado;
        public bool PuedeDecrementar => CantidadSeleccionada > 0;
        public Visibility TextoLimiteVisible => EstaDesactivadoPorLimite ? Visibility.Visible : Visibility.Collapsed;

        private bool _estaEnfocado;
        public bool EstaEnfocado
        {
            get => _estaEnfocado;
            set
            {
                if (_estaEnfocado != value)
                {
                    _estaEnfocado = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Returns 0 to hide an option, or a positive score to rank it. An empty term gives every
        /// option 100 and an exact normalized match gives 5000. Otherwise the score adds 3000 for a
        /// prefix or 2000 for a substring match of the whole term, plus a bonus per token matched
        /// against a word of the name. Example: term "pap fri" against a name whose words are
        /// "papas" and "fritas" gets no whole-term match but two prefix hits, 400 + 400 = 800.
        /// </summary>
        public int EvaluarPuntaje(string terminoNormalizado, string[] tokens)
        {
            if (string.IsNullOrWhiteSpace(terminoNormalizado)) return 100;

            int puntajeTotal = 0;

            // The exact match returns at once, so no token bonuses are added on top of it.
            if (NombreNormalizado == terminoNormalizado) return 5000;

            if (NombreNormalizado.StartsWith(terminoNormalizado, System.StringComparison.Ordinal))
                puntajeTotal += 3000;
            else if (NombreNormalizado.Contains(terminoNormalizado, System.StringComparison.Ordinal))
                puntajeTotal += 2000;

            bool todosTokensCoinciden = true;
            foreach (var token in tokens)
            {
                if (string.IsNullOrWhiteSpace(token)) continue;

                bool tokenCoincide = false;
                // Words are checked in name order and the first word that starts with or contains
                // the token decides, so a substring hit on an earlier word gives 200 even if a
                // later word would give a prefix hit.
                foreach (var palabra in PalabrasNombre)
                {
                    if (palabra.StartsWith(token, System.StringComparison.Ordinal))
                    {
                        puntajeTotal += 400;
                        tokenCoincide = true;
                        break;
                    }
                    else if (palabra.Contains(token, System.StringComparison.Ordinal))
                    {
                        puntajeTotal += 200;
                        tokenCoincide = true;
                        break;
                    }
                }

                // Tokens of three or more characters with no plain match get a typo check:
                // tolerance is 1 edit for 3 to 4 characters and 2 for longer ones, and only words
                // whose length differs by at most that much are tried.
                if (!tokenCoincide && token.Length >= 3)
                {
                    int tolerancia = token.Length <= 4 ? 1 : 2;
                    foreach (var palabra in PalabrasNombre)
                    {
                        if (System.Math.Abs(palabra.Length - token.Length) <= tolerancia)
                        {
                            // Longer words are cut to the token length so a typed start of a word
                            // is compared with the same stretch of the word.
                            var subPalabra = palabra.Length > token.Length ? palabra.Substring(0, token.Length) : palabra;
                            int dist = MotorBusquedaProductos.DistanciaLevenshtein(token, subPalabra);
                            if (dist <= tolerancia)
                            {
                                // Each edit costs 40 of a 150 bonus; token "papaz" against word
                                // "papas" is one edit apart, within the tolerance of 2, and adds
                                // 110.
                                puntajeTotal += 150 - (dist * 40);
                                tokenCoincide = true;
                                break;
                            }
                        }
                    }
                }

                // The first token with no match stops the loop, so later tokens add nothing.
                if (!tokenCoincide)
                {
                    todosTokensCoinciden = false;
                    break;
                }
            }

            // An unmatched token hides the option unless the whole term already matched as a
            // prefix or substring (2000 or more), which keeps such options visible.
            if (!todosTokensCoinciden && puntajeTotal < 2000) return 0;

            return puntajeTotal;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? propName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }
    }

    /// <summary>
    /// Only InsumosFijos is read from it again, in Confirmar.
    /// </summary>
    private readonly DtoEstructuraCompuesto _estructura;
    /// <summary>
    /// Every option in group order; totals and confirmation use this full list, so selections
    /// hidden by a search still count.
    /// </summary>
    private readonly List<OpcionVisualVM> _opcionesVisuales = new();
    /// <summary>
    /// Options currently shown, in score order; the focus index and visual numbering refer to this
    /// list.
    /// </summary>
    private List<OpcionVisualVM> _opcionesFiltradas = new();
    private readonly int _maximoPermitido;
    private readonly int _minimoRequerido;
    /// <summary>
    /// Index into _opcionesFiltradas of the keyboard-focused option, or -1 when that list is empty.
    /// </summary>
    private int _indiceEnfocado;

    /// <summary>
    /// Filled only by Confirmar, so it stays empty when the window is cancelled.
    /// </summary>
    public List<DtoComponenteSeleccionado> ComponentesSeleccionados { get; private set; } = new();

    public ModalSeleccionCompuesto(DtoEstructuraCompuesto estructura, bool permitirVentaSinStockGeneral = false)
    {
        InitializeComponent();
        _estructura = estructura;

        TxtNombreProducto.Text = estructura.ProductoPadreNombre;

        // Only the first option group is used; without any group both limits default to 1 and the
        // list stays empty.
        var grupo = estructura.GruposOpciones.FirstOrDefault();
        _minimoRequerido = grupo?.CantidadMin ?? 1;
        _maximoPermitido = grupo?.CantidadMax ?? 1;

        // Equal limits ask for an exact count, e.g. min 2 and max 2 reads "exactamente 2";
        // different limits print the range.
        if (_minimoRequerido == _maximoPermitido)
        {
            TxtInstrucciones.Text = _maximoPermitido == 1
                ? "Elige 1 opción para este producto [Clic o Enter]:"
                : $"Elige exactamente {_maximoPermitido:N0} opciones para este producto [Clic o Enter]:";
        }
        else
        {
            TxtInstrucciones.Text = $"Elige entre {_minimoRequerido:N0} y {_maximoPermitido:N0} opciones para este producto [Clic o Enter]:";
        }

        int idx = 1;
        if (grupo != null)
        {
            foreach (var opc in grupo.Opciones)
            {
                // Options are numbered from 1 in group order, and a portion size of zero or less
                // falls back to 0.1 so stock checks and quantities always use a positive portion.
                _opcionesVisuales.Add(new OpcionVisualVM
                {
                    IndiceVisual = idx++,
                    ProductoId = opc.ProductoId,
                    Nombre = opc.Nombre,
                    StockActual = opc.StockActual,
                    UnidadId = opc.UnidadId,
                    Unidad = opc.Unidad,
                    PoliticaStock = opc.PoliticaStock,
                    PermitirVentaSinStockGeneral = permitirVentaSinStockGeneral,
                    PrecioExtraCentavos = opc.PrecioExtraCentavos,
                    CantidadPorcion = opc.CantidadPorcion > 0 ? opc.CantidadPorcion : 0.1m,
                    CantidadSeleccionada = 0m
                });
            }
        }

        // A copy is bound so filtering can replace the shown list without touching
        // _opcionesVisuales.
        _opcionesFiltradas = new List<OpcionVisualVM>(_opcionesVisuales);
        ItemsOpciones.ItemsSource = _opcionesFiltradas;

        // Runs before display so the counter, colours and confirm button match the empty selection
        // from the start.
        ActualizarEstadoSeleccion();
        ActualizarFocoVisual();

        // Focus goes to the search box once loaded so typing filters at once; the focus pass
        // repeats here so the scroll request can find the generated item.
        Loaded += (_, _) =>
        {
            TxtBuscarOpcion.Focus();
            ActualizarFocoVisual();
        };

        this.KeyDown += ModalSeleccionCompuesto_KeyDown;
    }

    /// <summary>
    /// Sums quantities over all options, visible or not.
    /// </summary>
    private decimal TotalSeleccionado => _opcionesVisuales.Sum(o => o.CantidadSeleccionada);

    /// <summary>
    /// Must follow every quantity change; otherwise the per-option limit flags, the counter and the
    /// confirm button no longer match the current total.
    /// </summary>
    private void ActualizarEstadoSeleccion()
    {
        var total = TotalSeleccionado;
        // At or above the maximum, unselected options are marked as blocked by the limit while
        // selected ones stay adjustable.
        var limiteAlcanzado = total >= _maximoPermitido;

        bool cumpleMinimo = total >= _minimoRequerido;
        bool cumpleMaximo = total <= _maximoPermitido;

        foreach (var op in _opcionesVisuales)
        {
            op.EstaDesactivadoPorLimite = limiteAlcanzado && op.CantidadSeleccionada == 0m;
            op.LimiteTotalAlcanzado = limiteAlcanzado;
        }

        // Example with min 2 and max 3: total 1 shows "1 de 3 elegidos (faltan 1)" in orange,
        // total 2 or 3 shows the green completed state, and total 4 shows the excess of 1 in red.
        if (total < _minimoRequerido)
        {
            var faltan = _minimoRequerido - total;
            TxtContadorSeleccion.Text = $"{total:N0} de {_maximoPermitido:N0} elegidos (faltan {faltan:N0})";
            TxtContadorSeleccion.Foreground = new SolidColorBrush(Color.FromRgb(255, 107, 0));
            BrdContador.Background = new SolidColorBrush(Color.FromArgb(34, 255, 107, 0));
            BrdContador.BorderBrush = new SolidColorBrush(Color.FromArgb(102, 255, 107, 0));
            IconoContador.Visibility = Visibility.Collapsed;
            TxtResumenValidacion.Text = $"Faltan {faltan:N0} por seleccionar. Haz clic sobre una opción o pulsa [+].";
        }
        else if (total > _maximoPermitido)
        {
            var excedido = total - _maximoPermitido;
            TxtContadorSeleccion.Text = $"{total:N0} de {_maximoPermitido:N0} (excedido por {excedido:N0})";
            TxtContadorSeleccion.Foreground = Brushes.IndianRed;
            BrdContador.Background = new SolidColorBrush(Color.FromArgb(34, 239, 68, 68));
            BrdContador.BorderBrush = new SolidColorBrush(Color.FromArgb(102, 239, 68, 68));
            IconoContador.Visibility = Visibility.Collapsed;
            TxtResumenValidacion.Text = $"Has seleccionado {excedido:N0} de más. Resta con [-] para continuar.";
        }
        else
        {
            TxtContadorSeleccion.Text = $"{total:N0} de {_maximoPermitido:N0} completado";
            TxtContadorSeleccion.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
            BrdContador.Background = new SolidColorBrush(Color.FromArgb(38, 16, 185, 129));
            BrdContador.BorderBrush = new SolidColorBrush(Color.FromArgb(128, 16, 185, 129));
            IconoContador.Visibility = Visibility.Visible;
            TxtResumenValidacion.Text = "Selección completa. Presione [Enter] para agregar al ticket.";
        }

        // Confirm is enabled only when the total lies between the minimum and maximum inclusive.
        BtnConfirmar.IsEnabled = cumpleMinimo && cumpleMaximo;
    }

    /// <summary>
    /// Captura de eventos de teclado sobre la caja de texto de buscador, evitando el comportamiento nativo que limpia el texto
    /// al presionar la tecla Escape
    /// </summary>
    private void TxtBuscarOpcion_PreviewKeyDownInterno(object sender, KeyEventArgs e)
    {
        // Preview events reach this handler before the search box's own key handling, so keys
        // marked handled here skip its default behaviour; the bubbling KeyDown then arrives
        // already handled, so the window handler does not act on the same key again.
        ManejarTeclaAccion(e);
    }

    /// <summary>
    /// Captura unificada de teclas operacionales fuera del buscador (flechas, Enter, Escape)
    /// </summary>
    private void ModalSeleccionCompuesto_KeyDown(object sender, KeyEventArgs e)
    {
        // Receives keys that the search box's preview handler did not mark as handled.
        ManejarTeclaAccion(e);
    }

    private void TxtBuscarOpcion_TextChanged(object sender, TextChangedEventArgs e)
    {
        FiltrarOpciones();
    }

    private void FiltrarOpciones()
    {
        // Texto is the search box's text property, and null is treated as an empty search.
        var termino = TxtBuscarOpcion.Texto?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(termino))
        {
            _opcionesFiltradas = new List<OpcionVisualVM>(_opcionesVisuales);
        }
        else
        {
            var terminoNormalizado = MotorBusquedaProductos.Normalizar(termino);
            var tokens = terminoNormalizado.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);

            var coincidenciasPuntuadas = new List<(OpcionVisualVM Opcion, int Puntaje)>();
            foreach (var opcion in _opcionesVisuales)
            {
                int puntaje = opcion.EvaluarPuntaje(terminoNormalizado, tokens);
                bool coincide = puntaje > 0;
                // Selected options that don't match get a low score of 10 instead of being hidden,
                // so they stay at the end of the list and can still be adjusted.
                if (opcion.EstaSeleccionado && puntaje == 0) puntaje = 10;

                if (puntaje > 0)
                {
                    // The 500 bonus lifts matching selected options above others with similar scores,
                    // keeping chosen items near the top of the results.
                    if (opcion.EstaSeleccionado && coincide) puntaje += 500;
                    coincidenciasPuntuadas.Add((opcion, puntaje));
                }
            }

            // OrderByDescending is stable, so options with equal scores keep their catalogue
            // order.
            _opcionesFiltradas = coincidenciasPuntuadas.OrderByDescending(x => x.Puntaje).Select(x => x.Opcion).ToList();
        }

        // Visible options are renumbered from 1 in their new order; hidden options keep their
        // previous numbers.
        int visIdx = 1;
        foreach (var op in _opcionesFiltradas)
        {
            op.IndiceVisual = visIdx++;
        }

        // Focus returns to the first result after every new search.
        _indiceEnfocado = 0;

        // The list is a plain List without change notifications, so clearing and resetting
        // ItemsSource makes the control regenerate its items.
        ItemsOpciones.ItemsSource = null;
        ItemsOpciones.ItemsSource = _opcionesFiltradas;
        ActualizarFocoVisual();

        if (PnlSinResultados != null)
        {
            PnlSinResultados.Visibility = _opcionesFiltradas.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Actualiza de manera reactiva la propiedad EstaEnfocado de los elementos en la lista filtrada
    /// y desplaza la rueda del ScrollViewer contenedor para asegurar que el elemento enfocado sea visible
    /// </summary>
    private void ActualizarFocoVisual()
    {
        // With an empty list, -1 means nothing is focused, and Enter then falls back to
        // confirming.
        if (_opcionesFiltradas.Count == 0)
        {
            _indiceEnfocado = -1;
            return;
        }

        // Clamping keeps the index valid after the list shrinks and turns a -1 from IndexOf into
        // 0.
        if (_indiceEnfocado < 0) _indiceEnfocado = 0;
        if (_indiceEnfocado >= _opcionesFiltradas.Count) _indiceEnfocado = _opcionesFiltradas.Count - 1;

        for (int i = 0; i < _opcionesFiltradas.Count; i++)
        {
            _opcionesFiltradas[i].EstaEnfocado = (i == _indiceEnfocado);
        }

        if (_indiceEnfocado >= 0 && _indiceEnfocado < _opcionesFiltradas.Count)
        {
            // Dejar que WPF complete el layout de la lista y opere el desplazamiento vertical al ítem seleccionado
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                // The index is read when the callback runs, not when it was scheduled, so the
                // latest focus wins; if no container has been generated for it, nothing scrolls.
                if (ItemsOpciones.ItemContainerGenerator.ContainerFromIndex(_indiceEnfocado) is FrameworkElement fe)
                {
                    fe.BringIntoView();
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// Motor de control central de interacciones de teclado: Soporta Arriba/Abajo para recorrer las opciones,
    /// [Enter] para elegir la opción enfocada o confirmar, y [Esc] para limpiar la búsqueda o cancelar
    /// </summary>
    private void ManejarTeclaAccion(KeyEventArgs e)
    {
        // Control de desplazamiento con las flechas de cursor dentro del buscador
        if (e.Key == Key.Down)
        {
            if (_opcionesFiltradas.Count > 0)
            {
                // Down stops at the last option and Up at the first, without wrapping.
                _indiceEnfocado = System.Math.Min(_indiceEnfocado + 1, _opcionesFiltradas.Count - 1);
                ActualizarFocoVisual();
            }
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Up)
        {
            if (_opcionesFiltradas.Count > 0)
            {
                _indiceEnfocado = System.Math.Max(_indiceEnfocado - 1, 0);
                ActualizarFocoVisual();
            }
            e.Handled = true;
            return;
        }

        // Control de selección aditiva con la tecla Enter
        if (e.Key == Key.Enter)
        {
            // Si ya se completó el máximo de cantidades, la tecla Enter actúa como atajo directo para confirmar
            if (BtnConfirmar.IsEnabled && TotalSeleccionado >= _minimoRequerido && TotalSeleccionado >= _maximoPermitido)
            {
                // Reached when the total already meets the maximum and confirm is enabled, so
                // Enter then never changes quantities.
                Confirmar();
                e.Handled = true;
                return;
            }

            // En otro caso, incrementa la selección del producto enfocado en el catálogo filtrado
            if (_opcionesFiltradas.Count > 0 && _indiceEnfocado >= 0 && _indiceEnfocado < _opcionesFiltradas.Count)
            {
                var enfocado = _opcionesFiltradas[_indiceEnfocado];
                // Uses the same rules as a click. With a maximum of 1 this selects the option, and
                // the dialog confirms in the same keypress. With min 2 and max 3, going from 1 to
                // 2 enables confirm but keeps the window open until the total reaches 3.
                AlternarOpcion(enfocado);

                if (BtnConfirmar.IsEnabled && TotalSeleccionado >= _maximoPermitido)
                {
                    Confirmar();
                }
                e.Handled = true;
                return;
            }
            else if (BtnConfirmar.IsEnabled)
            {
                // With no focused option, as when the search finds nothing, Enter confirms if the
                // current total already satisfies the limits.
                Confirmar();
                e.Handled = true;
                return;
            }
        }

        if (e.Key == Key.Escape)
        {
            // The first Escape clears the search text, which refilters to the full list through
            // TextChanged; a second Escape on an empty box cancels.
            if (!string.IsNullOrEmpty(TxtBuscarOpcion.Texto))
            {
                TxtBuscarOpcion.Clear();
                e.Handled = true;
                return;
            }

            // Setting DialogResult to false closes a window shown as a dialog.
            DialogResult = false;
            e.Handled = true;
        }
    }

    private void AlternarOpcion(OpcionVisualVM opcion)
    {
        // A sold-out option never changes quantity; only the message and counter colour show the
        // refusal, and the colour stays until the next ActualizarEstadoSeleccion.
        if (opcion.EstaAgotado)
        {
            TxtResumenValidacion.Text = $"Producto agotado: '{opcion.Nombre}' no tiene existencias disponibles.";
            TxtContadorSeleccion.Foreground = Brushes.OrangeRed;
            return;
        }

        // With a maximum of 1 the options act like radio buttons: picking one clears any other,
        // and picking the selected one again clears it only when the minimum is 0.
        if (_maximoPermitido == 1)
        {
            if (opcion.CantidadSeleccionada > 0)
            {
                if (_minimoRequerido == 0) opcion.CantidadSeleccionada = 0m;
            }
            else
            {
                foreach (var otro in _opcionesVisuales)
                {
                    if (otro != opcion && otro.CantidadSeleccionada > 0) otro.CantidadSeleccionada = 0m;
                }
                opcion.CantidadSeleccionada = 1m;
            }
            ActualizarEstadoSeleccion();
            return;
        }

        // At the limit an unselected option is refused, with a hint to reduce another one first.
        if (TotalSeleccionado >= _maximoPermitido && opcion.CantidadSeleccionada == 0)
        {
            TxtResumenValidacion.Text = $"Ya completaste los {_maximoPermitido:N0} permitidos. Resta con [-] a un seleccionado si deseas elegir '{opcion.Nombre}'.";
            return;
        }

        // Below the limit a click adds one; at the limit a click on an already selected option
        // removes one, e.g. with max 3 and picks of 2 and 1, clicking the option with 2 leaves it
        // at 1.
        if (TotalSeleccionado < _maximoPermitido)
        {
            opcion.CantidadSeleccionada += 1m;
        }
        else if (opcion.CantidadSeleccionada > 0)
        {
            opcion.CantidadSeleccionada -= 1m;
        }

        ActualizarEstadoSeleccion();
    }

    private void Opcion_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is OpcionVisualVM vm)
        {
            // Clicking moves the keyboard focus to the clicked option before changing its count,
            // so a following Enter acts on the same option.
            _indiceEnfocado = _opcionesFiltradas.IndexOf(vm);
            ActualizarFocoVisual();
            AlternarOpcion(vm);
        }
    }

    private void BtnMas_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is OpcionVisualVM opcion)
        {
            if (opcion.EstaAgotado)
            {
                TxtResumenValidacion.Text = $"Producto agotado: '{opcion.Nombre}' no tiene existencias disponibles.";
                TxtContadorSeleccion.Foreground = Brushes.OrangeRed;
                return;
            }

            // The plus button, unlike a click, always selects with a maximum of 1 and never
            // deselects; at the limit it only shows a hint instead of removing one.
            if (_maximoPermitido == 1)
            {
                foreach (var otro in _opcionesVisuales)
                {
                    if (otro != opcion && otro.CantidadSeleccionada > 0) otro.CantidadSeleccionada = 0m;
                }
                opcion.CantidadSeleccionada = 1m;
                ActualizarEstadoSeleccion();
            }
            else if (TotalSeleccionado < _maximoPermitido)
            {
                opcion.CantidadSeleccionada += 1m;
                ActualizarEstadoSeleccion();
            }
            else
            {
                TxtResumenValidacion.Text = $"Ya completaste los {_maximoPermitido:N0} permitidos. Usa [-] si deseas cambiar tu selección.";
            }
        }
    }

    private void BtnMenos_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is OpcionVisualVM opcion)
        {
            // Minus stops only at zero; going below the minimum is allowed and just disables
            // confirm through the state update.
            if (opcion.CantidadSeleccionada > 0)
            {
                opcion.CantidadSeleccionada -= 1m;
                ActualizarEstadoSeleccion();
            }
        }
    }

    /// <summary>
    /// Confirmar checks no limits itself, so this path depends on the button being enabled only
    /// when the total is within them.
    /// </summary>
    private void BtnAceptar_Click(object sender, RoutedEventArgs e) => Confirmar();

    private void BtnCancelar_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Confirmar()
    {
        // Each selected option becomes one component: a count above one prefixes the name, as in
        // "2x", quantity is count times portion and extra price is cents times count. For example,
        // 2 picks with portion 0.25 and 500 cents give quantity 0.5 and 1000 cents.
        ComponentesSeleccionados = _opcionesVisuales
            .Where(o => o.CantidadSeleccionada > 0)
            .Select(o => new DtoComponenteSeleccionado
            {
                ProductoId = o.ProductoId,
                Nombre = o.CantidadSeleccionada > 1 ? $"{o.CantidadSeleccionada:0}x {o.Nombre}" : o.Nombre,
                Cantidad = o.CantidadSeleccionada * o.CantidadPorcion,
                PrecioExtraCentavos = o.PrecioExtraCentavos * (int)o.CantidadSeleccionada,
                UnidadId = o.UnidadId,
                Unidad = o.Unidad,
                PoliticaStock = o.PoliticaStock,
                StockDisponible = o.StockActual
            })
            .ToList();

        // Se insertan componentes automáticos pasivos de uso obligatorio fijo (ej. aceite para freír)
        foreach (var fijo in _estructura.InsumosFijos)
        {
            // Fixed inputs are always added with their own quantity and no extra price, whatever
            // options were chosen.
            ComponentesSeleccionados.Add(new DtoComponenteSeleccionado
            {
                ProductoId = fijo.ProductoInsumoId,
                Nombre = fijo.Nombre,
                Cantidad = fijo.Cantidad,
                UnidadId = fijo.UnidadId,
                Unidad = fijo.Unidad,
                PrecioExtraCentavos = 0,
                PoliticaStock = fijo.PoliticaStock,
                StockDisponible = fijo.StockActual
            });
        }

        // Setting DialogResult to true closes the dialog and tells the caller that
        // ComponentesSeleccionados is ready to read.
        DialogResult = true;
    }
}
