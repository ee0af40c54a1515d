/*
 * Declares the asynchronous data contract for users: lookup by id or username, listing active
 * users or all users, saving, updating, deleting and reactivating, changing credentials, and
 * managing the branches assigned to each user. Every call that takes a negocioId defaults it to
 * null. Reactivation returns a ResultadoOperacion, while deletion returns only a bool.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos
{
    public interface IRepositorioUsuario
    {
        Task<Usuario> ObtenerPorIdAsync(string usuarioId);
        Task<Usuario> ObtenerPorUsernameAsync(string username, string negocioId = null);
        Task<IEnumerable<Usuario>> ListarUsuariosActivosAsync(string negocioId = null);
        Task<IEnumerable<Usuario>> ListarTodosLosUsuariosAsync(string negocioId = null, bool incluirInactivos = false);
        Task<string> GuardarUsuarioAsync(Usuario usuario);
        Task<bool> ActualizarUsuarioAsync(Usuario usuario);
        Task<bool> EliminarUsuarioAsync(string usuarioId);
        Task<ResultadoOperacion<bool>> ReactivarUsuarioAsync(string usuarioId);
        /// <summary>
        /// Credentials are passed already hashed, as passwordHash and pinHash, and both are set in
        /// one call.
        /// </summary>
        Task<bool> CambiarCredencialesAsync(string usuarioId, string passwordHash, string pinHash);
        Task<bool> ExisteAlgunUsuarioAsync(string negocioId = null);
        Task<List<string>> ObtenerSucursalesIdsPorUsuarioAsync(string usuarioId);
        Task GuardarSucursalesUsuarioAsync(string usuarioId, IEnumerable<string> sucursalesIds);
        Task<bool> UsuarioTieneTurnoAbiertoAsync(string usuarioId);
    }
}
