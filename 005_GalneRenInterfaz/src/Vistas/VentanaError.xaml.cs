/*
 * Shows a modal error dialog with a title, a message for the user and an optional technical
 * detail, which can be expanded and copied to the clipboard as a diagnostic report. The static
 * Mostrar helper moves itself onto the UI dispatcher thread when called from another thread. It
 * then builds the window through the three-argument constructor, picks an owner and blocks in
 * ShowDialog until the user closes the dialog. That constructor shows the detail expander and the
 * copy button only when a non-blank detail was given.
 */
using System.Windows;

namespace GalneRen.Interfaz.Vistas;

public partial class VentanaError
{
    public VentanaError()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Constructor que asigna el título, el mensaje y el detalle técnico opcional.
    /// </summary>
    public VentanaError(string titulo, string mensaje, string? detalleTecnico = null) : this()
    {
        // A null, empty or whitespace-only title falls back to a generic system-error heading,
        // while the message is used exactly as passed.
        TxtTitulo.Text = string.IsNullOrWhiteSpace(titulo) ? "Error del Sistema" : titulo;
        TxtMensaje.Text = mensaje;

        if (!string.IsNullOrWhiteSpace(detalleTecnico))
        {
            TxtDetalle.Text = detalleTecnico;
            ExpanderDetalle.Visibility = Visibility.Visible;
            BtnCopiar.Visibility = Visibility.Visible;
            // The detail starts collapsed, so the plain message is what the user sees first.
            ExpanderDetalle.IsExpanded = false;
        }
        else
        {
            ExpanderDetalle.Visibility = Visibility.Collapsed;
            BtnCopiar.Visibility = Visibility.Collapsed;
        }
    }

    private void BtnAceptar_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void BtnCopiar_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var informe = new System.Text.StringBuilder();
            informe.AppendLine("=== REPORTE DE DIAGNÓSTICO GALNEREN ===");
            // Local time is used here, unlike the UTC timestamp in the connectivity report of the
            // Firebird requirement window.
            informe.AppendLine($"Fecha/Hora: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            informe.AppendLine($"Equipo: {Environment.MachineName}");
            informe.AppendLine($"Sistema Operativo: {Environment.OSVersion}");
            informe.AppendLine($"Título: {TxtTitulo.Text}");
            informe.AppendLine($"Mensaje al Usuario: {TxtMensaje.Text}");
            informe.AppendLine();
            informe.AppendLine("── Detalle Técnico del Sistema ──");
            informe.AppendLine(TxtDetalle.Text);
            informe.AppendLine("=====================================");

            // On success the button label changes to confirm the copy; if SetText throws, the
            // catch leaves the label as it was.
            System.Windows.Clipboard.SetText(informe.ToString());
            BtnCopiar.Content = "¡Reporte Copiado!";
        }
        catch { }
    }

    /// <summary>
    /// Método estático de auxilio para mostrar de forma segura el error técnico
    /// en el hilo de UI (Dispatcher), asignándole como dueña la ventana indicada o la principal.
    /// </summary>
    public static void Mostrar(string titulo, string mensaje, string? detalleTecnico = null, System.Windows.Window? owner = null)
    {
        try
        {
            // Comparing with false means a null Application or Dispatcher skips the marshalling
            // and the dialog is built on the current thread.
            if (System.Windows.Application.Current?.Dispatcher?.CheckAccess() == false)
            {
                // Invoke is synchronous, so a background caller waits until the dialog is closed,
                // just as a direct call on the UI thread would.
                System.Windows.Application.Current.Dispatcher.Invoke(() => Mostrar(titulo, mensaje, detalleTecnico, owner));
                return;
            }

            var ventana = new VentanaError(titulo, mensaje, detalleTecnico);
            
            // The owner is assigned only if it is visible: an explicit owner comes first, then the
            // application's main window; otherwise the dialog is shown without an owner.
            if (owner != null && owner.IsVisible)
            {
                ventana.Owner = owner;
            }
            else if (System.Windows.Application.Current?.MainWindow != null && System.Windows.Application.Current.MainWindow.IsVisible)
            {
                ventana.Owner = System.Windows.Application.Current.MainWindow;
            }
            
            ventana.ShowDialog();
        }
        catch { }
    }
}
