using GalneRen.Nucleo.Dominio.Constantes;

namespace GalneRen.Nucleo.Servicios;

/// <summary>Permisos de caja que revisa ServicioCaja (claves de <see cref="ConstantesPermisos"/>).</summary>
public static class PermisosSistema
{
    public const string CajaAbrirTurno = ConstantesPermisos.CajaAbrirTurno;
    public const string CajaCerrarTurno = ConstantesPermisos.CajaCerrarTurno;
    /// <summary>Cerrar el turno sin autorización de un supervisor (corte directo).</summary>
    public const string CajaCerrarTurnoOtro = ConstantesPermisos.CajaCorteDirecto;
    public const string CajaRealizarCorteParcial = ConstantesPermisos.CajaCorteX;
    public const string CajaRectificarArqueo = ConstantesPermisos.CajaRectificarCorte;
    public const string CajaRegistrarMovimiento = ConstantesPermisos.CajaMovimientoEfectivo;
    public const string CajaVerEsperadoAlCerrar = ConstantesPermisos.CajaVerSaldoEsperado;
}
