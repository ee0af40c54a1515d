/*
 * Immutable records for the clients and credit module: a read summary of a client, an input for
 * creating or updating one, and an input for recording a payment against a client. The summary
 * computes available credit and a status label from LimiteCredito and SaldoActual each time they
 * are read. Neither value is stored. The save record carries no balance field.
 */
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Dominio.DTOs;

//
//  DtosClientes.cs — DTOs del módulo de Clientes y Créditos
//

public record DtoClienteResumen
{
    public string ClienteId { get; init; } = string.Empty;
    public string Nombre { get; init; } = string.Empty;
    public string? Telefono { get; init; }
    public string? Email { get; init; }
    public string? Rfc { get; init; }
    public string? Direccion { get; init; }

    // Fiscales
    public string? RazonSocial { get; init; }
    public string? CodigoPostal { get; init; }   // C.P. fiscal del cliente
    public string? RegimenFiscal { get; init; }   // "601", "605", "612", etc.
    public string UsoCfdi { get; init; } = "G03";

    // Crédito
    public decimal LimiteCredito { get; init; }
    public int DiasCredito { get; init; } = 30;
    public decimal SaldoActual { get; init; }
    /// <summary>
    /// Clamped at zero so an overdrawn client never shows negative room. For example, a limit of
    /// 5000 and a balance of 6200 gives 0, not -1200.
    /// </summary>
    public decimal CreditoDisponible => Math.Max(0, LimiteCredito - SaldoActual);
    public string? ListaPrecioId { get; init; }
    public bool Activo { get; init; } = true;

    /// <summary>
    /// The checks run in order. A balance of zero or less reads "Al Corriente" first. With a limit
    /// of 0 and a balance of 100, the second check fails because it requires a positive limit, so
    /// the label is "Con Saldo Pendiente".
    /// </summary>
    public string EstadoCredito =>
        SaldoActual <= 0 ? "Al Corriente" :
        SaldoActual >= LimiteCredito && LimiteCredito > 0 ? "Límite Agotado" :
        "Con Saldo Pendiente";
}

public record DtoGuardarCliente
{
    public string? ClienteId { get; init; }   // null = Nuevo registro
    public string Nombre { get; init; } = string.Empty;
    public string? Telefono { get; init; }
    public string? Email { get; init; }
    public string? Rfc { get; init; }
    public string? Direccion { get; init; }

    // Fiscales
    public string? RazonSocial { get; init; }
    public string? CodigoPostal { get; init; }
    public string? RegimenFiscal { get; init; }
    public string UsoCfdi { get; init; } = "G03";

    public decimal LimiteCredito { get; init; } = 0;
    public int DiasCredito { get; init; } = 30;
    public string? ListaPrecioId { get; init; }
}

public record DtoRegistrarAbono
{
    public string ClienteId { get; init; } = string.Empty;
    public decimal Monto { get; init; }
    public FormaPago FormaPago { get; init; }
    public string? Referencia { get; init; }
    public string? Nota { get; init; }
    public string? CajaId { get; init; }   // identifica la caja que cobra
    public string? SucursalId { get; init; }
    public string? UsuarioId { get; init; }    // usuario que cobra (para que el movimiento de caja aparezca en su turno)
}
