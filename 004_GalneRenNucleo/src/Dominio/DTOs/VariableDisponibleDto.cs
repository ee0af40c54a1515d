namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// Describe una variable dinámica disponible para insertar en un diseño de impresión.
/// Ej: Tag="{{negocio.nombre}}", Descripcion="Nombre comercial del negocio", Categoria="Negocio"
/// </summary>
public record VariableDisponibleDto(
    string Tag,
    string Descripcion,
    string Categoria,
    string ValorEjemplo = ""
);
