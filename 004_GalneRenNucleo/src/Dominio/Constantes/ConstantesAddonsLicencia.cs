/*
 * Lowercase snake_case keys for license add-ons; checks for an enabled module compare against
 * these exact strings, so changing a value would stop it matching keys already recorded.
 */
namespace GalneRen.Nucleo.Dominio.Constantes;

/// <summary>
/// Claves normalizadas de add-ons/módulos en LicenciaGalneRen.AddonsHabilitados.
/// </summary>
public static class ConstantesAddonsLicencia
{
    public const string Bascula = "bascula";
    public const string MultiPago = "multi_pago";
    public const string Compras = "modulo_compras";
    public const string Clientes = "modulo_clientes";
    public const string Reportes = "modulo_reportes";
    public const string Comandas = "modulo_comandas";
    public const string TerminalBancaria = "terminal_bancaria";
    public const string RecargasServicios = "recargas_servicios";
    public const string Nube = "nube";
}
