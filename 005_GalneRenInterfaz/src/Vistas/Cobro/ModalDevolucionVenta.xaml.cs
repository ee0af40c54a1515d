/*
 * Hosts the sale-return dialog over ModeloVistaDevolucionVenta and reports DevolucionExitosa and
 * FolioDevolucionGenerado to the caller once it closes. A ticket can be preloaded before showing:
 * PrecargarTicket stores the folio and sets the busy state, and Ventana_Loaded then starts
 * CargarTicketDirectoAsync once. Without a preload, the search box just receives focus. Enter in
 * the search box runs ConsultarTicketCommand and F10 runs ProcesarDevolucionCommand. DialogResult
 * ends up true only when the view model raises DevolucionCompletada and false on any other close.
 */
using GalneRen.Interfaz.ModelosVista.Cobro;
using System.Windows;
using System.Windows.Input;

namespace GalneRen.Interfaz.Vistas.Cobro
{
    public partial class ModalDevolucionVenta : Wpf.Ui.Controls.FluentWindow
    {
        private readonly ModeloVistaDevolucionVenta _viewModel;
        /// <summary>
        /// Holds a folio passed to PrecargarTicket until Ventana_Loaded consumes it; null means
        /// nothing is pending.
        /// </summary>
        private string? _folioInicial;

        public bool DevolucionExitosa => _viewModel.DevolucionExitosa;

        /// <summary>
        /// The caller reads this after ShowDialog returns, together with DevolucionExitosa.
        /// </summary>
        public string FolioDevolucionGenerado => _viewModel.FolioDevolucionGenerado;

        public ModalDevolucionVenta(ModeloVistaDevolucionVenta viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = _viewModel;

            // This runs inside the constructor, before any Owner can be assigned
            // (ModalHistorialTickets sets it afterwards), so the application's main window serves
            // as the reference when it is visible.
            AjustarDimensionesSegunOwner();

            BarraTitulo.CloseClicked += (s, e) =>
            {
                e.Handled = true;
                Close();
            };

            Closing += (s, e) =>
            {
                if (DialogResult == null)
                {
                    DialogResult = false;
                }
            };

            // DialogResult is set to true before Close, so the Closing handler sees a non-null
            // value and leaves it alone.
            _viewModel.DevolucionCompletada += () =>
            {
                DialogResult = true;
                Close();
            };
        }

        public void PrecargarTicket(string folioOTicketId)
        {
            _folioInicial = folioOTicketId;
            // The query itself waits for Ventana_Loaded; setting EstaBuscando now means the window
            // opens already in its busy state.
            _viewModel.FolioBusqueda = folioOTicketId;
            // Mostrar loader inmediato para feedback visual antes de la consulta
            _viewModel.EstaBuscando = true;
        }

        /// <summary>
        /// Unlike PrecargarTicket, this loads right away and can be awaited. It leaves
        /// _folioInicial untouched, so Ventana_Loaded will not load the ticket a second time.
        /// </summary>
        public async Task PrecargarTicketAsync(string folioOTicketId)
        {
            _viewModel.FolioBusqueda = folioOTicketId;
            await _viewModel.CargarTicketDirectoAsync(folioOTicketId);
        }

        private void Ventana_Loaded(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(_folioInicial))
            {
                // El viewmodel maneja su propio estado de carga
                var folioPrecargado = _folioInicial;
                // Cleared before the load starts, so a repeated Loaded event does not query the
                // same ticket again.
                _folioInicial = null;
                _ = _viewModel.CargarTicketDirectoAsync(folioPrecargado);
                return;
            }

            // Deferred through the dispatcher so focus is set after loading; the null-conditional
            // skips it if the box is absent.
            Dispatcher.InvokeAsync(() => TxtBusquedaTicket?.Focus());
        }

        private void TxtBusquedaTicket_KeyDownInterno(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                // CanExecute is checked first, so Enter does nothing while the command is
                // disabled.
                if (_viewModel.ConsultarTicketCommand.CanExecute(null))
                {
                    _viewModel.ConsultarTicketCommand.Execute(null);
                }
            }
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Ventana_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                // Escape and BtnCancelar set false explicitly before closing, the same value the
                // Closing handler would supply.
                DialogResult = false;
                Close();
                return;
            }

            // Atajo F10 para procesar devolución
            if (e.Key == Key.F10 && _viewModel.TienePartidasParaDevolver && !_viewModel.EstaProcesando)
            {
                // F10 also needs items to return and no processing under way, and it still defers
                // to the command's CanExecute.
                e.Handled = true;
                if (_viewModel.ProcesarDevolucionCommand.CanExecute(null))
                {
                    _viewModel.ProcesarDevolucionCommand.Execute(null);
                }
            }
        }

        private void AjustarDimensionesSegunOwner()
        {
            // Usar área de trabajo como referencia principal
            var workArea = SystemParameters.WorkArea;
            // With no usable work area the current size is kept.
            if (workArea.Height <= 0 || workArea.Width <= 0) return;

            double maxW = workArea.Width;
            double maxH = workArea.Height;

            // Si existe Owner visible, usar su tamaño como referencia adicional
            var owner = Owner ?? System.Windows.Application.Current?.MainWindow;
            if (owner is { IsVisible: true, ActualWidth: > 0, ActualHeight: > 0 })
            {
                maxW = Math.Min(maxW, owner.ActualWidth);
                maxH = Math.Min(maxH, owner.ActualHeight);
            }

            // The rule matches ModalDevolucionEnvase with smaller caps. On a 1920×1040 work area
            // the limits become 760 by 1280 and the initial size 740 by 1260.
            MaxHeight = Math.Max(MinHeight, Math.Min(760, maxH * 0.94));
            MaxWidth = Math.Max(MinWidth, Math.Min(1280, maxW * 0.96));

            Width = Math.Max(MinWidth, Math.Min(1260, maxW * 0.95));
            Height = Math.Max(MinHeight, Math.Min(740, maxH * 0.92));

            // Keeps the starting size within the limits.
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
