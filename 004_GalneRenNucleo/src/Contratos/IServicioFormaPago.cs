/*
 * Declares asynchronous management of FormaPagoPersonalizada records: seeding defaults when
 * absent, listing (soloActivas defaults to true), fetching by id, saving with a string result and
 * deleting by id.
 */
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos;

public interface IServicioFormaPago
{
    Task SembrarPredeterminadasSiNoExistenAsync();
    Task<ResultadoOperacion<IEnumerable<FormaPagoPersonalizada>>> ListarFormasPagoAsync(bool soloActivas = true);
    Task<ResultadoOperacion<FormaPagoPersonalizada>> ObtenerPorIdAsync(string formaPagoId);
    Task<ResultadoOperacion<string>> GuardarFormaPagoAsync(FormaPagoPersonalizada formaPago);
    Task<ResultadoOperacion<bool>> EliminarFormaPagoAsync(string formaPagoId);
}
