/*
 * Declares asynchronous brand listing, saving from a DtoGuardarMarca with a string result, and
 * deletion by id.
 */
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos;

public interface IServicioMarca
{
    Task<ResultadoOperacion<IEnumerable<Marca>>> ListarMarcasAsync();
    Task<ResultadoOperacion<string>> GuardarMarcaAsync(DtoGuardarMarca dto);
    Task<ResultadoOperacion<bool>> EliminarMarcaAsync(string marcaId);
}
