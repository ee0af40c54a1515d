/*
 * Runs a dialog window for recording a cash movement through ModeloVistaMovimientoCaja. The
 * constructor sets the owner, the data context and size limits fitted to the screen work area, and
 * wires the view model's events so they close the window. On load it awaits the current cash
 * figure and then focuses and selects the amount field; IniciarParaTipo does the same after it
 * sets the movement type. DialogResult becomes true when MovimientoRegistrado fires, and the
 * Closing handler sets false on any close that has no result. The amount field accepts only
 * keystrokes that keep it a decimal number with at most two decimals.
 */
using GalneRen.Interfaz.ModelosVista.CajaTurnos;
using GalneRen.Nucleo.Dominio.DTOs;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Wpf.Ui.Controls;

namespace GalneRen.Interfaz.Vistas.Caja
{
    public partial class ModalMovimientoCaja : FluentWindow
    {
        private readonly ModeloVistaMovimientoCaja _modeloVista;

        public bool Exitoso { get; private set; }

        public DtoMovimientoCaja UltimoMovimientoRegistrado => _modeloVista.UltimoMovimiento;

        public ModalMovimientoCaja(ModeloVistaMovimientoCaja modeloVista)
        {
            InitializeComponent();

            // Owner is set only when the main window is visible, because WPF will not accept a
            // window that has not been shown as an owner.
            if (Application.Current?.MainWindow is Window ventanaPrincipal && ventanaPrincipal.IsVisible)
            {
                Owner = Application.Current.MainWindow;
            }

            _modeloVista = modeloVista;
            DataContext = _modeloVista;

            var area = SystemParameters.WorkArea;
            if (area.Height > 0 && area.Width > 0)
            {
                // Height is capped at 740 or at 94% of the work area, whichever is smaller, and is
                // never below MinHeight; for example, a work area 700 px tall gives min(740, 658)
                // = 658.
                MaxHeight = Math.Max(MinHeight, Math.Min(740, area.Height * 0.94));
                MaxWidth  = Math.Max(MinWidth,  Math.Min(540, area.Width * 0.94));

                // Shrinks the size set in XAML so the window fits inside the new maximum.
                if (Height > MaxHeight)
                {
                    Height = MaxHeight;
                }
                if (Width > MaxWidth)
                {
                    Width = MaxWidth;
                }
            }

            // Cargar el efectivo disponible al abrir la ventana.
            Loaded += async (_, _) =>
            {
                // Awaiting the load first means focus reaches the amount field only after the cash
                // figure has arrived.
                await _modeloVista.CargarEfectivoActualAsync();
                EnfocarYSeleccionarMonto();
            };

            BarraTitulo.CloseClicked += (s, e) =>
            {
                // Marking the event handled leaves closing to the Close call below, which passes
                // through the Closing handler.
                e.Handled = true;
                Close();
            };

            Closing += (s, e) =>
            {
                // Makes the result an explicit false when the window closes without one, such as
                // through Escape, the title bar or cancel.
                if (!DialogResult.HasValue)
                {
                    DialogResult = false;
                }
            };

            _modeloVista.MovimientoRegistrado += (_) =>
            {
                Exitoso = true;
                // A true result is what VistaCorteCaja checks before reloading the shift.
                DialogResult = true;
                Close();
            };

            _modeloVista.CancelarMovimiento += () =>
            {
                // DialogResult is not set here; the Closing handler turns it into false.
                Exitoso = false;
                Close();
            };
        }

        /// <summary>
        /// Configura el tipo inicial y trae el foco al monto.
        /// </summary>
        public void IniciarParaTipo(string tipo)
        {
            _modeloVista.ConfigurarTipo(tipo);
            EnfocarYSeleccionarMonto();
        }

        private void EnfocarYSeleccionarMonto()
        {
            CampoMonto?.Focus();
            CampoMonto?.SelectAll();
        }

        /// <summary>
        /// Clicking the card or a bill button sends focus back to the amount field so typing can
        /// continue.
        /// </summary>
        private void HeroCard_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            EnfocarYSeleccionarMonto();
        }

        private void BotonBillete_Click(object sender, RoutedEventArgs e)
        {
            EnfocarYSeleccionarMonto();
        }

        private void CampoMonto_LostFocus(object sender, RoutedEventArgs e)
        {
            _modeloVista.FormatearMontoAlPerderFoco();
        }

        /// <summary>
        /// Filtra la entrada por carácter: acepta dígitos y como máximo un punto decimal,
        /// con hasta 2 decimales. Rechaza al instante cualquier letra, espacio o símbolo,
        /// de modo que no puede quedar una cifra partida ("100.5.00") ni números con letras
        /// ("35prueba").
        /// </summary>
        private void CampoMonto_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (sender is not System.Windows.Controls.TextBox caja)
            {
                return;
            }

            string actual = caja.Text ?? string.Empty;
            int inicio    = caja.SelectionStart;
            int largo     = caja.SelectionLength;

            // Builds the text as it would be after this keystroke, replacing any selection; for
            // example, "12.5" with the caret at the end plus "0" gives "12.50".
            string propuesto = largo > 0
                ? actual.Remove(inicio, largo).Insert(inicio, e.Text)
                : actual.Insert(inicio, e.Text);

            // Comma is treated like a dot for these checks, so "1,2.3" splits into three parts and
            // is rejected.
            string[] partes = propuesto.Replace(',', '.').Split('.');

            if (partes.Length > 2)
            {
                e.Handled = true; // dos o más puntos decimales
                return;
            }
            // An empty integer part is allowed so that ".5" can be typed.
            if (!string.IsNullOrEmpty(partes[0]) && !partes[0].All(char.IsDigit))
            {
                e.Handled = true; // parte entera con algo que no es dígito
                return;
            }
            if (partes.Length == 2)
            {
                if (!string.IsNullOrEmpty(partes[1]) && !partes[1].All(char.IsDigit))
                {
                    e.Handled = true; // decimales con algo que no es dígito
                    return;
                }
                // For example, "12.50" followed by "1" would give "12.501", which has three
                // decimals and is rejected.
                if (partes[1].Length > 2)
                {
                    e.Handled = true; // más de dos decimales
                    return;
                }
            }
        }

        private async void ModalMovimientoCaja_KeyDown(object sender, KeyEventArgs e)
        {
            // The EstaProcesando check stops a held or repeated Enter from starting a second
            // confirmation while one is still running.
            if ((e.Key == Key.Enter || e.Key == Key.F5) && !_modeloVista.EstaProcesando)
            {
                e.Handled = true;
                await _modeloVista.ConfirmarMovimientoCommand.ExecuteAsync(null);
                return;
            }

            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                // Escape goes through Close as well, so the Closing handler sets the result to
                // false.
                Close();
            }
        }
    }
}
