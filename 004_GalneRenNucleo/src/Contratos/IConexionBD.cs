using System.Threading;
using System.Threading.Tasks;
using System.Data.Common;
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Contratos
{
    /// <summary>
    /// Proveedor general de motor/base para plataforma y tenants.
    /// </summary>
    public interface IConexionBD
    {
        TipoMotorBd Motor { get; }
        /// <summary>
        /// The caller owns the returned connection and must dispose it.
        /// </summary>
        DbConnection AbrirConexion();
        Task<DbConnection> AbrirConexionAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// Returns the database path the connection points at.
        /// </summary>
        string ObtenerRutaBd();
    }
}
