namespace GalneRen.Pruebas.Comun;

/// <summary>Rutas de bases de datos de prueba en el servidor Firebird de CI (127.0.0.1:3051, SYSDBA/masterkey).</summary>
public static class BaseDatosPrueba
{
    public const string Servidor = "127.0.0.1";
    public const int Puerto = 3051;
    public const string Usuario = "SYSDBA";
    public const string Contrasena = "masterkey";

    /// <summary>Una ruta nueva de archivo .fdb en una carpeta que el usuario firebird puede escribir.</summary>
    public static string NuevaRuta(string prefijo)
    {
        var carpeta = Path.Combine(Path.GetTempPath(), "galneren_pruebas");
        Directory.CreateDirectory(carpeta);
        File.SetUnixFileMode(carpeta, (UnixFileMode)0x1FF);
        return Path.Combine(carpeta, $"{prefijo}_{Guid.NewGuid():N}.fdb");
    }
}
