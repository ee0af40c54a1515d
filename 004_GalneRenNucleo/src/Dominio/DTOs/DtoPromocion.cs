/*
 * Records with init-only properties carry a promotion's settings and rules into the domain and
 * carry evaluation results back out. DtoGuardarPromocion holds a list of DtoReglaPromocion entries
 * and branch ids. DtoResultadoEvaluacionPromocion reports the discount total and affected product
 * ids. Record equality compares the List members by reference, so equal contents in separate lists
 * are not equal.
 */
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// DTO para guardar o actualizar una promoción
/// </summary>
public record DtoGuardarPromocion
{
    /// <summary>
    /// Has no initializer, so it stays null until a caller sets it, unlike the other strings here.
    /// </summary>
    public string PromocionId { get; init; }
    public string NegocioId { get; init; } = string.Empty;
    public string Nombre { get; init; } = string.Empty;
    public string? Descripcion { get; init; }
    public TipoPromocion TipoPromocion { get; init; } = TipoPromocion.NxM;
    /// <summary>
    /// The default is read from the clock when each instance is created, giving a window from
    /// midnight today to seven days later.
    /// </summary>
    public DateTime FechaInicio { get; init; } = DateTime.Today;
    public DateTime FechaFin { get; init; } = DateTime.Today.AddDays(7);
    /// <summary>
    /// Comma-separated day numbers; the default lists seven values, 1 through 7.
    /// </summary>
    public string DiasSemana { get; init; } = "1,2,3,4,5,6,7";
    public int Prioridad { get; init; } = 1;
    public bool Activo { get; init; } = true;
    public int LimiteUsosPorTicket { get; init; }
    public bool AcumulableMayoreo { get; init; }
    public bool AcumulableOferta { get; init; }
    public bool AcumulableListaAsignada { get; init; }
    public bool PermitirBajoCosto { get; init; }
    /// <summary>
    /// Defaults to true while AcumulableMayoreo defaults to false, so a default instance has the
    /// two flags set opposite each other.
    /// </summary>
    public bool NoAcumulableMayoreo { get; init; } = true;
    public List<DtoReglaPromocion> Reglas { get; init; } = new();
    public List<string> SucursalesIds { get; init; } = new();
}

/// <summary>
/// DTO para la regla de una promoción (ej. 2 productos de un grupo)
/// </summary>
public record DtoReglaPromocion
{
    public string ReglaId { get; init; }
    public string? ProductoId { get; init; }
    public string? CategoriaId { get; init; }
    public string? MarcaId { get; init; }
    /// <summary>
    /// Defaults to 1, while the benefit quantity and discount value stay null unless set.
    /// </summary>
    public decimal CantidadDisparador { get; init; } = 1;
    public decimal? CantidadBeneficio { get; init; }
    public decimal? ValorDescuento { get; init; }
    public string? GrupoCombinacion { get; init; }
    public bool EsObligatorio { get; init; } = true;
}

/// <summary>
/// DTO de resultado de evaluación de promociones
/// </summary>
public record DtoResultadoEvaluacionPromocion
{
    public string PromocionId { get; init; } = string.Empty;
    public string NombrePromocion { get; init; } = string.Empty;
    public string Insignia { get; init; } = string.Empty;
    public decimal TotalDescuentoAplicado { get; init; }
    public List<string> ProductosAfectadosIds { get; init; } = new();
}
