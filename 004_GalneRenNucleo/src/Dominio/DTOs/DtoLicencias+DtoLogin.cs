using System;
using System.Collections.Generic;
using System.Linq;

namespace GalneRen.Nucleo.Dominio.DTOs
{
    /// <summary>
    /// Representa una licencia de caja para activar el punto de venta en un negocio
    /// específico. La firma digital garantiza que la licencia no fue fabricada manualmente.
    ///
    /// El orden de los campos en <see cref="ObtenerCadenaCanonica"/> importa y debe seguirse
    /// al pie de la letra al firmar.
    /// </summary>
    public record DtoLicenciaCaja
    {
        public string LicenciaId { get; init; } = string.Empty;
        public string NegocioId { get; init; } = string.Empty;
        public string NombreNegocio { get; init; } = string.Empty;
        /// <summary>
        /// Hardware ID de la máquina autorizada.
        /// </summary>
        public string HardwareId { get; init; } = string.Empty;
        public int NumeroCaja { get; init; } = 1;

        /// <summary>
        /// Plan de la licencia. Default "Profesional".
        /// </summary>
        public string Plan { get; init; } = "Profesional";

        /// <summary>Número máximo de sucursales permitido. Default 1.</summary>
        public int MaxSucursales { get; init; } = 1;

        /// <summary>Número máximo de cajas simultáneas que la licencia habilita.</summary>
        public int MaxCajas { get; init; } = 1;

        /// <summary>Número máximo de usuarios activos simultáneos.</summary>
        public int MaxUsuarios { get; init; } = 5;

        /// <summary>
        /// Defaults to the moment of construction. A licence rebuilt for verification must set the
        /// issued value, or the canonical string changes.
        /// </summary>
        public DateTime FechaEmisionUtc { get; init; } = DateTime.UtcNow;

        /// <summary>
        /// Fecha UTC en la que la licencia deja de ser válida para operar el POS. <c>null</c>
        /// significa vigencia indefinida.
        /// </summary>
        public DateTime? FechaVencimientoUtc { get; init; }
        /// <summary>
        /// Written into the signed string as "True" or "False". It is independent of
        /// FechaVencimientoUtc, which writes "PERPETUA" when null.
        /// </summary>
        public bool EsPerpetua { get; init; } = true;

        /// <summary>
        /// Fecha UTC en la que termina el periodo de soporte y actualizaciones incluido en
        /// la licencia.
        /// </summary>
        public DateTime? SoporteHastaUtc { get; init; }

        /// <summary>
        /// Addons activos en la licencia.
        /// </summary>
        public List<string> Addons { get; init; } = [];
        /// <summary>
        /// This is not part of the canonical string, since it holds the signature over that string.
        /// </summary>
        public string FirmaDigital { get; init; } = string.Empty;

        /// <summary>
        /// Cadena canónica para firmar o verificar la licencia. Agrega la fecha de soporte
        /// al final cuando existe. Para licencias antiguas usar
        /// <see cref="ObtenerCadenaCanonicaLegacy"/> para validar.
        /// </summary>
        public string ObtenerCadenaCanonica()
        {
            // Addons are sorted case-insensitively, so the signature is the same whatever order
            // the list was built in. A null list joins to an empty field.
            var addonsOrdenados = string.Join(",", (Addons ?? []).OrderBy(a => a, StringComparer.OrdinalIgnoreCase));

            // Forma concatenada con '|' separador; el soporte va al final si existe.
            var cadena = $"{LicenciaId}|{NegocioId}|{NombreNegocio}|{HardwareId}|{NumeroCaja}|{Plan}|{MaxSucursales}|{MaxCajas}|{MaxUsuarios}|{FechaEmisionUtc:yyyy-MM-ddTHH:mm:ssZ}|{FechaVencimientoUtc?.ToString("yyyy-MM-ddTHH:mm:ssZ") ?? "PERPETUA"}|{EsPerpetua}|{addonsOrdenados}";
            // The support date is appended only when set. Without it the string equals the legacy
            // form, so licences without support verify either way.
            return SoporteHastaUtc.HasValue ? $"{cadena}|{SoporteHastaUtc.Value:yyyy-MM-ddTHH:mm:ssZ}" : cadena;
        }

        /// <summary>
        /// Esquema legacy. Solo para validar licencias antiguas que no contemplan
        /// el soporte. No usar para emitir nuevas.
        /// </summary>
        public string ObtenerCadenaCanonicaLegacy()
        {
            var addonsOrdenados = string.Join(",", (Addons ?? []).OrderBy(a => a, StringComparer.OrdinalIgnoreCase));
            // This must stay identical to the first thirteen fields of ObtenerCadenaCanonica, so
            // licences signed before support dates existed still verify.
            return $"{LicenciaId}|{NegocioId}|{NombreNegocio}|{HardwareId}|{NumeroCaja}|{Plan}|{MaxSucursales}|{MaxCajas}|{MaxUsuarios}|{FechaEmisionUtc:yyyy-MM-ddTHH:mm:ssZ}|{FechaVencimientoUtc?.ToString("yyyy-MM-ddTHH:mm:ssZ") ?? "PERPETUA"}|{EsPerpetua}|{addonsOrdenados}";
        }
    }

    /// <summary>
    /// Credenciales de un usuario para autenticación en el modal de login.
    /// </summary>
    public record DtoLogin
    {
        public string Username { get; init; } = string.Empty;
        /// <summary>Contraseña en texto plano.</summary>
        public string Password { get; init; } = string.Empty;
        /// <summary>PIN para turnos de caja.</summary>
        public string Pin { get; init; } = string.Empty;
        /// <summary>Identificador de la caja que inicia la sesión.</summary>
        public string CajaId { get; init; } = string.Empty;
    }
}
