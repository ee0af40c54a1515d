/*
 * Per-brand scale adapter contract: exposes a MarcaBascula and a command string, and turns a raw
 * string frame into a decimal result.
 */
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos
{
    public interface IAdaptadorBascula
    {
        MarcaBascula Marca { get; }
        string ComandoPeticion { get; }
        ResultadoOperacion<decimal> ParsearTrama(string trama);
    }
}
