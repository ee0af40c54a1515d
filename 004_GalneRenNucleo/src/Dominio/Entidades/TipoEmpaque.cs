/*
 * Names a packaging type for a business, active by default, with a creation timestamp plus
 * modification and deletion timestamps that stay null until set.
 */
using System;

namespace GalneRen.Nucleo.Dominio.Entidades
{
    public class TipoEmpaque
    {
        public string TipoEmpaqueId { get; set; } = string.Empty;
        public string NegocioId { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public bool Activo { get; set; } = true;
        public DateTime CreadoEn { get; set; } = DateTime.UtcNow;
        public DateTime? ModificadoEn { get; set; }
        public DateTime? EliminadoEn { get; set; }
    }
}
