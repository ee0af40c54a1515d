/*
 * Holds a category record scoped to a business id, with a display color, an optional icon, a sort
 * order, an active flag and soft-delete timestamps. By default the color is a fixed hex string and
 * the category is active.
 */
using System;

namespace GalneRen.Nucleo.Dominio.Entidades;

public class Categoria
{
    public string CategoriaId { get; set; } = string.Empty;
    public string NegocioId { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string ColorHex { get; set; } = "#2563EB";
    public string? Icono { get; set; }
    public int Orden { get; set; } = 0;
    public bool Activo { get; set; } = true;
    public DateTime CreadoEn { get; set; } = DateTime.UtcNow;
    public DateTime? ModificadoEn { get; set; }
    public DateTime? EliminadoEn { get; set; }
}
