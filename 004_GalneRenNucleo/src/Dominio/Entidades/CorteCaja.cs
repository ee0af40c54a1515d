/*
 * Holds the totals of one cash register cut tied to a shift, box and branch, as plain settable
 * properties with no calculation of its own. Expected, declared and difference amounts are stored
 * side by side, and a second set of optional fields records a later rectification with who made it
 * and when.
 */
using GalneRen.Nucleo.Dominio.Enumeraciones;
using System;

namespace GalneRen.Nucleo.Dominio.Entidades
{
    public class CorteCaja
    {
        public string CorteId { get; set; } = string.Empty;
        public string TurnoId { get; set; } = string.Empty;
        public string Folio { get; set; } = string.Empty;
        public string CajaId { get; set; } = string.Empty;
        public string SucursalId { get; set; } = string.Empty;
        public string UsuarioId { get; set; } = string.Empty;

        /// <summary>
        /// Tipo is kept as text, and the default is whatever description
        /// EnumExtensiones.ObtenerDescripcion returns for TipoCorte.Final, so comparisons must use
        /// that same description.
        /// </summary>
        public string Tipo { get; set; } = EnumExtensiones.ObtenerDescripcion(TipoCorte.Final);

        public DateTime IniciadoEn { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Both timestamps take the construction time, so a fresh instance shows a zero-length span
        /// until the caller sets them.
        /// </summary>
        public DateTime CerradoEn { get; set; } = DateTime.UtcNow;

        public int FondoInicial { get; set; }
        public int TotalVentas { get; set; }
        public int TotalEfectivo { get; set; }
        public int TotalTarjeta { get; set; }
        public int TotalTransferencia { get; set; }
        public int TotalCredito { get; set; }
        public int TotalVales { get; set; }
        public int TotalCancelaciones { get; set; }

        public int ConteoTickets { get; set; }

        public int EfectivoEsperado { get; set; }
        public int EfectivoDeclarado { get; set; }
        /// <summary>
        /// Diferencia is not derived here from EfectivoDeclarado and EfectivoEsperado, so whoever
        /// fills the cut must keep the three consistent.
        /// </summary>
        public int Diferencia { get; set; }

        public string? Observaciones { get; set; }

        // 🔥 Campos de rectificación
        public int? EfectivoRectificado { get; set; }
        /// <summary>
        /// EsRectificado looks only at EfectivoRectificado, so filling this or the other
        /// rectification fields without it still reports the cut as not rectified.
        /// </summary>
        public int? DiferenciaRectificada { get; set; }
        public string? MotivoRectificacion { get; set; }
        public string? RectificadoPorUsuarioId { get; set; }
        public string? RectificadoPorNombre { get; set; }
        public DateTime? RectificadoEn { get; set; }

        /// <summary>Indica si el corte ha sido rectificado</summary>
        public bool EsRectificado => EfectivoRectificado.HasValue;
    }
}
