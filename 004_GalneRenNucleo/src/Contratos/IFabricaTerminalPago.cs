/*
 * Returns an IServicioTerminalPago for a provider, given either as the ProveedorTerminalPago enum
 * or as a string key.
 */
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Contratos
{
    public interface IFabricaTerminalPago
    {
        IServicioTerminalPago ObtenerAdaptador(ProveedorTerminalPago proveedor);
        IServicioTerminalPago ObtenerAdaptador(string proveedorClave);
    }
}
