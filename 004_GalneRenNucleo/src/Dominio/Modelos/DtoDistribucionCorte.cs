namespace GalneRen.Nucleo.Dominio.Modelos;

/// <summary>Distribución de los pagos de un periodo por forma de pago (importe por clave de forma de pago).</summary>
public class DtoDistribucionCorte : Dictionary<string, decimal>
{
}
