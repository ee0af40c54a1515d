/*
 * Holds two cash-register records: a shift that a user opens on a box, with its opening float in
 * integer centavos, and a cash movement within a shift. Both keep their state or type as the
 * descriptive text that EnumExtensiones.ObtenerDescripcion returns, defaulting to an open shift
 * and an incoming movement.
 */
using System;
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Dominio.Entidades
{
    public class TurnoCaja
    {
        public string TurnoId { get; set; } = string.Empty;
        public string CajaId { get; set; } = string.Empty;
        public string SucursalId { get; set; } = string.Empty;
        public string UsuarioId { get; set; } = string.Empty;
        public string Estado { get; set; } = EnumExtensiones.ObtenerDescripcion(EstadoTurno.Abierto);
        public DateTime AbiertoEn { get; set; } = DateTime.UtcNow;
        public int FondoInicial { get; set; }
        public decimal FondoInicialMonto => FondoInicial / 100m;
        /// <summary>
        /// Returns the same value as FondoInicialMonto, so a FondoInicial of 50000 reads as 500.00
        /// through either property.
        /// </summary>
        public decimal FondoInicialPesos => FondoInicialMonto;
        /// <summary>
        /// CerradoEn and CorteId start null on a new shift.
        /// </summary>
        public DateTime? CerradoEn { get; set; }
        public string? CorteId { get; set; }
    }

    public class MovimientoCaja
    {
        public string MovimientoId { get; set; } = string.Empty;
        public string TurnoId { get; set; } = string.Empty;
        public string CajaId { get; set; } = string.Empty;
        public string UsuarioId { get; set; } = string.Empty;
        public string Tipo { get; set; } = EnumExtensiones.ObtenerDescripcion(TipoMovimientoCaja.Entrada);
        public int Monto { get; set; }
        public string Concepto { get; set; } = string.Empty;
        public DateTime OcurridoEn { get; set; } = DateTime.UtcNow;
    }
}
