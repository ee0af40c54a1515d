using System;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Interfaz.ModelosVista.Comun;

namespace GalneRen.Interfaz.ModelosVista.Cobro;

public partial class ModeloVistaCobro : ModeloVistaBase, IActivableVista, IDisposable
{
    /// <summary>
    /// A branch matches only when its SucursalId equals the session's exactly; string equality here
    /// is ordinal and case-sensitive.
    /// </summary>
    private bool EsSucursalActual(Sucursal s) => s.SucursalId == _sesion.SucursalId;

    /// <summary>
    /// Raises every business and branch property together, so bindings re-read them all after
    /// either cache changes.
    /// </summary>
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
