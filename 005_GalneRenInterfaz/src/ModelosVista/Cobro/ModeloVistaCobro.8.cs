using System;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Interfaz.ModelosVista.Comun;

namespace GalneRen.Interfaz.ModelosVista.Cobro;

public partial class ModeloVistaCobro : ModeloVistaBase, IActivableVista, IDisposable
{
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public CommunityToolkit.Mvvm.Input.IRelayCommand CargarMasProductosCommand => cargarMasProductosCommand ??= new CommunityToolkit.Mvvm.Input.RelayCommand(CargarMasProductos);

    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public CommunityToolkit.Mvvm.Input.IAsyncRelayCommand<GalneRen.Nucleo.Dominio.DTOs.DtoItemTicket> IncrementarCantidadCommand => incrementarCantidadCommand ??= new CommunityToolkit.Mvvm.Input.AsyncRelayCommand<GalneRen.Nucleo.Dominio.DTOs.DtoItemTicket>(IncrementarCantidadAsync);

    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public CommunityToolkit.Mvvm.Input.IAsyncRelayCommand<GalneRen.Nucleo.Dominio.DTOs.DtoItemTicket> DecrementarCantidadCommand => decrementarCantidadCommand ??= new CommunityToolkit.Mvvm.Input.AsyncRelayCommand<GalneRen.Nucleo.Dominio.DTOs.DtoItemTicket>(DecrementarCantidadAsync);

    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public CommunityToolkit.Mvvm.Input.IRelayCommand<GalneRen.Nucleo.Dominio.DTOs.DtoItemTicket> EliminarPartidaCommand => eliminarPartidaCommand ??= new CommunityToolkit.Mvvm.Input.RelayCommand<GalneRen.Nucleo.Dominio.DTOs.DtoItemTicket>(EliminarPartida);

    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public CommunityToolkit.Mvvm.Input.IRelayCommand CancelarTicketCommand => cancelarTicketCommand ??= new CommunityToolkit.Mvvm.Input.RelayCommand(CancelarTicket);

    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public CommunityToolkit.Mvvm.Input.IAsyncRelayCommand CargarVentasEnEsperaCommand => cargarVentasEnEsperaCommand ??= new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(CargarVentasEnEsperaAsync);

    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public CommunityToolkit.Mvvm.Input.IAsyncRelayCommand PonerVentaEnEsperaCommand => ponerVentaEnEsperaCommand ??= new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(PonerVentaEnEsperaAsync);

    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public CommunityToolkit.Mvvm.Input.IAsyncRelayCommand AccionVentaEnEsperaCommand => accionVentaEnEsperaCommand ??= new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(AccionVentaEnEsperaAsync);

    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public CommunityToolkit.Mvvm.Input.IRelayCommand AbrirModalVentasEnEsperaCommand => abrirModalVentasEnEsperaCommand ??= new CommunityToolkit.Mvvm.Input.RelayCommand(AbrirModalVentasEnEspera);

    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public CommunityToolkit.Mvvm.Input.IRelayCommand CerrarModalVentasEnEsperaCommand => cerrarModalVentasEnEsperaCommand ??= new CommunityToolkit.Mvvm.Input.RelayCommand(CerrarModalVentasEnEspera);

    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public CommunityToolkit.Mvvm.Input.IAsyncRelayCommand<GalneRen.Nucleo.Dominio.DTOs.DtoVentaEnEspera> RecuperarVentaEnEsperaCommand => recuperarVentaEnEsperaCommand ??= new CommunityToolkit.Mvvm.Input.AsyncRelayCommand<GalneRen.Nucleo.Dominio.DTOs.DtoVentaEnEspera>(RecuperarVentaEnEsperaAsync);

    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public CommunityToolkit.Mvvm.Input.IAsyncRelayCommand<GalneRen.Nucleo.Dominio.DTOs.DtoVentaEnEspera> EliminarVentaEnEsperaCommand => eliminarVentaEnEsperaCommand ??= new CommunityToolkit.Mvvm.Input.AsyncRelayCommand<GalneRen.Nucleo.Dominio.DTOs.DtoVentaEnEspera>(EliminarVentaEnEsperaAsync);

    private bool EsSucursalActual(Sucursal s) => s.SucursalId == _sesion.SucursalId;

    private void NotificarDatosNegocio()
    {
        OnPropertyChanged(nameof(NombreNegocio));
        OnPropertyChanged(nameof(LogoNegocioPath));
        OnPropertyChanged(nameof(TieneLogoNegocio));
        OnPropertyChanged(nameof(NombreSucursal));
        OnPropertyChanged(nameof(DireccionSucursal));
        OnPropertyChanged(nameof(TelefonoNegocio));
    }
}
