/*
 * Shows the ticket history over ModeloVistaHistorialTickets and lets it open sale returns. The
 * constructor gives the view model a SolicitarDevolucionTicket delegate that opens
 * ModalDevolucionVenta as a child dialog. After a successful return, the delegate flags
 * HuboCambios, clears the selected ticket's cache and reloads both the list and the selected
 * detail. Title-bar close and Escape first dismiss an open cancellation dialog and close the
 * window only when none is shown. Loading runs InicializarAsync, and date pickers choose whether
 * their calendar opens above or below.
 */
using GalneRen.Interfaz.ModelosVista.Cobro;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Input;

namespace GalneRen.Interfaz.Vistas.Cobro
{
    public partial class ModalHistorialTickets : Wpf.Ui.Controls.FluentWindow
    {
        private readonly ModeloVistaHistorialTickets _viewModel;

        /// <summary>
        /// Exposed so the caller can tell after closing whether a return changed anything in this
        /// history.
        /// </summary>
        public bool HuboCambios => _viewModel.HuboCambios;

        public ModalHistorialTickets(ModeloVistaHistorialTickets viewModel, IServiceProvider serviceProvider)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = _viewModel;

            _viewModel.SolicitarDevolucionTicket = async folio =>
            {
                // ModalDevolucionVenta is resolved from the service provider, and
                // GetRequiredService throws if it is not registered. Owner is set before showing
                // so the return dialog opens as a child of this window.
                var ventanaDevolucion = serviceProvider.GetRequiredService<ModalDevolucionVenta>();
                ventanaDevolucion.Owner = this;
                // PrecargarTicket only stores the folio; the actual load starts in that window's
                // Loaded handler. ShowDialog then blocks here until the return dialog closes.
                ventanaDevolucion.PrecargarTicket(folio);
                ventanaDevolucion.ShowDialog();

                // Si se realizó la devolución, refrescar la lista del historial
                if (ventanaDevolucion.DevolucionExitosa)
                {
                    _viewModel.HuboCambios = true;
                    // Invalidar caché del ticket afectado
                    if (_viewModel.TicketSeleccionado != null)
                        _viewModel.LimpiarCacheTicket(_viewModel.TicketSeleccionado.TicketId);
                    // The list reload and the detail refresh are awaited in turn, so
                    // RefrescarDetalleSeleccionadoAsync starts only after CargarTicketsAsync
                    // finishes.
                    await _viewModel.CargarTicketsAsync();
                    await _viewModel.RefrescarDetalleSeleccionadoAsync();
                }
            };
            // Owner can only be assigned after construction, so at this point the main window is
            // the reference whenever it is visible.
            AjustarDimensionesSegunOwner();

            // Botón de cierre de la barra de título
            BarraTitulo.CloseClicked += (s, e) =>
            {
                e.Handled = true;
                // Si el modal está abierto, cerrarlo primero
                if (_viewModel.MostrarDialogoCancelacion)
                {
                    // Closing the inner cancellation dialog consumes the click; a second click
                    // closes the window.
                    _viewModel.CerrarDialogoCancelacion();
                    return;
                }
                Close();
            };

            this.Closing += (s, e) =>
            {
                if (DialogResult == null)
                {
                    DialogResult = false;
                }
            };

            // Inicializar al cargar la ventana
            Loaded += async (_, _) => await _viewModel.InicializarAsync();
        }

        private void BtnCerrar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void AjustarDimensionesSegunOwner()
        {
            // Usar área de trabajo cuando Owner no está visible o no tiene tamaño útil
            var workArea = SystemParameters.WorkArea;
            if (workArea.Height <= 0 || workArea.Width <= 0) return;

            double maxW = workArea.Width;
            double maxH = workArea.Height;

            var owner = Owner ?? System.Windows.Application.Current?.MainWindow;
            if (owner is { IsVisible: true, ActualWidth: > 0, ActualHeight: > 0 })
            {
                maxW = Math.Min(maxW, owner.ActualWidth);
                maxH = Math.Min(maxH, owner.ActualHeight);
            }

            // These are the largest caps of the three dialogs. On a 1920×1040 work area, MaxHeight
            // = min(860, 977.6) = 860 and Width = min(1440, 1824) = 1440.
            MaxHeight = Math.Max(MinHeight, Math.Min(860, maxH * 0.94));
            MaxWidth = Math.Max(MinWidth, Math.Min(1560, maxW * 0.96));

            Width = Math.Max(MinWidth, Math.Min(1440, maxW * 0.95));
            Height = Math.Max(MinHeight, Math.Min(780, maxH * 0.92));

            if (Height > MaxHeight)
            {
                Height = MaxHeight;
            }

            if (Width > MaxWidth)
            {
                Width = MaxWidth;
            }
        }

        private void DatePicker_CalendarOpened(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.DatePicker dp)
            {
                // PART_Popup is the popup named in the DatePicker template; if the template has
                // none, the placement stays unchanged.
                var popup = dp.Template.FindName("PART_Popup", dp) as System.Windows.Controls.Primitives.Popup;
                if (popup != null)
                {
                    // PointToScreen throws when the picker is not connected to a presentation
                    // source; the catch leaves the popup's placement as it was.
                    try
                    {
                        // The screen point of the picker's bottom edge is compared with the work
                        // area's bottom, taking 270 as the calendar's height. Example: a bottom
                        // edge at 900 with the work area ending at 1040 gives 1170 > 1040, so the
                        // calendar opens above.
                        var dpScreen = dp.PointToScreen(new System.Windows.Point(0, dp.ActualHeight));
                        var screenHeight = SystemParameters.WorkArea.Bottom;
                        const double calendarHeight = 270;

                        // Si no hay espacio abajo, mostrar arriba
                        if (dpScreen.Y + calendarHeight > screenHeight)
                        {
                            popup.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
                        }
                        else
                        {
                            popup.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                        }
                    }
                    catch
                    {
                        // Si falla, dejar defaults
                    }
                }
            }
        }

        private void Ventana_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Escape mirrors the title-bar close: an open cancellation dialog is closed first
                // and the key is marked handled.
                if (_viewModel.MostrarDialogoCancelacion)
                {
                    _viewModel.CerrarDialogoCancelacion();
                    e.Handled = true;
                    return;
                }
                Close();
            }
        }
    }
}
