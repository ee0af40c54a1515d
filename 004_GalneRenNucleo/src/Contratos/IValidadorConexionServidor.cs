using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Valida que una estación pueda conectarse a un servidor GalneRen existente antes de activar modo cliente LAN.
/// </summary>
public interface IValidadorConexionServidor
{
    /// <summary>
    /// Every method here takes the same server, port and database path. On success, the string
    /// value is what the result returns.
    /// </summary>
    Task<ResultadoOperacion<string>> ProbarConexionFirebirdAsync(
        string servidor,
        int puerto,
        string rutaBaseDatos);

    Task<ResultadoOperacion<IReadOnlyList<DtoSucursalServidorResumen>>> ObtenerSucursalesServidorAsync(
        string servidor,
        int puerto,
        string rutaBaseDatos);

    Task<ResultadoOperacion<IReadOnlyList<DtoCajaServidorResumen>>> ObtenerCajasServidorAsync(
        string servidor,
        int puerto,
        string rutaBaseDatos);

    /// <summary>
    /// One argument accepts either a PIN or a password.
    /// </summary>
    Task<ResultadoOperacion<string>> ValidarAdminRemotoAsync(
        string servidor,
        int puerto,
        string rutaBaseDatos,
        string pinOPassword);
}
