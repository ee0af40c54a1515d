/*
 * Declares asynchronous supplier listing, term-based search, saving from a DtoGuardarProveedor
 * with a string result, and deletion by id.
 */
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos;

public interface IServicioProveedor
{
    Task<ResultadoOperacion<IEnumerable<Proveedor>>> ListarProveedoresAsync();
    Task<ResultadoOperacion<string>> GuardarProveedorAsync(DtoGuardarProveedor dto);
    Task<ResultadoOperacion<bool>> EliminarProveedorAsync(string proveedorId);
    Task<ResultadoOperacion<IEnumerable<Proveedor>>> BuscarProveedoresAsync(string termino);
}
