using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Wpf.Ui.Controls;
using GalneRen.Interfaz.ModelosVista.CajaTurnos;

namespace GalneRen.Interfaz.Vistas.Caja
{
    /// <summary>Ventana modal para abrir un turno de caja.</summary>
    public partial class ModalAperturaTurno : FluentWindow
    {
        private readonly ModeloVistaAperturaTurno _modeloVista;

        /// <summary>ID del turno creado (cuando el usuario confirma).</summary>
        public string? TurnoIdCreado { get; private set; }

        public ModalAperturaTurno(ModeloVistaAperturaTurno modeloVista)
        {
            InitializeComponent();
            // Owned by the main window only when it is visible.
            if (Application.Current?.MainWindow is { IsVisible: true })
                Owner = Application.Current.MainWindow;

            _modeloVista = modeloVista;
            DataContext = _modeloVista;

            // Limitar el tamaño máximo al 94 % del área útil de pantalla para que la
            // ventana no se salga del monitor en resoluciones bajas (13" 1366×768).
            var areaTrabajo = SystemParameters.WorkArea;
            if (areaTrabajo.Height > 0 && areaTrabajo.Width > 0)
            {
                // Capped at 720 high and 500 wide, or 94 % of the work area if smaller, but never
                // below the minimum size. A 768-high work area gives 720; a 600-high one gives
                // 564.
                MaxHeight = Math.Max(MinHeight, Math.Min(720, areaTrabajo.Height * 0.94));
                MaxWidth  = Math.Max(MinWidth,  Math.Min(500, areaTrabajo.Width  * 0.94));
                if (Height > MaxHeight) Height = MaxHeight;
                if (Width  > MaxWidth)  Width  = MaxWidth;
            }

            // Al aparecer: foco en el campo y texto seleccionado.
            Loaded += (_, _) => EnfocarYSeleccionarFondo();

            BarraTitulo.CloseClicked += (s, e) => { e.Handled = true; Close(); };

            Closing += (s, e) =>
            {
                // Closing by X, Esc or cancel without a result reports false, so the caller sees a
                // cancellation.
                if (!DialogResult.HasValue) DialogResult = false;
            };

            _modeloVista.TurnoAbiertoExitosamente += turnoId =>
            {
                TurnoIdCreado = turnoId;
                // DialogResult is set before Close so the Closing handler leaves it true.
                DialogResult = true;
                Close();
            };

            _modeloVista.CancelarApertura += () => Close();
        }

        /// <summary>Devuelve foco al campo de fondo inicial y selecciona todo el contenido.</summary>
        private void EnfocarYSeleccionarFondo()
        {
            // TextBox es UIElement (WPF) que tiene Focus() y TextBoxBase.SelectAll()
            CampoFondo?.Focus();
            CampoFondo?.SelectAll();
        }

        // ── Handlers ─────────────────────────────────────────────────────

        private void HeroCard_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            EnfocarYSeleccionarFondo();
        }

        private void BotonBillete_Click(object sender, RoutedEventArgs e)
        {
            EnfocarYSeleccionarFondo();
        }

        private void CampoFondo_LostFocus(object sender, RoutedEventArgs e)
        {
            _modeloVista.FormatearFondoAlPerderFoco();
        }

        /// <summary>
        /// PreviewTextInput: bloquea caracteres inválidos antes de que lleguen al TextBox (MVVM).
        /// - Permite solo dígitos y como máximo un separador de decimales (, o .)
        /// - Máximo 2 decimales después del separador
        /// </summary>
        private void CampoFondo_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Checks the text as it would read after the keystroke, so pasting over a selection is
            // judged on the final value.
            if (sender is not System.Windows.Controls.TextBox campo) return;

            // Calcula el texto tal como quedaría DESPUÉS de añadir el carácter nuevo
            var textoActual  = campo.Text ?? string.Empty;
            var posicion     = campo.SelectionStart;
            var longSeleccion = campo.SelectionLength;

            string textoSimulado;
            if (longSeleccion > 0)
                textoSimulado = textoActual.Remove(posicion, longSeleccion).Insert(posicion, e.Text);
            else
                textoSimulado = textoActual.Insert(posicion, e.Text);

            // Normalizar separador a punto para el cálculo de reglas
            var textoNormalizado = textoSimulado.Replace(',', '.');
            // Comma and dot count as the same separator; "12,5." splits into three parts and is
            // rejected.
            var partes = textoNormalizado.Split('.');

            // Máximo un separador decimal
            if (partes.Length > 2) { e.Handled = true; return; }

            // Parte entera: solo dígitos
            if (!string.IsNullOrEmpty(partes[0]) && !partes[0].All(char.IsDigit))
            { e.Handled = true; return; }

            // Parte decimal (si existe): máximo 2 dígitos, todos numéricos
            if (partes.Length == 2)
            {
                if (!string.IsNullOrEmpty(partes[1]) && !partes[1].All(char.IsDigit))
                { e.Handled = true; return; }

                // "10.255" is blocked; "10." and ".5" are allowed because empty parts pass.
                if (partes[1].Length > 2) { e.Handled = true; return; }
            }
        }

        /// <summary>Atajos: F5 confirma, Enter confirma si no se está procesando, Esc cierra.</summary>
        private async void ModalAperturaTurno_KeyDown(object sender, KeyEventArgs e)
        {
            // F5 confirms even while processing; Enter is ignored then to avoid repeated
            // submissions.
            if (e.Key == Key.F5 || 
                (e.Key == Key.Enter && !_modeloVista.EstaProcesando))
            {
                e.Handled = true;
                await _modeloVista.ConfirmarAperturaCommand.ExecuteAsync(null);
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        }
    }
}
