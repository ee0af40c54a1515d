namespace GalneRen.Nucleo.Dominio.Entidades.Globales;

/// <summary>
/// Textos de ServicioProductoCompuesto. Los accesores con nombre oculto (ezA, ezM, Na, yb) no se
/// decodifican aquí y se leen vacíos.
/// </summary>
public static class CoreTexts
{
    public const string Exitosa = "Operación exitosa.";
    /// <summary>Sucursal que se usa cuando ni la sesión ni el negocio dan una.</summary>
    public const string AppPredefinidaS11 = "SUC01";

    public static string ezA() => string.Empty;
    public static string ezM() => string.Empty;
    public static string Na() => string.Empty;
    public static string yb() => string.Empty;
}

/// <summary>
/// Más textos de ServicioProductoCompuesto. Los accesores con nombre oculto (lw, mb) no se
/// decodifican aquí y se leen vacíos.
/// </summary>
public static class CoreTextsExt
{
    public const string TrProductoCompuestoId = "El identificador del producto compuesto es obligatorio.";
    public const string Se = "Se requieren ";
    public const string OpcionesDeLa = " opciones de la sección ";
    public const string NoPuedesElegirMasDe = "No puedes elegir más opciones de ";
    public const string MaxDe = ": máximo ";
    public const string ListarGruposFallo = "Error al listar los grupos de opciones: ";
    public const string ListarElementosGrupoFallo = "Error al listar los elementos del grupo: ";
    public const string ElNombreDelGrupoEsObligatorio = "El nombre del grupo es obligatorio.";
    public const string GrupoGuardado = "Grupo guardado.";
    public const string GuardarGrupoFallo = "Error al guardar el grupo: ";
    public const string GrupoEliminado = "Grupo eliminado.";
    public const string EliminarGrupoFallo = "Error al eliminar el grupo: ";
    public const string FaltaParametro = "Falta un parámetro obligatorio.";
    public const string AgregarElementoFallo = "Error al agregar el elemento al grupo: ";
    public const string EliminarElementoFallo = "Error al eliminar el elemento del grupo: ";
    public const string Registrado = "Elementos del grupo registrados.";
    public const string SincronizarElementosFallo = "Error al sincronizar los elementos del grupo: ";
    public const string ObtenerRecetaFallo = "Error al obtener la receta: ";
    public const string RecetaGuardada = "Receta guardada.";
    public const string GuardarRecetaFallo = "Error al guardar la receta: ";
    public const string MarcarCompuestoFallo = "Error al marcar el producto como compuesto: ";
    public const string ConsultarRecetasFallo = "Error al consultar las recetas: ";
    public const string ConsultarUsosFallo = "Error al consultar los usos del producto: ";
    public const string Receta = "Receta (";
    public const string Grupo = "Grupo (";
    public const string CloseParen = ")";

    public static string lw => string.Empty;
    public static string mb => string.Empty;
}
