namespace GalneRen.Nucleo.Servicios;

/// <summary>Prefijos de folio de los documentos de caja.</summary>
public static class TiposDocumento
{
    /// <summary>Corte final (Z) que cierra el turno.</summary>
    public const string CierreCaja = "CZ";
    /// <summary>Corte parcial (X).</summary>
    public const string Corte = "CX";
}
