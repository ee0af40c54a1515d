/*
 * Gives the view small helpers: a GUID parser that falls back to a new GUID, and commands that
 * open system tools through a HerramientaSistemaWindows built anew on each call.
 */
using CommunityToolkit.Mvvm.Input;
using GalneRen.Nucleo.Dominio.DTOs;

namespace GalneRen.Interfaz.ModelosVista.Configuracion;

/// <summary>
/// Utilidades internas expuestas al XAML: accesos a Servicios,
/// Eventos y Solución de problemas.
/// </summary>
public partial class ModeloVistaConfiguracion
{
    /// <summary>
    /// A string that does not parse, such as "abc", yields a different new GUID on every call.
    /// </summary>
    internal static Guid ParsearGuidONuevo(string raw) => Guid.TryParse(raw, out var g) ? g : Guid.NewGuid();

    private static HerramientaSistemaWindows OsServicios() => new("services.msc");
    private static HerramientaSistemaWindows OsEventos() => new("eventvwr.msc");
    private static HerramientaSistemaWindows OsSolucion() => new("ms-settings:troubleshoot");

    [RelayCommand] private void AbrirServicios() => OsServicios().Abrir();
    [RelayCommand] private void AbrirEventos() => OsEventos().Abrir();
    [RelayCommand] private void AbrirSolucionProblemas() => OsSolucion().AbrirUltimaConfiguracion();
}
