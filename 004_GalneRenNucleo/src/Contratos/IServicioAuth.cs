/*
 * Declares the asynchronous authentication contract. Sessions start by password, PIN, fingerprint
 * sample or an already loaded Usuario, and each of these is bound to a cajaId. The PIN,
 * fingerprint and credential validations take an optional audit action instead of a cajaId. Every
 * sign-in and validation returns a ResultadoOperacion wrapping the session DTO.
 */
using System.Threading.Tasks;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos
{
    public interface IServicioAuth
    {
        Task<ResultadoOperacion<DtoUsuarioSesion>> IniciarSesionConPasswordAsync(string username, string password, string cajaId);
        Task<ResultadoOperacion<DtoUsuarioSesion>> IniciarSesionConUsuarioDirectoAsync(Dominio.Entidades.Usuario usuario, string cajaId, string metodoAutenticacion = "password");
        Task<ResultadoOperacion<DtoUsuarioSesion>> IniciarSesionConPinAsync(string pin, string cajaId);
        Task<ResultadoOperacion<DtoUsuarioSesion>> IniciarSesionConHuellaAsync(byte[] muestraCapturada, string cajaId);
        Task<ResultadoOperacion<DtoUsuarioSesion>> ValidarPinAsync(string pin, string? accionAuditoria = null);
        Task<ResultadoOperacion<DtoUsuarioSesion>> ValidarHuellaAsync(byte[] muestraCapturada, string? accionAuditoria = null);
        Task<ResultadoOperacion<DtoUsuarioSesion>> ValidarCredencialesAsync(string username, string password, string? accionAuditoria = null);
        Task CerrarSesionAsync();
    }
}
