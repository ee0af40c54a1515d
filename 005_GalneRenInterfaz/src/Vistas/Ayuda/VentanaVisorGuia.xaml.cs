using System;
using System.Windows;
using GalneRen.Nucleo.Contratos;
using Serilog;
using Wpf.Ui.Controls;

namespace GalneRen.Interfaz.Vistas.Ayuda;

/// <summary>
/// Ventana que muestra una sola guía del manual (por su clave, p. ej. "instalacion"), encima de la
/// ventana que la abre.
/// </summary>
public partial class VentanaVisorGuia : FluentWindow
{
    private readonly IServicioAyuda _servicioAyuda;
    private readonly string _claveGuia;

    /// <summary>
    /// Callers pass the guide key and their window; the defaults only let the container build it
    /// too, which then opens the first guide of the manual.
    /// </summary>
    public VentanaVisorGuia(IServicioAyuda servicioAyuda, string claveGuia = "", Window? owner = null)
    {
        InitializeComponent();
        _servicioAyuda = servicioAyuda;
        _claveGuia = claveGuia;

        if (owner is { IsVisible: true })
        {
            Owner = owner;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        Loaded += async (_, _) => await CargarGuiaAsync();
    }

    private async System.Threading.Tasks.Task CargarGuiaAsync()
    {
        try
        {
            var clave = _claveGuia;
            if (string.IsNullOrWhiteSpace(clave))
            {
                var modulos = await _servicioAyuda.ListarModulosAsync();
                clave = modulos.IsExito && modulos.Datos is { Count: > 0 } lista ? lista[0].Clave : string.Empty;
            }

            var resultado = await _servicioAyuda.ObtenerGuiaModuloAsync(clave);
            if (resultado.IsExito && resultado.Datos != null)
            {
                Title = resultado.Datos.Titulo;
                BarraTitulo.Title = resultado.Datos.Titulo;
                TxtTitulo.Text = resultado.Datos.Titulo;
                TxtSubtitulo.Text = resultado.Datos.Subtitulo;
                NavegadorGuia.NavigateToString(string.IsNullOrWhiteSpace(resultado.Datos.ContenidoHtml)
                    ? "<html><body></body></html>"
                    : resultado.Datos.ContenidoHtml);
            }
            else
            {
                TxtTitulo.Text = "Guía no disponible";
                TxtSubtitulo.Text = resultado.Mensaje ?? "No se pudo cargar la guía solicitada.";
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "No se pudo cargar la guía {Clave}.", _claveGuia);
            TxtTitulo.Text = "Guía no disponible";
            TxtSubtitulo.Text = "No se pudo cargar la guía solicitada.";
        }
    }
}
