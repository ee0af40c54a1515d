using GalneRen.Nucleo.Dominio.Entidades;

namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// Contiene los parámetros de configuración técnica y de red para vincular
/// tablets o netbooks (Terminales Secundarias) con un equipo servidor Firebird central.
/// </summary>
public class DtoVinculacionTerminal
{
    public string Servidor { get; set; } = string.Empty;
    /// <summary>
    /// Default server port and database path; both must match the central Firebird setup for the
    /// terminal to connect.
    /// </summary>
    public int Puerto { get; set; } = ConfiguracionConexionLocal.PuertoFirebirdPorDefecto;
    public string RutaBaseDatos { get; set; } = @"C:\GalneRen\Datos\galneren_server.fdb";
    public string NombreCaja { get; set; } = "Caja 2";
    /// <summary>
    /// Defaults to operating as a cash register with the name "Caja 2".
    /// </summary>
    public bool OperarComoCaja { get; set; } = true;

    /// <summary>
    /// Dirige una sucursal recién elegida (por ID) o creada al instante en la terminal secundaria
    /// durante la emparejamiento inicial.
    /// </summary>
    public string? SucursalId { get; set; }
    /// <summary>
    /// When true, the NombreNuevaSucursal, PrefijoNuevaSucursal and DireccionNuevaSucursal fields
    /// describe the branch to create; otherwise SucursalId picks an existing one.
    /// </summary>
    public bool EsNuevaSucursal { get; set; }
    public string? NombreNuevaSucursal { get; set; }
    public string? PrefijoNuevaSucursal { get; set; }
    public string? DireccionNuevaSucursal { get; set; }
    /// <summary>
    /// Holds a PIN or password in plain text; avoid logging or serialising this object as is.
    /// </summary>
    public string? PinOContrasenaAdmin { get; set; }

    /// <summary>
    /// Adopta una caja pre-configurada o placeholder (por ID) desde el panel maestro,
    /// evitando duplicados por incongruencias de nombres idénticos.
    /// </summary>
    public string? CajaExistenteId { get; set; }

    /// <summary>
    /// Autoriza a una caja a tomar el mando remoto de la licencia (liberando el hardware activo).
    /// </summary>
    public bool ForzarTransferencia { get; set; }

    /// <summary>
    /// Adopta y empareja terminales Android o iOS sin crear una caja permanente
    /// en base de datos, restringiendo su control a la sesión funcional activa.
    /// </summary>
    public string? ClaveLicencia { get; set; }
}
