using System;
using System.Collections.Generic;

namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// Configuraciones para conectarse a un Checador Biométrico Anviz vía red local.
/// </summary>
public class DtoOpcionesConexionChecador
{
    /// <summary>
    /// Same address, port and password defaults as DtoDispositivoChecador; change both together so
    /// a new device and its connection options agree.
    /// </summary>
    public string Ip { get; set; } = "192.168.1.100"; // IP por defecto de red
    public int Puerto { get; set; } = 5010;
    public int IdDispositivo { get; set; }
    public string Password { get; set; } = "12345";
    public int TimeoutSegundos { get; set; } = 10;
}

/// <summary>
/// Estado básico y contadores del dispositivo
/// </summary>
public class DtoEstadoChecador
{
    public string Ip { get; set; } = string.Empty;
    public int Puerto { get; set; }
    public string Serie { get; set; } = string.Empty;

    public string ModeloDetectado { get; set; } = string.Empty;
    public DateTime? RelojEquipo { get; set; }

    // Totales en memoria del dispositivo
    public long TotalUsuarios { get; set; }
    public long TotalHuellas { get; set; }
    public long TotalContrasenas { get; set; }
    public long TotalTarjetas { get; set; }
    public long TotalRegistros { get; set; }
    public long RegistrosNuevos { get; set; }

    /// <summary>
    /// Set when the object is created, not when the device is read, so it is only accurate if the
    /// object is built right after the download.
    /// </summary>
    public DateTime DescargadoEnUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Usuario registrado en la RAM del dispositivo Biométrico
/// </summary>
public class DtoUsuarioChecador
{
    public long UserId { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public long? Tarjeta { get; set; }
    public bool TieneContrasena { get; set; }
    public byte Departamento { get; set; }
    public byte Grupo { get; set; }
    public bool TieneHuella1 { get; set; }
    public bool TieneHuella2 { get; set; }
    public bool EsAdmin { get; set; }
}

/// <summary>
/// Registro o Marcaje de asistencia descargado del dispositivo.
/// </summary>
public class DtoMarcajeChecador
{
    /// <summary>
    /// Each new object gets a fresh GUID string unless an Id is assigned, for example when loading
    /// stored rows.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string DispositivoId { get; set; } = string.Empty;

    // Vínculo con el empleado interno
    public string? EmpleadoId { get; set; }
    public string NombreEmpleado { get; set; } = string.Empty;

    // Id original numérico (UserID de Anviz)
    public long ChecadorUserId { get; set; }

    /// <summary>
    /// Fecha y Hora en UTC
    /// </summary>
    public DateTime FechaHoraUtc { get; set; }

    /// <summary>
    /// Fecha y Hora local derivada automáticamente
    /// </summary>
    public DateTime FechaHoraLocal => GalneRen.Nucleo.Utilidades.ManejadorFechasGalneRen.AFechaLocal(FechaHoraUtc);

    public string TipoEtiqueta { get; set; } = "ENTRADA";
    public int TipoCodigo { get; set; }
    public int VerificaCodigo { get; set; }
    public string MetodoVerificacion { get; set; } = string.Empty;
    public bool AbrePuerta { get; set; }
    public int CodigoTrabajo { get; set; }
    public DateTime SincronizadoEnUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Definición del equipo/checador para el control de sincronizaciones de red.
/// </summary>
public class DtoDispositivoChecador
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Nombre { get; set; } = "Checador Anviz (Opcional)";
    public string Ip { get; set; } = "192.168.1.100";
    public int Puerto { get; set; } = 5010;
    public string Password { get; set; } = "12345";
    public string Modelo { get; set; } = "Auto-detectar";

    // Configuración de retardos y horarios
    public string? HoraEntradaEsperada { get; set; } = "";
    public int ToleranciaMinutos { get; set; } = 10;

    public bool Activo { get; set; }
    public DateTime? UltimaSincronizacionUtc { get; set; }
    public DateTime CreadoEnUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Control de vinculación manual entre un ID de checador y un empleado de GalneRen.
/// </summary>
public class DtoEmpleadoVinculoChecador
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public long ChecadorUserId { get; set; } // ID numérico en Anviz
    public string EmpleadoId { get; set; } = string.Empty; // Id local de GalneRen
    public string NombreEmpleado { get; set; } = string.Empty;
    public DateTime CreadoEnUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Reporte procesado de asistencia para un empleado
/// </summary>
public class DtoReporteAsistenciaDia
{
    public string EmpleadoId { get; set; } = string.Empty;
    public string NombreEmpleado { get; set; } = string.Empty;
    public DateTime FechaLocal { get; set; }

    public DateTime? PrimerMarcajeLocal { get; set; }
    public DateTime? UltimoMarcajeLocal { get; set; }

    public double TotalHorasLaboradas { get; set; }
    public int CantidadMarcajes { get; set; }
    public List<DtoMarcajeChecador> MarcajesDetalle { get; set; } = [];

    // Análisis de Retardo
    public TimeSpan? HoraEntradaEsperada { get; set; }
    public int MinutosRetardo { get; set; }
    public bool TieneHorarioConfigurado => HoraEntradaEsperada != null;
    /// <summary>
    /// A late arrival counts only when an expected start time is set, so a leftover MinutosRetardo
    /// value without a schedule shows as neutral.
    /// </summary>
    public bool EsRetardo => TieneHorarioConfigurado && MinutosRetardo > 0;

    public string EstadoPuntualidad
    {
        get
        {
            // Without a schedule, punctuality text, style variant and icon all stay neutral, so
            // one of them never reports a result the others don't.
            if (!TieneHorarioConfigurado) return "—";
            return EsRetardo ? $"Retardo ({MinutosRetardo}m)" : "A Tiempo";
        }
    }

    public string VariantePuntualidad
    {
        get
        {
            if (!TieneHorarioConfigurado) return "neutro";
            return EsRetardo ? "advertencia" : "exito";
        }
    }

    public string IconoPuntualidad
    {
        get
        {
            if (!TieneHorarioConfigurado) return "";
            return EsRetardo ? "ClockDismiss24" : "ClockCheckmark24";
        }
    }

    // Formateo para la vista
    public string PrimerMarcajeFormateado => PrimerMarcajeLocal.HasValue ? PrimerMarcajeLocal.Value.ToString("hh:mm tt") : "—";
    /// <summary>
    /// With a single clock-in, first and last are the same instant, so the last time and the worked
    /// hours show a dash instead of a zero-length shift.
    /// </summary>
    public string UltimoMarcajeFormateado => CantidadMarcajes > 1 && UltimoMarcajeLocal.HasValue ? UltimoMarcajeLocal.Value.ToString("hh:mm tt") : "—";
    /// <summary>
    /// N1 gives one decimal: 8.25 hours shows as "8.3 hrs" under the current culture.
    /// </summary>
    public string HorasLaboradasFormateadas => CantidadMarcajes > 1 ? $"{TotalHorasLaboradas:N1} hrs" : "—";
}
