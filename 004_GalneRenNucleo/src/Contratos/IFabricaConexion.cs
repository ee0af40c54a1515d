namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Fábrica de conexiones de la capa de datos; la implementan ConexionBDFirebird y ConexionResiliente.
/// </summary>
public interface IFabricaConexion
{
}

/// <summary>
/// Sincronización de la base local de contingencia con el servidor; toda IServicioSincronizacionLan lo es.
/// </summary>
public interface IServicioSincronizacionOffline
{
}
