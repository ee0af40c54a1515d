namespace GalneRen.Interfaz.ModelosVista.Promociones;

/// <summary>
/// Representa un elemento genérico para selectores en la Interfaz de Usuario (UI),
/// con un texto amigable (visual) distinto al valor interno.
/// </summary>
/// <typeparam name="T">El tipo de dato del valor interno</typeparam>
/// <param name="Valor">El valor interno real</param>
/// <param name="TextoVisual">El texto descriptivo para mostrar al usuario</param>
public record OpcionSelectorItem<T>(T Valor, string TextoVisual);
