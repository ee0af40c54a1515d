namespace GalneRen.Recursos;

/// <summary>Textos del motor de precios (ServicioMotorPrecios).</summary>
public static class Lang
{
    /// <summary>Nombre que se informa cuando no se resolvió ninguna lista de precios.</summary>
    public const string Motor_Nombre_General_Predeterminada = "Precio General";

    public const string Msg_Precio_Resuelto = "Precio resuelto.";
    public const string Msg_Lote_Precios_Resuelto = "Precios del lote resueltos.";
    public const string Msg_Listas_Tarifa_Obtenidas = "Listas de precios obtenidas.";
    public const string Msg_Tarifas_Guardadas = "Precios por lista guardados.";

    public const string Err_Listar_Tarifas = "Error al listar las listas de precios:";
    public const string Err_Obtener_Tarifas_Producto = "Error al obtener los precios del producto por lista:";
    public const string Err_Guardar_Tarifas_Producto = "Error al guardar los precios del producto por lista:";
}
