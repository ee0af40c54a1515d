using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalneRen.Interfaz.ModelosVista.Cobro;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Interfaz.Controles;
using GalneRen.Nucleo.Dominio.DTOs;
using Wpf.Ui.Controls;

namespace GalneRen.Interfaz.Vistas.Cobro
{
    /// <summary>
    /// Modal premium de captura para Recargas Móviles y Pagos de Servicios.
    /// </summary>
    public partial class ModalRecargasServicios : FluentWindow
    {
        private readonly ModeloVistaModalRecargas _viewModel;

        /// <summary>
        /// Item resultado para enviar al ticket (Recarga).
        /// </summary>
        public DtoItemTicket? ItemParaTicket => _viewModel.ItemParaTicket;

        /// <summary>
        /// Solicitud resultado para enviar a la pantalla de Cobro formal (Servicio).
        /// </summary>
        public DtoSolicitudTransaccionServicio? SolicitudParaCobro => _viewModel.SolicitudParaCobro;

        /// <summary>
        /// Inicializa una nueva instancia del modal premium de Recargas y Servicios.
        /// </summary>
        /// <param name="viewModel">ViewModel del sub-flujo.</param>
        public ModalRecargasServicios(ModeloVistaModalRecargas viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = _viewModel;

            BarraTitulo.CloseClicked += (s, e) =>
            {
                e.Handled = true;
                CerrarModal(false);
            };

            // Subscribir solicitudes de cierre desde el VM
            _viewModel.SolicitarCierreConCobro += () => CerrarModal(true);

            // Enfocar cajas automáticamente al cambiar de modo
            _viewModel.SolicitarEnfoqueReferencia += () =>
            {
                // The reference field to focus depends on the current mode; with neither mode
                // active, nothing is focused.
                if (_viewModel.EsRecargaMovil)
                {
                    EnfocarPorTag("ReferenciaRecarga");
                }
                else if (_viewModel.EsPagoServicio)
                {
                    EnfocarPorTag("ReferenciaServicio");
                }
            };

            _viewModel.SolicitarEnfoqueConfirmacionRecarga += () =>
            {
                EnfocarPorTag("ConfirmacionRecarga");
            };

            _viewModel.SolicitarEnfoqueMontoServicio += () =>
            {
                EnfocarPorTag("MontoServicio");
            };

            _viewModel.SolicitarEnfoqueBotonAgregar += () =>
            {
                EnfocarPorTag("BotonAgregar");
            };

            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            await _viewModel.InicializarAsync();
        }

        /// <summary>
        /// Manejador de PreviewKeyDown para Escape (cierre absoluto) y Enter (comportamiento paso a paso).
        /// </summary>
        private void Ventana_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // 1. ESCAPE: Prioritariamente cerrar modal actual / Cerrar ventana absolutamente
            if (e.Key == Key.Escape)
            {
                e.Handled = true;

                // Escape first closes an open inner capture panel, and closes the window only when
                // no panel is open.
                if (_viewModel.MostrarModalCaptura)
                {
                    _viewModel.CerrarModalCaptura();
                }
                else
                {
                    CerrarModal(false);
                }

                return;
            }

            // 2. ENTER: Lógica paso a paso
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None && _viewModel.MostrarModalCaptura)
            {
                // Regla A: Pago de Servicios Públicos
                if (_viewModel.EsPagoServicio)
                {
                    // An amount typed in its field reaches the view model now, before the binding's
                    // delay runs out, so Enter right after typing it sees it.
                    if (Keyboard.FocusedElement is System.Windows.Controls.TextBox { Tag: "MontoServicio" } campoMonto)
                    {
                        _viewModel.ActualizarMontoManualCommand.Execute(campoMonto.Text);
                    }

                    // Si el monto es cero o el foco está explícitamente en la caja de texto de referencia de servicios,
                    // Enter abre/enfoca o valida la referencia de servicios directamente.
                    if (_viewModel.Monto <= 0 || EstaEnfocadoElementoPorTag("ReferenciaServicio"))
                    {
                        e.Handled = true;
                        // The returned task is not awaited, so the key handler returns
                        // immediately.
                        _viewModel.ProcesarEnterReferenciaServicioAsync();
                        return;
                    }
                }

                // Regla B: Recarga Móvil
                if (_viewModel.EsRecargaMovil)
                {
                    // Si validamos un número válido en el cuadro de arriba, Enter salta al de confirmación.
                    if (EstaEnfocadoElementoPorTag("ReferenciaRecarga") && _viewModel.EsNumeroValido)
                    {
                        e.Handled = true;
                        _viewModel.AvanzarAConfirmacionRecargaCommand.Execute(null);
                        return;
                    }
                }

                // Regla C: Por defecto (si estamos en la confirmación o el formulario es 100% válido),
                // disparar agregar producto y cobrar real
                if (_viewModel.EsFormularioValido && _viewModel.ConfirmarYContinuarACobroCommand.CanExecute(null))
                {
                    e.Handled = true;
                    _viewModel.ConfirmarYContinuarACobroCommand.Execute(null);
                }
            }
        }

        /// <summary>
        /// Retorna el primer control del árbol visual cuyo Tag coincida con el parámetro proporcionado.
        /// </summary>
        private static T? EncontrarPorTag<T>(DependencyObject parent, string tag) where T : FrameworkElement
        {
            // Depth-first search: it returns the first match in visual-tree order, so tags must be
            // unique to target the intended control.
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T element && element.Tag as string == tag)
                {
                    return element;
                }

                var descendant = EncontrarPorTag<T>(child, tag);
                if (descendant != null) return descendant;
            }
            return null;
        }

        /// <summary>
        /// Enfoca de forma segura y asíncrona en el despachador el control cuyo Tag coincida con el parámetro.
        /// </summary>
        private void EnfocarPorTag(string tag)
        {
            // Queued at Input priority plus a short delay, so the target exists and is visible
            // before Focus is called; an untagged or missing target is skipped.
            Dispatcher.InvokeAsync(async () =>
            {
                await System.Threading.Tasks.Task.Delay(60); // Espera a que el modal opaco y controles sean visibles

                var elemento = EncontrarPorTag<FrameworkElement>(this, tag);
                if (elemento is CampoTextoGalneRen campo)
                {
                    campo.Focus();
                }
                else
                {
                    elemento?.Focus();
                }

            }, System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Determina si el foco de teclado está actualmente contenido dentro del control indicado por Tag.
        /// </summary>
        private bool EstaEnfocadoElementoPorTag(string tag)
        {
            var elemento = EncontrarPorTag<FrameworkElement>(this, tag);
            // Also true when focus sits in a child of the tagged control, such as the inner text
            // box of a composite field.
            return elemento?.IsKeyboardFocusWithin == true;
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            // Cancela solo el modal actual, no la ventana entera
            _viewModel.CerrarModalCaptura();
        }

        private void BtnCerrar_Click(object sender, RoutedEventArgs e)
        {
            CerrarModal(false);
        }

        private void CerrarModal(bool? resultado = false)
        {
            try
            {
                // Setting DialogResult closes a modal window itself. If it is already set, only
                // Close is called.
                if (DialogResult == null)
                {
                    DialogResult = resultado;
                }
                else
                {
                    Close();
                }
            }
            catch
            {
                // Setting DialogResult throws when the window was not shown as a dialog, so the
                // window is closed directly instead.
                Close();
            }
        }
    }
}
