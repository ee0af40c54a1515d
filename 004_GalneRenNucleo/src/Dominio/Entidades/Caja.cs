/*
 * Stores a point-of-sale station's record (branch, name, prefix, active flag, soft-delete
 * timestamps) together with its printer, scale, cash drawer, payment terminal and linked-PC
 * settings, and derives read-only display text from them. Each summary property reads only its own
 * group of fields and puts fixed text in place of missing values, so the UI never gets an empty
 * label. The terminal flags are computed from EsTerminalLocal and TieneEquipoVinculado, so exactly
 * one of EsTerminalLocal, EsTerminalRemotaVinculada and EsTerminalSinAsignar is true at any time.
 */
using System;

namespace GalneRen.Nucleo.Dominio.Entidades;

public class Caja
{
    public string CajaId { get; set; } = string.Empty;
    public int Secuencial { get; set; } = 0;
    public string SucursalId { get; set; } = string.Empty;
    public string SucursalNombre { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Prefijo { get; set; } = "C01";
    public bool Activo { get; set; } = true;
    public DateTime CreadoEn { get; set; } = DateTime.UtcNow;
    public DateTime? ModificadoEn { get; set; }
    public DateTime? EliminadoEn { get; set; }

    // Propiedades calculadas para UI
    public string Estado => Activo ? "Activo" : "Inactivo";
    
    // Datos de control de periféricos individuales
    public bool EsTerminalLocal { get; set; } = false;
    
    // Impresora
    public string? ImpresoraNombre { get; set; } = null;
    public string? ImpresoraAncho { get; set; } = null;
    /// <summary>
    /// A blank name and the literal default label both produce the default label. Otherwise the
    /// width is appended, and a null width shows as 80mm. For example, name "Ticket1" with a null
    /// width gives "Ticket1 (80mm)".
    /// </summary>
    public string ImpresoraResumen =>
        string.IsNullOrWhiteSpace(ImpresoraNombre) || ImpresoraNombre == "Predeterminada del Sistema"
            ? "Predeterminada del Sistema"
            : $"{ImpresoraNombre} ({ImpresoraAncho ?? "80mm"})";
    
    // Báscula
    public string? BasculaTipo { get; set; } = null;
    public string? BasculaMarca { get; set; } = null;
    public string? BasculaPuertoCom { get; set; } = null;
    /// <summary>
    /// Three outcomes. "Ninguna" gives "Sin Báscula", a blank type gives the system default, and
    /// any other type shows brand and port, each with its own fallback. For example, type "Serial"
    /// with brand and port null gives "Báscula (COM1)". The type text itself is never shown.
    /// </summary>
    public string BasculaResumen =>
        string.IsNullOrWhiteSpace(BasculaTipo) || BasculaTipo == "Ninguna"
            ? (BasculaTipo == "Ninguna" ? "Sin Báscula" : "Predeterminada del Sistema")
            : $"{BasculaMarca ?? "Báscula"} ({BasculaPuertoCom ?? "COM1"})";
    
    // Cajón
    public bool CajonHabilitado { get; set; } = true;
    public string CajonModo { get; set; } = "PorImpresora";
    /// <summary>
    /// The mode is compared case-sensitively against "PorImpresora", so any other value, including
    /// a different casing, is shown as serial port.
    /// </summary>
    public string CajonResumen =>
        !CajonHabilitado ? "Deshabilitado" : (CajonModo == "PorImpresora" ? "Por Impresora (RJ11)" : "Puerto Serie");
    
    // Terminal de Pago
    public bool TerminalPagoHabilitada { get; set; } = false;
    public string? TerminalPagoDeviceId { get; set; } = null;
    public string? TerminalPagoNombre { get; set; } = null;
    public string TerminalPagoProveedor { get; set; } = "mercado_pago";
    /// <summary>
    /// Both the enabled flag and a non-blank device id are required. The provider is shown as
    /// stored, so the default lowercase identifier appears as-is, and its fallback only applies if
    /// the property is set to null.
    /// </summary>
    public string TerminalPagoResumen =>
        !TerminalPagoHabilitada || string.IsNullOrWhiteSpace(TerminalPagoDeviceId)
            ? "Sin Terminal Bancaria"
            : $"{TerminalPagoNombre ?? "Terminal"} ({TerminalPagoProveedor ?? "Mercado Pago"})";
            
    // Terminal de vinculación de equipo y red en caliente
    public string? EquipoVinculadoInfo { get; set; } = null;
    public string? NombreEquipoVinculado { get; set; } = null;
    public string? HwidEquipoVinculado { get; set; } = null;
    public string? UsuarioWindowsVinculado { get; set; } = null;

    // Propiedades calculadas
    public bool TieneEquipoVinculado => !string.IsNullOrWhiteSpace(NombreEquipoVinculado) || !string.IsNullOrWhiteSpace(EquipoVinculadoInfo);
    public bool EsTerminalRemotaVinculada => !EsTerminalLocal && TieneEquipoVinculado;
    public bool EsTerminalSinAsignar => !EsTerminalLocal && !TieneEquipoVinculado;

    public string EtiquetaEquipoVinculado =>
        string.IsNullOrWhiteSpace(NombreEquipoVinculado) ? "PC Cliente (LAN)" : $"PC: {NombreEquipoVinculado}";

    /// <summary>
    /// The local flag takes precedence over any linked-PC data, which matches the order used by
    /// EsTerminalRemotaVinculada.
    /// </summary>
    public string SubtituloTerminal =>
        EsTerminalLocal ? "Esta Máquina" : (TieneEquipoVinculado ? "Caja Cliente (En Red LAN)" : "Sin terminal física asignada");

    public string TooltipTerminalInfo
    {
        get
        {
            if (!TieneEquipoVinculado) return "Esta caja está libre para asignarse a cualquier computadora.";
            // The fallbacks apply only to null values. Empty strings are printed empty. The three
            // lines are separated with \n for a multi-line tooltip.
            return $"Equipo: {NombreEquipoVinculado ?? "PC Cliente"}\nUsuario Windows: {UsuarioWindowsVinculado ?? "Cajero"}\nHardware ID: {HwidEquipoVinculado ?? "Sin HWID"}";
        }
    }
}
