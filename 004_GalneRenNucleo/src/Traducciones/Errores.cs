/*
 * Result codes and user messages of the cash-register service. They cover opening a turn, cash
 * movements, partial (X) and final (Z) cuts, and rectifying a cut's cash count. Codes are
 * upper-case identifiers and messages are full sentences. Most texts under the errors heading end
 * in a separator, so the exception detail can be appended straight after them.
 */
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Traducciones;

/// <summary>Mensajes y códigos de ServicioCaja.</summary>
public static class Errores
{
    // Códigos
    public const string YaHayTurnoEnCaja = "TURNO_YA_ABIERTO";
    public const string FkCajaNoEncontrada = "CAJA_NO_ENCONTRADA";

    /// <summary>Usuario con el que se registran las operaciones automáticas de caja sin sesión.</summary>
    public const string CajaSistemaUsuario = "sistema";

    // Mensajes de éxito
    public const string CorteOk = "Operación de caja realizada correctamente.";
    public const string TurnoAbiertoOk = "Turno abierto correctamente.";
    public const string MovimientoOk = "Movimiento de caja registrado correctamente.";
    public const string CorteFinalOk = "Corte final (Z) realizado. El turno quedó cerrado.";
    public const string CorteParcialOk = "Corte parcial (X) realizado correctamente.";
    public const string ExitoRectificarArqueo = "Arqueo del corte rectificado correctamente.";

    // Validaciones y permisos
    public const string SesionSinCaja = "La sesión no tiene una caja asignada.";
    public const string DebeSeleccionarCaja = "Debe seleccionar una caja.";
    public const string SinCajasRegistradas = "No hay cajas registradas en la sucursal.";
    public const string YaExisteTurnoAbierto = "Ya existe un turno abierto en esta caja.";
    public const string NoHayTurnoAbierto = "No hay un turno abierto en esta caja.";
    public const string FondoInicialNegativo = "El fondo inicial no puede ser negativo.";
    public const string MontoMovimientoInvalido = "El monto del movimiento debe ser mayor a cero.";
    public const string ConceptoRequerido = "Debe capturar el concepto del movimiento.";
    public const string DebeSeleccionarCorte = "Debe seleccionar un corte.";
    public const string MontoRectificadoNegativo = "El efectivo rectificado no puede ser negativo.";
    /// <summary>
    /// The minimum of 5 appears only inside this text and nothing here enforces it, so a change to
    /// the required length needs this message changed to match.
    /// </summary>
    public const string RazonMinimaCaracteres = "El motivo debe tener al menos 5 caracteres.";
    public const string SinPermisoAbrirTurno = "No tiene permiso para abrir turno.";
    public const string SinPermisoRegistrarMovimiento = "No tiene permiso para registrar movimientos de caja.";
    public const string SinPermisoCerrarTurno = "No tiene permiso para cerrar el turno.";
    /// <summary>
    /// This is separate from SinPermisoCerrarTurno. It covers a close that lacks a supervisor's
    /// authorization, not the user's own permission.
    /// </summary>
    public const string SinCredencialesCerrarTurno = "Se requiere la autorización de un supervisor para cerrar el turno.";
    public const string SinPermisoCorteParcial = "No tiene permiso para realizar cortes parciales.";
    public const string SinPermisoRectificarArqueo = "No tiene permiso para rectificar el arqueo de un corte.";

    // Errores (el detalle de la excepción se agrega al final)
    public const string ErrorCatch = "Error al consultar el turno activo: ";
    /// <summary>
    /// Unlike its neighbours, this is a complete sentence with no trailing separator, so no detail
    /// is meant to follow it.
    /// </summary>
    public const string ErrorCastTurno = "No se encontró la información del turno o del corte.";
    /// <summary>
    /// Ends in ": " so the detail joins directly: ErrorAbrirTurno + "timeout" gives "Error al abrir
    /// el turno: timeout".
    /// </summary>
    public const string ErrorAbrirTurno = "Error al abrir el turno: ";
    public const string ErrorRegistrarMovimiento = "Error al registrar el movimiento de caja: ";
    public const string ErrorResumenTurno = "Error al obtener el resumen del turno: ";
    public const string ErrorRealizarCorte = "Error al realizar el corte: ";
    /// <summary>
    /// Ends in ". " rather than ": ", so the appended detail reads as a second sentence.
    /// </summary>
    public const string ErrorRectificarArqueo = "No se pudo rectificar el arqueo del corte. ";
    public const string ErrorHistorialCortes = "Error al consultar el historial de cortes: ";
}
