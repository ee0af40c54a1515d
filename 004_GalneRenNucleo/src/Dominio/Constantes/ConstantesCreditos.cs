namespace GalneRen.Nucleo.Dominio.Constantes;

/// <summary>Constantes de los abonos de crédito de clientes.</summary>
public static class ConstantesCreditos
{
    /// <summary>Prefijo del ProductoId de las partidas de abono de cliente, que no tienen precio de catálogo.</summary>
    public const string ProductoIdAbonoCliente = "ABONO-";
    public const string MensajeAbonoSinPrecioCatalogo = "Un abono de cliente no tiene precio de catálogo.";
}
