/*
 * Shows a modal confirmation or notice dialog and reports whether the user confirmed. Preguntar is
 * the entry point: it moves itself onto the UI dispatcher when needed, builds the window through
 * the parameterised constructor, picks a visible owner, blocks on ShowDialog and returns
 * Confirmado. The title bar close button, Escape, Enter and both buttons all go through
 * CerrarModal, which records the result before closing. A window-message hook lowers the minimum
 * tracking height to zero.
 */
using System;
using System.Linq;
using Wpf.Ui.Controls;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using System.Runtime.InteropServices;

namespace GalneRen.Interfaz.Controles
{
    public partial class ModalConfirmacionGalneRen : FluentWindow
    {
        /// <summary>
        /// Message that asks a window for its size limits; lParam points to a MINMAXINFO that the
        /// hook edits in place.
        /// </summary>
        private const int WM_GETMINMAXINFO = 0x0024;

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X; public int Y; }
        [StructLayout(LayoutKind.Sequential)]
        private struct MINMAXINFO { public POINT ptReserved; public POINT ptMaxSize; public POINT ptMaxPosition; public POINT ptMinTrackSize; public POINT ptMaxTrackSize; }

        public bool Confirmado { get; private set; } = false;

        public ModalConfirmacionGalneRen()
        {
            InitializeComponent();
            Title = "GalneRen — Confirmación";
            BarraTitulo.Title = "GalneRen — Confirmación";

            // Default placement for a window created directly; Preguntar overrides Owner and the
            // startup location afterwards.
            if (System.Windows.Application.Current?.MainWindow is { IsVisible: true })
            {
                Owner = System.Windows.Application.Current.MainWindow;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            BarraTitulo.CloseClicked += (s, e) =>
            {
                // Routes the close button through CerrarModal, so it yields false just like Escape
                // and Cancel.
                e.Handled = true;
                CerrarModal(false);
            };
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var source = PresentationSource.FromVisual(this) as HwndSource;
            // The hook needs the native window handle, which exists only from OnSourceInitialized
            // on, not in the constructor.
            source?.AddHook(new HwndSourceHook(HwndSourceHook));
        }

        private IntPtr HwndSourceHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_GETMINMAXINFO)
            {
                MINMAXINFO mmi = Marshal.PtrToStructure<MINMAXINFO>(lParam);
                // Only the minimum tracking height changes: the structure is copied out, edited
                // and written back, and handled stays false so default processing continues.
                mmi.ptMinTrackSize.Y = 0;
                Marshal.StructureToPtr(mmi, lParam, true);
            }
            return IntPtr.Zero;
        }

        public ModalConfirmacionGalneRen(string titulo, string mensaje, bool esDestructivo = false, string textoConfirmar = "Confirmar", string textoCancelar = "Cancelar", SymbolRegular? iconoPersonalizado = null) : this()
        {
            TxtTitulo.Text = titulo;
            TxtMensaje.Text = mensaje;
            BtnConfirmar.Content = textoConfirmar;

            // A null, empty or whitespace cancel text hides the button, which is how MostrarAviso
            // produces a single-button notice.
            if (string.IsNullOrWhiteSpace(textoCancelar))
            {
                BtnCancelar.Visibility = Visibility.Collapsed;
            }
            else
            {
                BtnCancelar.Content = textoCancelar;
                BtnCancelar.Visibility = Visibility.Visible;
            }

            if (esDestructivo)
            {
                BtnConfirmar.Appearance = ControlAppearance.Danger;
                IconoModal.Symbol = iconoPersonalizado ?? SymbolRegular.ErrorCircle24;
                // Destructive dialogs use a red icon on a red backdrop at alpha 34 of 255, about
                // 13% opacity.
                IconoModal.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));
                BordeIcono.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(34, 239, 68, 68));
            }
            else
            {
                BtnConfirmar.Appearance = ControlAppearance.Primary;
                IconoModal.Symbol = iconoPersonalizado ?? SymbolRegular.QuestionCircle24;
            }
        }

        private void Ventana_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                CerrarModal(false);
            }
            else if (e.Key == Key.Enter)
            {
                e.Handled = true;
                CerrarModal(true);
            }
        }

        private void BtnConfirmar_Click(object sender, RoutedEventArgs e)
        {
            CerrarModal(true);
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            CerrarModal(false);
        }

        private void CerrarModal(bool confirmado)
        {
            Confirmado = confirmado;
            // Setting DialogResult closes a window shown with ShowDialog but throws
            // InvalidOperationException otherwise, so Close is the fallback while Confirmado still
            // carries the result.
            try
            {
                DialogResult = confirmado;
            }
            catch (InvalidOperationException)
            {
                Close();
            }
        }

        public static bool Preguntar(
            string titulo,
            string mensaje,
            bool esDestructivo = false,
            string textoConfirmar = "Confirmar",
            string textoCancelar = "Cancelar",
            System.Windows.Window? owner = null,
            SymbolRegular? iconoPersonalizado = null)
        {
            // From a worker thread the whole call is re-run synchronously on the UI dispatcher,
            // where CheckAccess is true, so the caller still gets the answer; without an
            // Application it runs on the current thread.
            if (System.Windows.Application.Current is not null &&
                !System.Windows.Application.Current.Dispatcher.CheckAccess())
            {
                return System.Windows.Application.Current.Dispatcher.Invoke(
                    () => Preguntar(titulo, mensaje, esDestructivo, textoConfirmar, textoCancelar, owner, iconoPersonalizado));
            }

            var modal = new ModalConfirmacionGalneRen(
                titulo,
                mensaje,
                esDestructivo,
                textoConfirmar,
                textoCancelar,
                iconoPersonalizado);

            System.Windows.Window? ownerRef = owner;
            // Owner order: the given owner if visible, else the last active visible window that is
            // not another confirmation modal, else the visible main window, else no owner and
            // centred on screen.
            if (ownerRef is null || !ownerRef.IsVisible)
                ownerRef = System.Windows.Application.Current?.Windows
                    .OfType<System.Windows.Window>()
                    .LastOrDefault(w => w.IsActive && w.IsVisible && w is not ModalConfirmacionGalneRen);

            if (ownerRef is { IsVisible: true })
            {
                modal.Owner = ownerRef;
                modal.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else if (System.Windows.Application.Current?.MainWindow is { IsVisible: true } main)
            {
                modal.Owner = main;
                modal.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                modal.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // Blocks until the dialog closes; Confirmado keeps its false default if the window
            // closes without CerrarModal.
            modal.ShowDialog();
            return modal.Confirmado;
        }

        public static void MostrarAviso(string titulo, string mensaje, bool esDestructivo = false, string textoBoton = "Entendido", System.Windows.Window? owner = null, SymbolRegular? iconoPersonalizado = null)
        {
            // A null cancel text hides the cancel button, so the only results are true from the
            // button or Enter and false from Escape or the close button; the return value is
            // discarded.
            Preguntar(titulo, mensaje, esDestructivo, textoConfirmar: textoBoton, textoCancelar: null, owner, iconoPersonalizado);
        }
    }
}
