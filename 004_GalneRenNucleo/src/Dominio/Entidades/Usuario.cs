/*
 * Holds a user account of a business: login name, credential hashes, role text, active flag and
 * the branches it can reach. ObtenerRolEnum turns the role text into RolUsuario, and Estado is
 * derived from Activo on each read.
 */
using GalneRen.Nucleo.Dominio.Enumeraciones;
using System;
using System.Collections.Generic;

namespace GalneRen.Nucleo.Dominio.Entidades
{
    public class Usuario
    {
        public string UsuarioId { get; set; } = string.Empty;
        public string NegocioId { get; set; } = string.Empty;
        public string? SucursalId { get; set; }

        public string Nombre { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public string PasswordHash { get; set; } = string.Empty;
        public string? PinHash { get; set; }
        public string Rol { get; set; } = "cajero";
        public string? RolId { get; set; }

        public bool Activo { get; set; } = true;
        public string Estado => Activo ? "Activo" : "Inactivo";
        public DateTime CreadoEn { get; set; } = DateTime.UtcNow;
        public DateTime? ModificadoEn { get; set; }
        public DateTime? EliminadoEn { get; set; }
        /// <summary>
        /// Matching is exact and case-sensitive, so "Admin" or any unknown text maps to Cajero, the
        /// same result as "cajero".
        /// </summary>
        public RolUsuario ObtenerRolEnum() => Rol switch
        {
            "superadmin" => RolUsuario.Superadmin,
            "admin" => RolUsuario.Admin,
            "cajero" => RolUsuario.Cajero,
            "inventarista" => RolUsuario.Inventarista,
            _ => RolUsuario.Cajero
        };

        public string SucursalNombre { get; set; } = "Todas (Acceso Global)";
        /// <summary>
        /// Starts as an empty list rather than null.
        /// </summary>
        public List<string> SucursalesIds { get; set; } = new List<string>();
    }
}
