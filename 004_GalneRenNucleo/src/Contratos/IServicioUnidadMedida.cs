using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.DTOs;

namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Contrato para la gestión de unidades de medida personalizadas.
/// </summary>
public interface IServicioUnidadMedida
{
    /// <summary>
    /// Obtiene todas las unidades de medida activas del negocio.
    /// </summary>
    Task<ResultadoOperacion<IEnumerable<UnidadMedida>>> ListarUnidadesAsync();

    /// <summary>
    /// Guarda o actualiza una unidad de medida.
    /// </summary>
    Task<ResultadoOperacion<string>> GuardarUnidadAsync(DtoGuardarUnidadMedida dto);

    /// <summary>
    /// Desactiva o reactiva una unidad de medida.
    /// </summary>
    Task<ResultadoOperacion<bool>> EliminarUnidadAsync(string unidadId);
}
