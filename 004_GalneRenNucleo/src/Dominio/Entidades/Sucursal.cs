/*
 * Describes a branch of a business, with its prefix, contact data and default price list. Estado
 * and EsBodega are computed on each read rather than stored: Estado mirrors Activo, and EsBodega
 * is true only when TotalCajas is exactly zero.
 */
using System;

namespace GalneRen.Nucleo.Dominio.Entidades
{
    public class Sucursal
    {
        public string SucursalId { get; set; } = string.Empty;
        public string NegocioId { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        /// <summary>
        /// Every new branch starts with the same "S01" prefix until the caller assigns another.
        /// </summary>
        public string Prefijo { get; set; } = "S01";
        public string? Direccion { get; set; }
        public string? Telefono { get; set; }
        public bool EsPrincipal { get; set; } = false;
        public string Estado => Activo ? "Activo" : "Inactivo";

        public int TotalCajas { get; set; }
        public bool EsBodega => TotalCajas == 0; // 🔥 La sucursal es una bodega si no cuenta con cajas físicas designadas
        public string? ListaPrecioDefaultId { get; set; }
        public bool Activo { get; set; } = true;
        public DateTime CreadoEn { get; set; } = DateTime.UtcNow;
        public DateTime? ModificadoEn { get; set; }
        public DateTime? EliminadoEn { get; set; }
    }
}
