using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Servicios.ServiciosElectronicos;

/// <summary>
/// Fabrica de Proveedores
/// </summary>
public class FabricaProveedoresServicios
{
    /// <summary>Del Simulador</summary>
    private readonly AdaptadorSimuladorServicios AdaptadorSimuladorServicios;
    /// <summary>Del Taecel</summary>
    private readonly AdaptadorTaecelServicios AdaptadorTaecelServicios;

    /// <summary>
    /// Constructor de la fabrica de proveedores
    /// </summary>
    /// <param name="simulador">Proveedor del simulador</param>
    /// <param name="taecel">Proveedor del taecel</param>
    public FabricaProveedoresServicios(AdaptadorSimuladorServicios simulador, AdaptadorTaecelServicios taecel)
    {
        // Both adapters are stored as given and returned as shared instances on every call, with
        // no null check here.
        AdaptadorSimuladorServicios = simulador;
        AdaptadorTaecelServicios = taecel;
    }

    /// <summary>
    /// Metodo para obtener Proveedores
    /// </summary>
    /// <param name="proveedor">El proveedor</param>
    /// <returns>Interfaz solicitada</returns>
    public IProveedorServiciosElectronicos ObtenerProveedor(ProveedorServiciosElectronicos proveedor)
    {
        // Only Taecel gets its own adapter; every other enum value, including ones added later or
        // undefined casts, falls through to the simulator, so a new real provider must get its own
        // arm here or it will silently run against the simulator.
        return proveedor switch
        {
            ProveedorServiciosElectronicos.Taecel => AdaptadorTaecelServicios,
            _ => AdaptadorSimuladorServicios
        };
    }
}
