/*
 * Holds a trial period's state, dates, tracked hardware time and ticket counts, and derives the
 * remaining days, remaining tickets and whether selling is allowed.
 */
using System;

namespace GalneRen.Nucleo.Dominio.Seguridad;

public sealed class InformacionTrial
{
    public EstadoPeriodoPrueba Estado { get; set; }
    public DateTime FechaInicioUtc { get; set; }
    public DateTime FechaExpiracionUtc { get; set; }
    public DateTime UltimaFechaVistaUtc { get; set; }
    public long MilisegundosHardwareAcumulados { get; set; }
    
    public int DiasRestantes
    {
        get
        {
            // NoIniciado still reports days, but PuedeOperar requires Activo, so days alone do not
            // allow operation.
            if (Estado != EstadoPeriodoPrueba.Activo && Estado != EstadoPeriodoPrueba.NoIniciado) return 0;
            if (FechaExpiracionUtc == DateTime.MinValue) return 0;
            // The stored expiry goes through EvaluadorRelojTrial before now is subtracted.
            var timeLeft = GalneRen.Nucleo.Seguridad.EvaluadorRelojTrial.ObtenerFechaExpiracionEfectivaUtc(FechaExpiracionUtc) - DateTime.UtcNow;
            if (timeLeft.TotalSeconds <= 0) return 0;
            // Ceiling counts any partial day as a whole one. For example, 1.2 days left gives 2,
            // and 0.1 days gives 1.
            return Math.Max(0, (int)Math.Ceiling(timeLeft.TotalDays));
        }
    }
    
    public int MaximoTicketsPermitidos { get; set; } = 500;
    public int TicketsEmitidos { get; set; }
    
    /// <summary>
    /// Clamped at zero. With 500 allowed and 520 emitted, this yields 0 rather than -20.
    /// </summary>
    public int TicketsRestantes => Math.Max(0, MaximoTicketsPermitidos - TicketsEmitidos);
    
    public bool PuedeOperar => Estado == EstadoPeriodoPrueba.Activo && DiasRestantes > 0 && TicketsRestantes > 0;
    
    public string MensajeInformativo { get; set; } = string.Empty;
    
    public bool EsValido => PuedeOperar;
}
