using System.ComponentModel;

namespace GalneRen.Nucleo.Dominio.Enumeraciones;

/// <summary>
/// Dedo de la mano al que pertenece una plantilla de huella. El valor numérico se guarda en
/// auth_usuario_huellas.dedo_indice (posiciones de dedo ANSI/ISO: 1-5 mano derecha, 6-10 izquierda).
/// </summary>
public enum DedoMano
{
    [Description("Pulgar derecho")] PulgarDerecho = 1,
    [Description("Índice derecho")] IndiceDerecho = 2,
    [Description("Medio derecho")] MedioDerecho = 3,
    [Description("Anular derecho")] AnularDerecho = 4,
    [Description("Meñique derecho")] MeniqueDerecho = 5,
    [Description("Pulgar izquierdo")] PulgarIzquierdo = 6,
    [Description("Índice izquierdo")] IndiceIzquierdo = 7,
    [Description("Medio izquierdo")] MedioIzquierdo = 8,
    [Description("Anular izquierdo")] AnularIzquierdo = 9,
    [Description("Meñique izquierdo")] MeniqueIzquierdo = 10
}
