/*
 * Hosts the container-return dialog on top of ModeloVistaDevolucionEnvase. The constructor binds
 * the view model and sizes the window against the screen and its owner. It also turns each close
 * into a DialogResult: true when the view model raises DevolucionCompletada, false otherwise. Once
 * loaded, the window focuses TxtFolio and starts loading vouchers and container settings side by
 * side without awaiting them. The keyboard and double-click handlers pick which view-model command
 * fits the current tab and state, and the commands do the actual work.
 */
using GalneRen.Interfaz.ModelosVista.Cobro;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GalneRen.Interfaz.Vistas.Cobro
{
    public partial class ModalDevolucionEnvase : Wpf.Ui.Controls.FluentWindow
    {
        private readonly ModeloVistaDevolucionEnvase _viewModel;

        /// <summary>
        /// The caller reads this after ShowDialog returns. It mirrors the view model's
        /// EsDevueltoExitosamente, not DialogResult.
        /// </summary>
        public bool DevolucionExitosa => _viewModel.EsDevueltoExitosamente;

        public ModalDevolucionEnvase(ModeloVistaDevolucionEnvase viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = _viewModel;
            AjustarDimensionesSegunOwner();

            BarraTitulo.CloseClicked += (s, e) => {
                e.Handled = true;
                Close();
            };

            // Closing by title bar, Escape or BtnCerrar leaves DialogResult unset. Forcing false
            // here gives the caller a definite answer instead of null.
            this.Closing += (s, e) =>
            {
                if (DialogResult == null)
                {
                    DialogResult = false;
                }
            };

            // In a modal WPF window, assigning DialogResult also closes it, so a completed return
            // ends the dialog with true.
            _viewModel.DevolucionCompletada += () => {
                DialogResult = true;
            };
        }

        private void Ventana_Loaded(object sender, RoutedEventArgs e)
        {
            // Deferred to Input priority so focus is requested after loading finishes, not while
            // the Loaded event is still running.
            Dispatcher.InvokeAsync(() => TxtFolio.Focus(), System.Windows.Threading.DispatcherPriority.Input);
            // Both loads start with discarded tasks, so they run concurrently, neither waits for
            // the other, and the window stays responsive.
            _ = _viewModel.CargarValesCommand.ExecuteAsync(null);
            _ = _viewModel.CargarConfiguracionEnvasesAsync();
        }

        // Manejador para Enter interno del control
        private void TxtFolio_KeyDownInterno(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                // One key serves two steps: once the view model allows a return, Enter submits it;
                // before that, Enter looks up the typed folio.
                if (_viewModel.PuedeDevolver)
                {
                    _viewModel.ProcesarDevolucionCommand.ExecuteAsync(null);
                    return;
                }

                _viewModel.ConsultarFolioCommand.ExecuteAsync(null);
            }
        }

        // Manejador para teclas globales
        private void Ventana_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
            }
            else if (e.Key == Key.F5 && _viewModel.IndicePestana == 1)
            {
                // F5 reloads vouchers only while tab index 1 is active; on other tabs the key is
                // left unhandled.
                e.Handled = true;
                _ = _viewModel.CargarValesCommand.ExecuteAsync(null);
            }
            else if (e.Key == Key.Enter && _viewModel.PuedeDevolver && !TxtFolio.IsFocused && _viewModel.IndicePestana == 0)
            {
                // Window-level Enter submits only on tab 0 and only when TxtFolio lacks focus, so
                // Enter typed in the folio box is left to TxtFolio_KeyDownInterno.
                e.Handled = true;
                _viewModel.ProcesarDevolucionCommand.ExecuteAsync(null);
            }
        }

        private void FilaVale_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGridRow row && row.Item is ItemValeGrid item)
            {
                // The double-clicked row's ItemValeGrid goes to the redeem command, then focus
                // returns to TxtFolio so the next folio can be typed.
                _viewModel.CanjearValeCommand.ExecuteAsync(item);
                Dispatcher.InvokeAsync(() => TxtFolio.Focus(), System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        private void BtnCerrar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void AjustarDimensionesSegunOwner()
        {
            // Limits come from the work area, narrowed to the owner (or main window) when it is
            // visible and measured. Example with a 1366×728 work area: MaxHeight = min(780, 684.3)
            // = 684.3 and Height = min(740, 669.8) = 669.8, each raised to MinHeight if that is
            // larger.
            var workArea = SystemParameters.WorkArea;
            // With no usable work area the window keeps its current sizes.
            if (workArea.Width <= 0 || workArea.Height <= 0)
            {
                return;
            }

            var maxW = workArea.Width;
            var maxH = workArea.Height;

            var owner = Owner ?? System.Windows.Application.Current?.MainWindow;
            if (owner is { IsVisible: true, ActualWidth: > 0, ActualHeight: > 0 })
            {
                maxW = Math.Min(maxW, owner.ActualWidth);
                maxH = Math.Min(maxH, owner.ActualHeight);
            }

            MaxHeight = Math.Max(MinHeight, Math.Min(780, maxH * 0.94));
            MaxWidth = Math.Max(MinWidth, Math.Min(1320, maxW * 0.96));

            Width = Math.Max(MinWidth, Math.Min(1300, maxW * 0.95));
            Height = Math.Max(MinHeight, Math.Min(740, maxH * 0.92));

            // Keeps the starting size within the limits just set.
            if (Height > MaxHeight)
            {
                Height = MaxHeight;
            }

            if (Width > MaxWidth)
            {
                Width = MaxWidth;
            }
        }
    }
}
