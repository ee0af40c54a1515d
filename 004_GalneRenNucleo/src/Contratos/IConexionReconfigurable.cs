namespace GalneRen.Nucleo.Contratos
{
    /// <summary>
    /// Permite reconfigurar la conexión de BD en caliente
    /// después de guardar una nueva configuración de servidor,
    /// sin reiniciar el proceso.
    /// </summary>
    public interface IConexionReconfigurable
    {
        /// <summary>
        /// Replaces the server, port, path and credentials that later connections will use.
        /// </summary>
        void Reconfigurar(string servidor, int puerto, string rutaBaseDatos, string usuario = "SYSDBA", string contrasena = "CHANGE_ME");
    }
}
