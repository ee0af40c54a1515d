/*
 * Captures the weight of a product sold by weight, either from a live scale or typed by hand, and
 * shows the amount at the unit price, rounded to two decimals. The constructor sets up the labels
 * and the starting weight. Loaded subscribes to the scale's weight stream and triggers a fresh
 * read, and Unloaded disposes that subscription. _pesoActual is the weight that confirmation will
 * accept, and _ultimoPesoBascula is the last scale weight, which the view falls back to when the
 * manual field is cleared. _modoManualActivo stops scale pushes from overwriting a typed value.
 * Confirming sets PesoFinal and a true DialogResult only for a weight above zero.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalneRen.Interfaz.Controles;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Utilidades;
using Wpf.Ui.Controls;

namespace GalneRen.Interfaz.Vistas.Cobro
{
    /// <summary>
    /// Diálogo premium para el pesaje de producto de venta por peso usando báscula o entrada manual.
    /// </summary>

    public partial class ModalPesajeBascula : FluentWindow
    {
        /// <summary>
        /// Price per unit. Both the on-screen amount and ImporteFinal multiply it by the weight
        /// with the same rounding.
        /// </summary>
        private readonly decimal _precioUnitario;
        private readonly IServicioBascula _servicioBascula;
        private readonly string _unidad;

        /// <summary>
        /// Created in Loaded and disposed in Unloaded, so it is null before loading and after
        /// unloading.
        /// </summary>
        private IDisposable? _suscripcionPeso;
        /// <summary>
        /// While true, scale pushes still update _ultimoPesoBascula but leave the display and
        /// _pesoActual alone.
        /// </summary>
        private bool _modoManualActivo;

        /// <summary>
        /// Obtiene el peso capturado en kilogramos.
        /// </summary>
        public decimal PesoFinal { get; private set; }

        /// <summary>
        /// Obtiene el importe total resultante (PesoFinal * Precio).
        /// </summary>
        public decimal ImporteFinal => Math.Round(PesoFinal * _precioUnitario, 2, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Inicializa el modal de pesaje a partir de un producto de catálogo.
        /// </summary>
        public ModalPesajeBascula(DtoProductoCatalogo producto, IServicioBascula servicioBascula, decimal pesoInicial = 0m, string? atajoBascula = null) 
            : this(producto.Nombre, producto.PrecioVenta, producto.Unidad, servicioBascula, pesoInicial, atajoBascula)
        {
        }

        /// <summary>
        /// Inicializa el modal de pesaje a partir de un ítem de ticket existente (para re-pesaje).
        /// </summary>
        public ModalPesajeBascula(DtoItemTicket item, IServicioBascula servicioBascula, string? atajoBascula = null)
            : this(item.Nombre, item.PrecioUnitario, "kg", servicioBascula, item.Cantidad, atajoBascula)
        {
        }

        /// <summary>
        /// Constructor base del modal de pesaje.
        /// </summary>
        public ModalPesajeBascula(string nombre, decimal precioUnitario, string unidad, IServicioBascula servicioBascula, decimal pesoInicial = 0m, string? atajoBascula = null)
        {
            // Must run first because the named controls used below exist only after it.
            InitializeComponent();

            _precioUnitario = precioUnitario;
            _servicioBascula = servicioBascula;
            // A blank unit falls back to kg. The ticket-item constructor always passes "kg".
            _unidad = string.IsNullOrWhiteSpace(unidad) ? "kg" : unidad.Trim();
            // Defaults to F9. The same string drives the labels and the matching in CoincideTecla.
            _atajoBascula = string.IsNullOrWhiteSpace(atajoBascula) ? "F9" : atajoBascula.Trim();

            // Inicializar textos
            TxtNombreProducto.Text = nombre;
            TxtPrecioUnitario.Text = $"{ManejadorMonedaGalneRen.AFormatoMoneda(_precioUnitario)} / {_unidad}";
            TxtUnidadDisplay.Text = $" {_unidad}";
            TxtAtajoLectura.Text = $"[{_atajoBascula}] Forzar Lectura";
            BtnLeerBascula.Texto = $"Leer Báscula ({_atajoBascula})";

            // Ajustar altura máxima al área de trabajo para evitar salirse de la ventana
            var workArea = SystemParameters.WorkArea;
            // Caps the height at the smaller of 600 and 92% of the work area. For example, a
            // 500-pixel work area gives 460.
            if (workArea.Height > 0)
            {
                this.MaxHeight = Math.Min(600, workArea.Height * 0.92);
                if (this.Height > this.MaxHeight)
                {
                    this.Height = this.MaxHeight;
                }
            }

            // Hooking the stream in Loaded rather than here ties the subscription's lifetime to
            // the window being in the visual tree.
            this.Loaded += ModalPesajeBascula_Loaded;
            this.Unloaded += ModalPesajeBascula_Unloaded;

            // Comportamiento del botón de cierre de la ventana
            BarraTitulo.CloseClicked += (s, e) =>
            {
                // Marking the event handled keeps the title bar's own close handling from also
                // running.
                e.Handled = true;
                this.Close(); // Forzamos cierre directo sin dependencias de la ventana padre
            };

            this.Closing += (s, e) =>
            {
                // A close with no result set, such as from the title bar, ends with false, so
                // callers see a cancellation rather than no result.
                if (!DialogResult.HasValue)
                {
                    DialogResult = false;
                }
            };

            // Si hay un peso inicial, mostrarlo de entrada
            if (pesoInicial > 0m)
            {
                // Both fields are seeded so that Enter accepts this weight without a scale
                // reading, and clearing the manual field returns to it.
                _ultimoPesoBascula = pesoInicial;
                _pesoActual = pesoInicial;
                ActualizarVisualizacionPeso(pesoInicial, esManual: false);
            }
        }

        /// <summary>
        /// The value ProcesarConfirmacion checks and copies into PesoFinal.
        /// </summary>
        private decimal _pesoActual;
        /// <summary>
        /// The last known scale weight, kept even while manual entry is active.
        /// </summary>
        private decimal _ultimoPesoBascula;
        private readonly string _atajoBascula;

        private void ModalPesajeBascula_Loaded(object sender, RoutedEventArgs e)
        {
            // Suscribir a los cambios de báscula en tiempo real
            _suscripcionPeso = _servicioBascula.FlujoPeso.Subscribe(peso =>
            {
                // Recorded before the mode check so a later clear of the manual field restores the
                // newest scale value.
                _ultimoPesoBascula = peso;

                // Controls may only be touched on the UI thread. The manual-mode check runs there,
                // when the dispatched work executes.
                Dispatcher.InvokeAsync(() =>
                {
                    if (!_modoManualActivo)
                    {
                        _pesoActual = peso;
                        ActualizarVisualizacionPeso(peso, esManual: false);
                    }
                });
            });

            // Forzar lectura en vivo de la báscula mediante un pulso al entrar para descongelar valores obsoletos
            _ = ReleerBasculaAsync();

            // Dar foco al campo manual y seleccionar todo si aplica
            TxtPesoManual.Focus();
            TxtPesoManual.SelectAll();
        }

        private void ModalPesajeBascula_Unloaded(object sender, RoutedEventArgs e)
        {
            _suscripcionPeso?.Dispose();
            _suscripcionPeso = null;
        }

        private void ActualizarVisualizacionPeso(decimal peso, bool esManual)
        {
            // Always three decimals with a dot, for example 1.25 becomes "1.250".
            TxtPesoDisplay.Text = peso.ToString("0.000", CultureInfo.InvariantCulture);

            // Example: 0.333 kg at 25.50 gives 8.4915, which rounds to 8.49. A midpoint such as
            // 8.495 goes up to 8.50.
            decimal importe = Math.Round(peso * _precioUnitario, 2, MidpointRounding.AwayFromZero);
            TxtTotalImporte.Text = ManejadorMonedaGalneRen.AFormatoMoneda(importe);

            // Colores y estados
            if (esManual)
            {
                TxtEstadoBascula.Text = "ENTRADA MANUAL";
                BrdIndicadorEstado.SetResourceReference(Border.BackgroundProperty, "AcentoSoftBrush");
                TxtEstadoBascula.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "AcentoPrimarioBrush");
            }
            else
            {
                TxtEstadoBascula.Text = "BÁSCULA EN TIEMPO REAL";
                BrdIndicadorEstado.SetResourceReference(Border.BackgroundProperty, "ExitoSoftBrush");
                TxtEstadoBascula.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "ExitoBrush");
            }

            // Ocultar el error si el peso supera los 0 kg
            if (peso > 0m)
            {
                // A zero weight leaves any earlier error message visible.
                OcultarError();
            }
        }

        private async Task ReleerBasculaAsync()
        {
            try
            {
                // Volvemos a modo automático y limpiamos campo manual
                _modoManualActivo = false;
                TxtPesoManual.Clear();

                // Runs after manual mode was switched off above, so the manual field no longer
                // blocks the result.
                var resultado = await _servicioBascula.LeerPesoAsync(null);
                // Manual mode is checked again because the user may type while the read is
                // pending. Failed or zero reads are ignored, keeping the weight shown before.
                if (!_modoManualActivo && resultado.IsExito && resultado.Datos > 0m)
                {
                    _ultimoPesoBascula = resultado.Datos;
                    _pesoActual = resultado.Datos;
                    ActualizarVisualizacionPeso(resultado.Datos, esManual: false);
                }
            }
            catch
            {
                // Se mantiene silencioso, el estado reactivo conserva el último peso leído
            }
        }

        /// <summary>
        /// Commas become dots so "1,5" parses as 1.5 under the invariant culture.
        /// </summary>
        private void TxtPesoManual_TextChanged(object sender, TextChangedEventArgs e)
        {
            string texto = TxtPesoManual.Texto.Trim().Replace(',', '.');
            
            // An empty field hands control back to the scale and its last weight.
            if (string.IsNullOrWhiteSpace(texto))
            {
                _modoManualActivo = false;
                _pesoActual = _ultimoPesoBascula;
                ActualizarVisualizacionPeso(_ultimoPesoBascula, esManual: false);
                return;
            }

            // Text that does not parse yet, such as "1.", changes nothing. Negative values parse
            // but are rejected below, also leaving the previous state.
            if (decimal.TryParse(texto, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal valorManual))
            {
                // Zero is accepted here and displayed, but ProcesarConfirmacion refuses it.
                if (valorManual >= 0m)
                {
                    _modoManualActivo = true;
                    _pesoActual = valorManual;
                    ActualizarVisualizacionPeso(valorManual, esManual: true);
                }
            }
            // Si no parsea todavía (está escribiendo), no bloqueamos, seguimos permitiendo tecleo
        }



        private void TxtPesoManual_KeyDownInterno(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Marking the event handled stops it from bubbling to Ventana_KeyDown and
                // confirming a second time.
                e.Handled = true;
                ProcesarConfirmacion();
            }
        }

        private void Ventana_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Escape always cancels, whatever the weight.
                DialogResult = false;
                Close();
            }
            else if (e.Key == Key.Enter)
            {
                e.Handled = true;
                ProcesarConfirmacion();
            }
            else if (CoincideTecla(e, _atajoBascula) || (e.Key == Key.Space && (!TxtPesoManual.IsFocused || string.IsNullOrWhiteSpace(TxtPesoManual.Texto))))
            {
                // Space triggers a reread only when the manual field is unfocused or empty, so it
                // does not hijack typing.
                e.Handled = true;
                _ = ReleerBasculaAsync();
            }
        }

        /// <summary>
        /// Obtiene la tecla real presionada, resolviendo las combinaciones Alt+ (Key.System) mediante SystemKey.
        /// </summary>
        private static Key ObtenerTeclaReal(KeyEventArgs e)
        {
            // With Alt held, WPF reports Key.System and puts the actual key in SystemKey.
            return e.Key != Key.System ? e.Key : e.SystemKey;
        }

        /// <summary>
        /// Verifica si la tecla presionada coincide con el atajo configurado.
        /// </summary>
        private static bool CoincideTecla(KeyEventArgs e, string atajoConfigurado)
        {
            if (string.IsNullOrWhiteSpace(atajoConfigurado)) return false;

            var tecla = ObtenerTeclaReal(e);
            var modificadores = Keyboard.Modifiers;

            // "Ctrl+F9" splits into "Ctrl" and "F9". If several non-modifier parts appear, the
            // last one becomes the expected key.
            var partes = atajoConfigurado.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (partes.Length == 0) return false;

            bool esperaAlt = false;
            bool esperaCtrl = false;
            bool esperaShift = false;
            string teclaEsperada = string.Empty;

            foreach (var parte in partes)
            {
                string parteUpper = parte.ToUpperInvariant();
                if (parteUpper == "ALT") esperaAlt = true;
                else if (parteUpper == "CTRL" || parteUpper == "CONTROL") esperaCtrl = true;
                else if (parteUpper == "SHIFT") esperaShift = true;
                else teclaEsperada = parte;
            }

            bool alt = (modificadores & ModifierKeys.Alt) != 0;
            bool ctrl = (modificadores & ModifierKeys.Control) != 0;
            bool shift = (modificadores & ModifierKeys.Shift) != 0;

            // Modifiers must match exactly, so a plain "F9" shortcut does not fire while Ctrl is
            // held.
            if (esperaAlt != alt) return false;
            if (esperaCtrl != ctrl) return false;
            if (esperaShift != shift) return false;

            // Coincidencia de la tecla principal o forma alterna amigable
            if (string.Equals(tecla.ToString(), teclaEsperada, StringComparison.OrdinalIgnoreCase)) return true;
            // Accepts "Espacio" as well as the enum name "Space".
            if (tecla == Key.Space && (teclaEsperada.Equals("Espacio", StringComparison.OrdinalIgnoreCase) || teclaEsperada.Equals("Space", StringComparison.OrdinalIgnoreCase))) return true;
            // Key.Enter shares its value with Key.Return and prints as "Return", so an "Enter" or
            // "Intro" shortcut would fail the name comparison above without this line.
            if (tecla == Key.Enter && (teclaEsperada.Equals("Enter", StringComparison.OrdinalIgnoreCase) || teclaEsperada.Equals("Intro", StringComparison.OrdinalIgnoreCase))) return true;

            return false;
        }

        private void BtnAceptar_Click(object sender, RoutedEventArgs e)
        {
            ProcesarConfirmacion();
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void BtnReleer_Click(object sender, RoutedEventArgs e)
        {
            _ = ReleerBasculaAsync();
        }

        private void ProcesarConfirmacion()
        {
            // Rejects zero, which covers a scale that has not reported yet and a manual "0". Focus
            // goes back to the manual field for correction.
            if (_pesoActual <= 0m)
            {
                MostrarError("El peso debe ser mayor a 0 kg para registrar el producto.");
                TxtPesoManual.Focus();
                return;
            }

            // PesoFinal is assigned only here, so ImporteFinal reflects the captured weight only
            // after a true result.
            PesoFinal = _pesoActual;
            DialogResult = true;
            Close();
        }

        private void MostrarError(string mensaje)
        {
            TxtError.Text = mensaje;
            TxtError.Visibility = Visibility.Visible;
        }

        private void OcultarError()
        {
            // Clears the text as well as collapsing it, so a stale message never reappears when it
            // is shown again.
            TxtError.Text = string.Empty;
            TxtError.Visibility = Visibility.Collapsed;
        }
    }
}
