namespace GalneRen.Nucleo.Recursos;

/// <summary>Tabla de textos ocultos (ServicioCatalogo.SesionEImagenes). Solo los miembros que se llaman.</summary>
public static class RecursoSucursal
{
    public static string Resolver(string a, string b, string c, string d) => string.Empty;
}
