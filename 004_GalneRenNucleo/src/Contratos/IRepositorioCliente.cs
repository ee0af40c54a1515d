using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;

namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Client balances are kept in cents; credit sales raise the balance and payments lower it.
/// </summary>
public interface IRepositorioCliente
{
    /// <summary>Lista clientes con filtro opcional de búsqueda. soloConSaldo filtra por saldo>0.</summary>
    Task<IEnumerable<DtoClienteResumen>> ListarClientesAsync(string negocioId, string? filtro = null, bool soloConSaldo = false);

    /// <summary>Obtiene un cliente completo por su ID.</summary>
    Task<Cliente?> ObtenerClientePorIdAsync(string clienteId);

    /// <summary>Guarda un cliente nuevo o actualiza uno existente. Retorna el Id.</summary>
    Task<string> GuardarClienteAsync(Cliente cliente);

    /// <summary>Eliminar (desactivar) cliente. No borra historial.</summary>
    Task EliminarClienteAsync(string clienteId);

    /// <summary>Registra un abono de cliente y actualiza su saldo de forma atómica.</summary>
    Task<string> RegistrarAbonoAsync(AbonoCliente abono);

    /// <summary>Actualiza solo el saldo de un cliente (llamado internamente al confirmar venta a crédito).</summary>
    Task ActualizarSaldoClienteAsync(string clienteId, int deltaCentavos);

    /// <summary>Lista los abonos de un cliente ordenados por fecha descendente.</summary>
    Task<IEnumerable<AbonoCliente>> ListarAbonosPorClienteAsync(string clienteId, int limite = 50);

    /// <summary>Verifica si existe un cliente con ese nombre en el negocio.</summary>
    Task<bool> ExisteNombreAsync(string nombre, string negocioId, string? clienteIdExcluir = null);

    /// <summary>Verifica si existe un cliente con ese RFC en el negocio.</summary>
    Task<bool> ExisteRfcAsync(string rfc, string negocioId, string? clienteIdExcluir = null);

    /// <summary>Verifica si existe un cliente con ese teléfono en el negocio.</summary>
    Task<bool> ExisteTelefonoAsync(string telefono, string negocioId, string? clienteIdExcluir = null);

    /// <summary>
    /// Portfolio summary over the business's receivable balances.
    /// </summary>
    Task<DtoResumenCartera> ObtenerResumenCarteraAsync(string negocioId);
}
