/*
 * Lists electronic service kinds numbered from 1; each Description holds a lowercase snake_case
 * key rather than a display label.
 */
using System.ComponentModel;

namespace GalneRen.Nucleo.Dominio.Enumeraciones
{
    public enum TipoServicioElectronico
    {
        [Description("recarga_movil")]
        RecargaMovil = 1,
        
        [Description("pago_servicio")]
        PagoServicio = 2,
        
        [Description("pin_digital")]
        PinDigital = 3
    }
}
