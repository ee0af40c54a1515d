using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Nucleo.Aplicacion.AplicacionOrquestadores;
using GalneRen.Nucleo.Aplicacion.Comandos;
using GalneRen.Nucleo.Dominio.Entidades;
using Wpf.Ui.Controls;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace GalneRen.Interfaz.ModelosVista.Configuracion;

/// <summary>
/// Comandos de ModeloVistaConfiguracion, agrupados por área funcional.
/// </summary>
public partial class ModeloVistaConfiguracion
{

    [RelayCommand]
    private async Task BajarCambiosNubeAsync()
    {
        AgregarMensaje("Iniciando descarga de cambios...", "Bajar cambios de la nube", TipoMensajeInfoBar.Info);
        await EjecutarSincronizacionAsync();
    }

}
