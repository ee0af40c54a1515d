using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Contrato para comunicarse con terminales de cobro físicas multimarca (Mercado Pago Point, Clip, Getnet).
/// </summary>
public interface IServicioTerminalPago
{
    /// <summary>
    /// Proveedor al que corresponde esta implementación.
    /// </summary>
    ProveedorTerminalPago Proveedor { get; }

    /// <summary>
    /// Verifica si las credenciales son válidas y el proveedor es alcanzable.
    /// </summary>
    Task<ResultadoOperacion<bool>> ProbarConexionAsync(string credencial, bool modoPruebas = false);

    /// <summary>
    /// Retorna la lista de dispositivos físicos PIN enlazados a la cuenta del comercio.
    /// </summary>
    Task<ResultadoOperacion<IEnumerable<DtoDispositivoTerminal>>> ListarDispositivosAsync(string credencial, bool modoPruebas = false);

    /// <summary>
    /// Envía una orden de cobro al dispositivo físico seleccionado.
    /// </summary>
    Task<ResultadoOperacion<string>> CrearOrdenCobroAsync(string credencial, DtoSolicitudCobroTerminal solicitud, bool modoPruebas = false, CancellationToken ct = default);

    /// <summary>
    /// Consulta el estado de aprobación o rechazo de una orden de cobro.
    /// </summary>
    Task<ResultadoOperacion<DtoRespuestaCobroTerminal>> ConsultarEstadoOrdenAsync(string credencial, string intentId, string? deviceId = null, bool modoPruebas = false, CancellationToken ct = default);

    /// <summary>
    /// Interrumpe o cancela un cobro en la pantalla del dispositivo PIN.
    /// </summary>
    Task<ResultadoOperacion<bool>> CancelarOrdenCobroAsync(string credencial, string intentId, string? deviceId = null, bool modoPruebas = false);

    /// <summary>
    /// Cambia el modo de operación de la terminal física (Pago vs Configuración).
    /// </summary>
    Task<ResultadoOperacion<bool>> CambiarModoOperacionAsync(string credencial, string deviceId, string modoOperacion, bool modoPruebas = false, CancellationToken ct = default);
}
