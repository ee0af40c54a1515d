using System.Collections.Generic;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Perifericos.Bascula.Adaptadores;

namespace GalneRen.Perifericos.Bascula;

/// <summary>
/// Fábrica para obtener el adaptador serial de báscula por marca.
/// Expandible para cualquier marca comercial mediante strategy pattern.
/// </summary>
public static class FabricaAdaptadorBascula
{
    /// <summary>
    /// One shared instance per brand serves every caller, so adapters must hold no per-read state.
    /// </summary>
    private static readonly Dictionary<MarcaBascula, IAdaptadorBascula> Adaptadores = new()
    {
        { MarcaBascula.Generica, new AdaptadorGenerico() },
        { MarcaBascula.Torrey, new AdaptadorTorrey() },
        { MarcaBascula.Cas, new AdaptadorCas() },
        { MarcaBascula.Mettler, new AdaptadorMettler() },
        { MarcaBascula.Rhino, new AdaptadorRhino() },
        { MarcaBascula.Systel, new AdaptadorSystel() },
        { MarcaBascula.Dibal, new AdaptadorDibal() },
        { MarcaBascula.Ohaus, new AdaptadorOhaus() }
    };

    /// <summary>
    /// Retorna el adaptador configurado para la marca dada; cae al adaptador genérico por defecto.
    /// </summary>
    public static IAdaptadorBascula ObtenerAdaptador(MarcaBascula marca)
    {
        // Any brand missing from the table, including new enum values, falls back to the generic
        // adapter rather than throwing.
        return Adaptadores.TryGetValue(marca, out var adaptador) ? adaptador : Adaptadores[MarcaBascula.Generica];
    }
}
