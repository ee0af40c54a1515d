/*
 * Enums for the matriz link state and a three-level stock indicator.
 */
namespace GalneRen.Nucleo.Dominio.DTOs;

public enum EstadoEnlaceMatriz
{
    Desconectado = 0,
    EnLinea = 1,
    ServidorApagado = 2,
    SinInternetLocal = 3
}

public enum EstadoSemaforoStock
{
    Optimo = 0,
    Bajo = 1,
    Agotado = 2
}
