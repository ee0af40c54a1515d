using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Nucleo.Dominio.Entidades;

/// <summary>
/// Settings for electronic services such as top-ups, bill payments and pins. All amounts are stored
/// as centavos with derived peso views.
/// </summary>
public class ConfiguracionServiciosElectronicos
{
    /// <summary>
    /// A new 32-character hex id is generated on each construction, so loaded records must
    /// overwrite it.
    /// </summary>
    public string ConfigId { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Null means the settings apply to the whole business.
    /// </summary>
    public string? SucursalId { get; set; }
    public string NegocioId { get; set; } = string.Empty;
    public ProveedorServiciosElectronicos Proveedor { get; set; } = ProveedorServiciosElectronicos.Simulador;
    public bool ModoPruebas { get; set; } = true;
    public string PaisCodigoIso { get; set; } = "MX";
    /// <summary>
    /// Provider credentials stored as a JSON object; the default is an empty object.
    /// </summary>
    public string CredencialesJson { get; set; } = "{}";
    /// <summary>
    /// A low-balance alert is raised below this amount, e.g. 50000 centavos = 500.00 pesos.
    /// </summary>
    public int AlertaSaldoMinCentavos { get; set; } = 50000;
    public decimal AlertaSaldoMinPesos => ManejadorMonedaGalneRen.ACantidadPesos(AlertaSaldoMinCentavos);
    public int ComisionRecargaCentavos { get; set; } = 0;
    public decimal ComisionRecargaPesos => ManejadorMonedaGalneRen.ACantidadPesos(ComisionRecargaCentavos);
    /// <summary>
    /// Zero in this and the commission fields means no commission or no cap.
    /// </summary>
    public int    TopeMontoComisionRecargaCentavos { get; set; } = 0;
    public decimal TopeMontoComisionRecargaPesos => ManejadorMonedaGalneRen.ACantidadPesos(TopeMontoComisionRecargaCentavos);
    /// <summary>
    /// Default service commission: 1200 centavos = 12.00 pesos.
    /// </summary>
    public int ComisionServicioCentavos { get; set; } = 1200;
    public decimal ComisionServicioPesos => ManejadorMonedaGalneRen.ACantidadPesos(ComisionServicioCentavos);
    /// <summary>
    /// Comisión cobrada por emitir cada pin (centavos). 0 = sin comisión.
    /// </summary>
    public int ComisionPinesCentavos { get; set; } = 0;
    public decimal ComisionPinesPesos =>
        ManejadorMonedaGalneRen.ACantidadPesos(ComisionPinesCentavos);
    /// <summary>
    /// Si true, el cajero que hace la venta debe ingresar su PIN personal en el
    /// POS antes de confirmar la venta. Si false, la venta se autoriza sin PIN.
    /// </summary>
    public bool ExigirPinCajero { get; set; } = false;
    /// <summary>
    /// Stored in UTC.
    /// </summary>
    public DateTime CreadoEn { get; set; } = DateTime.UtcNow;
    public DateTime? ModificadoEn { get; set; }
}
