using System;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Interfaz.ModelosVista.Comun;

namespace GalneRen.Interfaz.ModelosVista.Cobro;

// Losing copies of ModeloVistaCobro members, kept out of the build (see the LEFT-OUT list of the project):
// the command properties written by hand in ModeloVistaCobro.DatosNegocio.cs, which the [RelayCommand] methods of
// ModeloVistaCobro.PartidasYPantalla.cs/.VentasEnEspera.cs already generate; CargarNegocioYSucursalAsync of ModeloVistaCobro.TurnoDisenoYEntrada.cs (reads repositories the
// constructor never sets; the copy in ModeloVistaCobro.CargaNegocio.cs binds).
public partial class ModeloVistaCobro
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

    public async Task CargarNegocioYSucursalAsync()
    {
        try
        {
            // Without a branch in the session nothing is loaded, and the names fall back to the
            // session values and defaults.
            string sucursalId = _sesion?.SucursalId;
            if (string.IsNullOrEmpty(sucursalId)) return;

            var resSuc = await _repositorioSucursales.ObtenerPorIdAsync(sucursalId);
            if (resSuc.IsExito && resSuc.Datos is not null)
            {
                _sucursalCache = resSuc.Datos;
                string negocioId = resSuc.Datos.NegocioId;
                // The business is looked up from the branch's NegocioId, so it can only load after
                // the branch does.
                var resNeg = await _repositorioNegocios.ObtenerPorIdAsync(negocioId);
                if (resNeg.IsExito && resNeg.Datos is not null)
                {
                    _negocioCache = resNeg.Datos;
                }
                // Notifications fire even when the business lookup fails, because the branch cache
                // alone changes the branch name, address and phone.
                OnPropertyChanged(nameof(NombreNegocio));
                OnPropertyChanged(nameof(LogoNegocioPath));
                OnPropertyChanged(nameof(TieneLogoNegocio));
                OnPropertyChanged(nameof(NombreSucursal));
                OnPropertyChanged(nameof(DireccionSucursal));
                OnPropertyChanged(nameof(TelefonoNegocio));
            }
        }
        catch { }
    }
}
