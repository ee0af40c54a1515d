/*
 * Splash window that shows a looping sliding bar while startup work runs, accepts status text from
 * any thread, and fades itself out before closing. The bar animation starts on Loaded, once a real
 * width is usually available. ActualizarEstado can be called from background threads during
 * startup, and DesvanecerYCerrarAsync ends the window's life by closing it.
 */
using System.Windows;

namespace GalneRen.Interfaz.Vistas;

public partial class VentanaSplashGalneRen : Window
{
    public VentanaSplashGalneRen()
    {
        InitializeComponent();
        Loaded += VentanaSplashGalneRen_Loaded;
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // The background is forced to transparent, so any other brush assigned is replaced at
        // once. The inequality check stops the reassignment from triggering itself again.
        if (e.Property == BackgroundProperty && Background != System.Windows.Media.Brushes.Transparent)
        {
            Background = System.Windows.Media.Brushes.Transparent;
        }
    }

    private void VentanaSplashGalneRen_Loaded(object sender, RoutedEventArgs e)
    {
        IniciarAnimacionPreloader();
    }

    private void IniciarAnimacionPreloader()
    {
        if (BarraAnimada == null) return;

        // The width falls back to 440 when layout has not produced one yet. The bar travels from
        // 140 pixels left of the canvas to 20 past its right edge, for example -140 to 460 with a
        // width of 440.
        double anchoTotal = ActualWidth > 0 ? ActualWidth : 440;
        var animacion = new System.Windows.Media.Animation.DoubleAnimation
        {
            From = -140,
            To = anchoTotal + 20,
            Duration = TimeSpan.FromSeconds(1.2),
            RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
            EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut }
        };
        BarraAnimada.BeginAnimation(System.Windows.Controls.Canvas.LeftProperty, animacion);
    }

    public void ActualizarEstado(string mensaje)
    {
        if (Dispatcher.CheckAccess())
        {
            if (TxtEstado != null)
            {
                TxtEstado.Text = mensaje;
            }
        }
        else
        {
            // BeginInvoke does not block, so callers off the UI thread return immediately and
            // their updates are applied in dispatch order.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (TxtEstado != null)
                {
                    TxtEstado.Text = mensaje;
                }
            }));
        }
    }

    public async Task DesvanecerYCerrarAsync()
    {
        try
        {
            var tcs = new TaskCompletionSource<bool>();

            var animacion = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = Opacity,
                To = 0.0,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn }
            };

            animacion.Completed += (_, _) => tcs.TrySetResult(true);
            BeginAnimation(UIElement.OpacityProperty, animacion);
            
            // The wait is capped at 280 ms, a little beyond the 200 ms fade, so a Completed event
            // that never fires cannot hang the caller.
            await Task.WhenAny(tcs.Task, Task.Delay(280));
        }
        catch { }
        finally
        {
            try
            {
                // Close runs in the finally block, so the window still closes if setting up the
                // fade throws.
                Close();
            }
            catch { }
        }
    }
}
