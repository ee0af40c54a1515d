using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Dominio.Seguridad;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Licensing state of this terminal: limits, addons, support window, trial mode and online sync.
/// </summary>
public interface IServicioLicencia
{
    /// <summary>Estado de licencia de la terminal actual.</summary>
    EstadoLicencia Estado { get; }

    /// <summary>True si la terminal tiene licencia activa.</summary>
    bool EstaLicenciado { get; }

    /// <summary>Datos de la licencia activa (null si no está licenciado).</summary>
    DtoLicenciaCaja? LicenciaActiva { get; }

    /// <summary>Huella digital de hardware de esta terminal (datos técnicos).</summary>
    string HardwareIdActual { get; }

    /// <summary>
    /// Ficha humana de este PC para mostrar en alertas/bloqueos.
    /// El usuario puede reportarla a soporte
    /// sin necesidad de mencionar la caja de la licencia.
    /// </summary>
    FichaHardwareTerminalDto FichaHardwareActual { get; }

    /// <summary>Nombre del negocio en la licencia.</summary>
    string NombreNegocioLicenciado { get; }

    /// <summary>Plan comercial activo.</summary>
    string PlanActual { get; }

    /// <summary>Número de caja autorizado por licencia (0 = no licenciado).</summary>
    int NumeroCajaAutorizado { get; }

    /// <summary>Indica si esta licencia es una caja adicional (secundaria).</summary>
    bool EsLicenciaCajaAdicional { get; }
    /// <summary>True si la licencia autoriza rol Servidor.</summary>
    bool EsLicenciaServidor { get; }

    /// <summary>Máximo de sucursales autorizado.</summary>
    int MaxSucursales { get; }

    /// <summary>Máximo de cajas autorizado.</summary>
    int MaxCajas { get; }

    /// <summary>Máximo de usuarios autorizado.</summary>
    int MaxUsuarios { get; }

    /// <summary>Fecha de vencimiento del soporte (null = sin vencimiento/perpetua).</summary>
    DateOnly? SoporteHasta { get; }
    /// <summary>
    /// UTC counterpart of SoporteHasta; both are null for perpetual licenses.
    /// </summary>
    DateTime? SoporteHastaUtc { get; }

    /// <summary>Días restantes de soporte (null = perpetua).</summary>
    int? DiasRestantesSoporte { get; }

    /// <summary>Fecha de vencimiento UTC (null = perpetua).</summary>
    DateTime? FechaVencimientoUtc { get; }

    /// <summary>True si la licencia es perpetua (sin vencimiento).</summary>
    bool EsPerpetua { get; }

    /// <summary>Lista de addons activos en la licencia.</summary>
    IReadOnlyList<string> AddonsActivos { get; }

    /// <summary>Verifica si se puede dar de alta otra caja sin exceder el límite.</summary>
    bool PuedeAgregarCaja(int cajasActuales);

    /// <summary>Verifica si se puede dar de alta otra sucursal sin exceder el límite.</summary>
    bool PuedeAgregarSucursal(int sucursalesActuales);

    /// <summary>Verifica si se puede dar de alta otro usuario sin exceder el límite.</summary>
    bool PuedeAgregarUsuario(int usuariosActuales);

    /// <summary>Verifica si el addon está incluido en la licencia activa.</summary>
    bool TieneAddon(string claveAddon);

    /// <summary>
    /// Verifica acceso a un módulo/funcionalidad por addon a nivel de ViewModel y servicios.
    /// </summary>
    bool PuedeOperarModulo(string claveAddon);

    /// <summary>Verifica si aún está dentro de la ventana de soporte/garantía.</summary>
    bool SoporteVigente();

    /// <summary>Activa una licencia (contenido completo firmado o clave corta). Retorna true si tuvo éxito.</summary>
    Task<ResultadoOperacion<bool>> ActivarLicenciaAsync(string contenidoLicenciaOClave);

    /// <summary>Desactiva la licencia de esta terminal.</summary>
    Task<ResultadoOperacion<bool>> DesactivarLicenciaAsync();

    /// <summary>True si la licencia permite operar ventas.</summary>
    bool PuedeOperarVenta { get; }

    /// <summary>True si está en modo Prueba.</summary>
    bool EsModoPrueba { get; }

    /// <summary>Estado detallado del periodo de prueba (días restantes, etc).</summary>
    InformacionTrial InfoTrial { get; }

    /// <summary>Valida si está permitido cobrar con el estado actual.</summary>
    ResultadoOperacion<bool> ValidarPermisoCobro(int ticketsTotalesEmitidos = 0);

    /// <summary>Valida permiso de cobro con evidencia adicional (ej. primer ticket en UTC).</summary>
    ResultadoOperacion<bool> ValidarPermisoCobroConEvidencia(int ticketsTotalesEmitidos, DateTime? primerTicketUtc = null);

    /// <summary>Registra una operación de venta en el contador de prueba.</summary>
    void RegistrarOperacionVenta();

    /// <summary>
    /// Sincroniza el estado de la licencia en caliente con el backend.
    /// </summary>
    Task<ResultadoOperacion<bool>> SincronizarEstadoLicenciaOnlineAsync(CancellationToken ct = default);
}
