using System;

namespace GalneRen.Nucleo.Dominio.Entidades
{
    // ══════════════════════════════════════════════════════════════════
    // ENTIDAD: ConfigAtajoTeclado
    // ══════════════════════════════════════════════════════════════════
    // Configuración de atajos de teclado del Punto de Venta GalneRen.
    public class ConfigAtajoTeclado
    {
        /// <summary>ID único del atajo (ej: "pos_cobrar", "pos_abrir_cajon").</summary>
        public string AtatoId { get; set; } = string.Empty;

        /// <summary>Negocio al que pertenece esta configuración.</summary>
        public string NegocioId { get; set; } = string.Empty;

        /// <summary>Clave de la acción (ej: "cobrar", "buscar", "articulo_comun").</summary>
        public string ClaveAccion { get; set; } = string.Empty;

        /// <summary>Nombre de visualización de la acción (ej: "Cobrar Ticket", "Abrir Cajón").</summary>
        public string NombreAccion { get; set; } = string.Empty;

        /// <summary>Tecla o combinación de teclas asignada (ej: "F5", "Alt + C"). Vacío si está desactivado.</summary>
        public string Tecla { get; set; } = string.Empty;

        /// <summary>Contexto donde aplica (ej: "pos_principal", "modal_cobro").</summary>
        public string Contexto { get; set; } = "pos_principal";

        /// <summary>Si el atajo está activo.</summary>
        public bool Activo { get; set; } = true;

        /// <summary>Indica si es un atajo de sistema (no se puede eliminar).</summary>
        public bool EsSistema { get; set; }

        /// <summary>Descripción de lo que hace la acción.</summary>
        public string Descripcion { get; set; }

        /// <summary>Orden de visualización en la UI.</summary>
        public int Orden { get; set; }

        /// <summary>Fecha de creación.</summary>
        public DateTime? CreadoEn { get; set; }

        /// <summary>Fecha de última modificación.</summary>
        public DateTime? ModificadoEn { get; set; }
    }
}
