/*
 * Chooses a payment-terminal adapter from the injected set by provider, taking either the enum or
 * a text key that is first mapped to the enum; the text overload hands off to the enum one, and a
 * miss returns null.
 */
using System.Collections.Generic;
using System.Linq;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Perifericos.TerminalesPago;

public class FabricaTerminalPago : IFabricaTerminalPago
{
    private readonly IEnumerable<IServicioTerminalPago> _adaptadores;

    public FabricaTerminalPago(IEnumerable<IServicioTerminalPago> adaptadores)
    {
        _adaptadores = adaptadores;
    }

    public IServicioTerminalPago ObtenerAdaptador(ProveedorTerminalPago proveedor)
    {
        // If several adapters report the same provider, the first in enumeration order wins.
        return _adaptadores.FirstOrDefault(a => a.Proveedor == proveedor);
    }

    public IServicioTerminalPago ObtenerAdaptador(string proveedorClave)
    {
        // Null or blank keys return null before any mapping.
        if (string.IsNullOrWhiteSpace(proveedorClave)) return null;

        // Matching ignores case and surrounding spaces, so " MercadoPago " resolves to
        // MercadoPago. Unknown keys become Ninguno.
        var proveedor = proveedorClave.Trim().ToLowerInvariant() switch
        {
            "mercado_pago" or "mercadopago" or "point" => ProveedorTerminalPago.MercadoPago,
            "clip" => ProveedorTerminalPago.Clip,
            "getnet" => ProveedorTerminalPago.Getnet,
            _ => ProveedorTerminalPago.Ninguno
        };

        return ObtenerAdaptador(proveedor);
    }
}
