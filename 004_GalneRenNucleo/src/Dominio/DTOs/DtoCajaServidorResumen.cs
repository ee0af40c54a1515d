/*
 * Describes one cash register returned by the server, with its link and shift state. It turns
 * those two flags into selector and badge texts and proposes the next register number from the
 * digits found in existing register names.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;

namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// DTO con toda la información de estado y disponibilidad de una caja retornada por el servidor tras iniciar sesión.
/// </summary>
public class DtoCajaServidorResumen
{
    public int Secuencial { get; set; }
    public string CajaId { get; set; } = string.Empty;
    public string SucursalId { get; set; } = string.Empty;
    public string SucursalNombre { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Prefijo { get; set; } = string.Empty;
    public bool Activo { get; set; } = true;
    
    public bool EstaVinculada { get; set; }
    public bool TieneTurnoAbierto { get; set; }
    public string? EquipoVinculadoInfo { get; set; }

    /// <summary>
    /// Picks one of three texts from the two flags. EstaVinculada false wins even when
    /// TieneTurnoAbierto is true, and a null EquipoVinculadoInfo shows as "Otra PC".
    /// </summary>
    public string DescripcionParaSelector
    {
        get
        {
            if (!EstaVinculada)
            {
                return $"{Nombre} ({Prefijo}) — [Disponible]";
            }
            if (!TieneTurnoAbierto)
            {
                return $"{Nombre} ({Prefijo}) — [En uso: {EquipoVinculadoInfo ?? "Otra PC"}]";
            }
            return $"{Nombre} ({Prefijo}) — [En uso: {EquipoVinculadoInfo ?? "Otra PC"} (Turno abierto)]";
        }
    }

    /// <summary>
    /// Takes the first run of digits in each non-blank name and keeps the largest, starting from 1.
    /// The result is that largest number plus one, but never less than the count of registers plus
    /// one. Examples: "Caja 1", "Caja 5" and "Principal" give 6; "Caja 1" and "Caja 2" give 3; null
    /// or an empty list gives 2. Digit runs too large for int fail TryParse and are skipped.
    /// </summary>
    public static int CalcularSiguienteNumeroCaja(IEnumerable<DtoCajaServidorResumen> cajas)
    {
        if (cajas == null) return 2;
        
        int maxNumero = 1;
        int contador = 0;
        
        foreach (var caja in cajas)
        {
            contador++;
            if (!string.IsNullOrWhiteSpace(caja.Nombre))
            {
                var match = Regex.Match(caja.Nombre, @"\d+");
                if (match.Success && int.TryParse(match.Value, out int num))
                {
                    if (num > maxNumero)
                    {
                        maxNumero = num;
                    }
                }
            }
        }

        if (contador > 0 && maxNumero < contador + 1)
        {
            maxNumero = contador + 1;
        }
        else
        {
            maxNumero += 1;
        }

        return maxNumero;
    }

    public string EstadoBadgeTexto
    {
        get
        {
            if (!EstaVinculada) return "Disponible";
            if (!TieneTurnoAbierto) return "En uso";
            return "Turno abierto";
        }
    }

    /// <summary>
    /// Only an unlinked register gets "exito"; a linked one gets "error" whether or not its shift
    /// is open.
    /// </summary>
    public string EstadoBadgeVariante
    {
        get
        {
            if (!EstaVinculada) return "exito";
            return "error";
        }
    }
}
