/*
 * Holds an immutable pair of strings, a condition and its price, with value-based equality.
 */
namespace GalneRen.Interfaz.Vistas.Cobro;

public record ItemMayoreoVerificador(string Condicion, string Precio);
