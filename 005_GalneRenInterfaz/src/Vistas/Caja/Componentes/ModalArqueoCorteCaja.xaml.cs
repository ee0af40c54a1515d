/*
 * Keeps the cash-count field focused and limits what can be typed into it. The control subscribes
 * to whichever view model becomes its DataContext. When a ModeloVistaCorteCaja reports that
 * MostrarModalArqueoX and EsModoConteoRapido are both true, it queues focus on the field captured
 * in its Loaded handler. Focus is tried twice through the dispatcher: once at Loaded priority,
 * then again after a 50 ms delay, and each try runs only if the field exists and is visible. Two
 * preview handlers accept only digits and block the space key.
 */
using GalneRen.Interfaz.ModelosVista.CajaTurnos;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace GalneRen.Interfaz.Vistas.Caja.Componentes
{
    public partial class ModalArqueoCorteCaja : UserControl
    {
        private GalneRen.Interfaz.Controles.CampoTextoGalneRen? _campoEfectivoContado;

        public ModalArqueoCorteCaja()
        {
            InitializeComponent();
            // Handling DataContext changes lets the control move its subscription when the view
            // model is replaced, so an old view model stops triggering focus.
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribing the previous view model keeps it from being held by this handler and
            // prevents duplicate focus calls.
            if (e.OldValue is INotifyPropertyChanged oldVm)
                oldVm.PropertyChanged -= OnViewModelPropertyChanged;

            if (e.NewValue is INotifyPropertyChanged newVm)
                newVm.PropertyChanged += OnViewModelPropertyChanged;
        }

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is not ModeloVistaCorteCaja vm) return;

            // A change to either property rechecks both, because both must be true; for example,
            // turning on quick-count mode while the modal is hidden does nothing until the modal
            // is shown.
            if (e.PropertyName == nameof(vm.MostrarModalArqueoX) || e.PropertyName == nameof(vm.EsModoConteoRapido))
            {
                if (vm.MostrarModalArqueoX && vm.EsModoConteoRapido)
                {
                    // Intentar enfocar cuando se hace visible
                    EnfocarCampoEfectivo();
                }
            }
        }

        private void CampoEfectivoContado_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is GalneRen.Interfaz.Controles.CampoTextoGalneRen campo)
            {
                // The field reference is only known once the field loads; until then
                // EnfocarCampoEfectivo finds null and does nothing.
                _campoEfectivoContado = campo;
                EnfocarCampoEfectivo();
            }
        }

        private void EnfocarCampoEfectivo()
        {
            // Queuing at Loaded priority waits until pending layout has run, so a field that was
            // just shown can report IsVisible as true.
            Dispatcher.InvokeAsync(() =>
            {
                if (_campoEfectivoContado != null && _campoEfectivoContado.IsVisible)
                {
                    _campoEfectivoContado.Focus();
                    _campoEfectivoContado.SeleccionarTodo();
                }
            }, DispatcherPriority.Loaded);
            
            // Segundo intento por seguridad si el primero falló por renderizado
            Dispatcher.InvokeAsync(async () =>
            {
                // Visibility is checked again after the wait because the modal may have closed in
                // the meantime.
                await System.Threading.Tasks.Task.Delay(50);
                if (_campoEfectivoContado != null && _campoEfectivoContado.IsVisible)
                {
                    _campoEfectivoContado.Focus();
                    _campoEfectivoContado.SeleccionarTodo();
                }
            }, DispatcherPriority.Input);
        }

        private void SoloNumeros_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Each composed chunk of text must be all digits, so a pasted "12a" is rejected whole,
            // and so is empty text.
            e.Handled = !System.Text.RegularExpressions.Regex.IsMatch(e.Text, @"^[0-9]+$");
        }

        private void SoloNumeros_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Space is blocked at the key level as well as by the text filter.
            if (e.Key == Key.Space)
            {
                e.Handled = true;
            }
        }
    }
}
