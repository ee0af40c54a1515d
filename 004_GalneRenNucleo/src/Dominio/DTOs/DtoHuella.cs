using System;
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Dominio.DTOs
{
    /// <summary>
    /// DTO de transferencia para las plantillas biométricas de dactiloscopia
    /// </summary>
    public class DtoPlantillaHuella
    {
        /// <summary>
        /// A fresh identifier is generated per instance, so two templates built without setting Id
        /// never share one.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string NegocioId { get; set; } = string.Empty;
        public string UsuarioId { get; set; } = string.Empty;
        public string NombreUsuario { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public DedoMano Dedo { get; set; } = DedoMano.IndiceDerecho;
        /// <summary>
        /// Computed from Dedo on each read and not stored; changing Dedo changes this name.
        /// </summary>
        public string NombreDedo => Dedo.ObtenerDescripcion();
        public string AliasDedo { get; set; } = string.Empty;
        public string Formato { get; set; } = "ANSI_378";
        /// <summary>
        /// Empty array by default, so a template without captured bytes has length zero rather than
        /// null.
        /// </summary>
        public byte[] BytesPlantilla { get; set; } = Array.Empty<byte>();
        public bool Activo { get; set; } = true;
        /// <summary>
        /// Stored in UTC; convert before showing local time.
        /// </summary>
        public DateTime CreadoEn { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// DTO del resultado de la captura o escaneo del lector USB de dactiloscopía
    /// </summary>
    public class DtoCapturaHuella
    {
        public bool Exito { get; set; }
        /// <summary>
        /// Null when no sample was read; check Exito before using it.
        /// </summary>
        public byte[]? BytesMuestra { get; set; }
        public CalidadHuella Calidad { get; set; } = CalidadHuella.Buena;
        /// <summary>
        /// Starts at step 1; EnrolamientoCompleto, not this counter, marks the end of enrollment.
        /// </summary>
        public int PasoEnrolamiento { get; set; } = 1;
        public bool EnrolamientoCompleto { get; set; }
        public string? Error { get; set; }
        public string MensajeEstado { get; set; } = string.Empty;
    }

    /// <summary>
    /// DTO que exhibe el usuario y el dedo coincidente en la identificación biométrica
    /// </summary>
    public class DtoResultadoIdentificacionHuella
    {
        public bool Identificado { get; set; }
        public string? UsuarioId { get; set; }
        public string? Username { get; set; }
        public string? NombreUsuario { get; set; }
        public string? Rol { get; set; }
        /// <summary>
        /// Nullable because there is no matching finger when Identificado is false.
        /// </summary>
        public DedoMano? DedoCoincidente { get; set; }
        public int PuntajeSimilitud { get; set; }
        public string Mensaje { get; set; } = string.Empty;
    }

    /// <summary>
    /// DTO que describe el estado físico del hardware lector conectado a la PC
    /// </summary>
    public class DtoEstadoLectorHuella
    {
        public bool Conectado { get; set; }
        public bool DriverPresente { get; set; }
        public string Modelo { get; set; } = "DigitalPersona U.are.U";
        public string NumeroSerie { get; set; } = string.Empty;
        public EstadoHardwareLector Estado { get; set; }
        /// <summary>
        /// The default text reports no reader detected, matching Conectado defaulting to false.
        /// </summary>
        public string MensajeDetalle { get; set; } = "No se detecta lector de huellas conectado.";
    }
}
