using GalneRen.Nucleo.Dominio.Enumeraciones;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Logging;

namespace GalneRen.Datos.ConexionBD
{
    /// <summary>
    /// Conexión de respaldo local para guardar ventas cuando se pierde el enlace con el servidor central.
    /// </summary>
    public class ConexionBDFirebirdRespaldo : ConexionBDFirebird
    {
        public ConexionBDFirebirdRespaldo(string servidor, int puerto, string rutaBaseDatos, string usuario, string contrasena, ILogger<ConexionBDFirebird> logger)
            : base(servidor, puerto, rutaBaseDatos, usuario, contrasena, logger)
        {
        }
    }
}
