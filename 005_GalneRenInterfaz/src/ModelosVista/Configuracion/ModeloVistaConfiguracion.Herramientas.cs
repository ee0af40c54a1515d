using CommunityToolkit.Mvvm.Input;
using GalneRen.Nucleo.Aplicacion.AplicacionOrquestadores;
using GalneRen.Nucleo.Dominio.DTOs;

namespace GalneRen.Interfaz.ModelosVista.Configuracion;

/// <summary>
/// Utilidades internas expuestas al XAML: accesos a Servicios,
/// Eventos y Solución de problemas.
/// </summary>
public partial class ModeloVistaConfiguracion
{
    /// <summary>
    /// Any unparseable text, including an empty string, yields a new random Guid instead of an
    /// error.
    /// </summary>
    internal static Guid ParsearGuidONuevo(string raw) => Guid.TryParse(raw, out var g) ? g : Guid.NewGuid();

    [RelayCommand] private void AbrirServicios() => OsServicios().Abrir();
    [RelayCommand] private void AbrirEventos() => OsEventos().Abrir();
    [RelayCommand] private void AbrirSolucionProblemas() => OsSolucion().AbrirUltimaConfiguracion();
}
