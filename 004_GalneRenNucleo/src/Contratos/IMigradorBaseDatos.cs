using System.Threading.Tasks;

namespace GalneRen.Nucleo.Contratos
{
    public interface IMigradorBaseDatos
    {
        /// <summary>
        /// Migrates the default database. MigrarConexionAsync targets an explicit connection
        /// instead.
        /// </summary>
        Task MigrarAsync();

        /// <summary>
        /// Versión del contrato multi-motor: migra usando la conexión indicada.
        /// </summary>
        Task MigrarConexionAsync(IConexionBD conexionBd);
    }
}
