/*
 * Declares the asynchronous data contract for electronic services in three groups: provider
 * configuration per business and branch, the catalog of service products, and transactions and
 * deposits. The configuration lookup and the single-transaction lookup return nullable results, so
 * callers must handle a missing record. Catalog queries can also be narrowed by service type and
 * operator, and both filters are null by default.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Contratos
{
    public interface IRepositorioServiciosElectronicos
    {
        // ==========================================
        // 1. Configuración del Proveedor
        // ==========================================
        Task<ConfiguracionServiciosElectronicos?> ObtenerConfiguracionAsync(string negocioId, string sucursalId);
        Task GuardarConfiguracionAsync(ConfiguracionServiciosElectronicos config);

        // ==========================================
        // 2. Catálogo de Servicios (Telcel, Amazon...)
        // ==========================================
        Task<IReadOnlyList<ServicioCatalogoProducto>> ObtenerCatalogoAsync(string negocioId, TipoServicioElectronico? tipo = null, string? operador = null);
        Task GuardarProductosCatalogoAsync(string negocioId, IEnumerable<ServicioCatalogoProducto> productos);
        Task CambiarEstadoProductoAsync(string productoId, bool activo);

        // ==========================================
        // 3. Transacciones y Depósitos
        // ==========================================
        Task<ServicioTransaccion> RegistrarTransaccionAsync(ServicioTransaccion transaccion);
        /// <summary>
        /// Registration returns a ServicioTransaccion, while this update returns nothing and
        /// receives the whole entity.
        /// </summary>
        Task ActualizarTransaccionAsync(ServicioTransaccion transaccion);
        Task<ServicioTransaccion?> ObtenerTransaccionPorIdAsync(string transaccionId);
        Task<IReadOnlyList<ServicioTransaccion>> ObtenerHistorialAsync(string negocioId, FiltroHistorialServicios filtro);

        Task<ServicioDeposito> RegistrarDepositoAsync(ServicioDeposito deposito);
        Task<IReadOnlyList<ServicioDeposito>> ObtenerDepositosAsync(string negocioId, int limite);
        /// <summary>
        /// Deposits are updated by id with a string estado and an optional provider folio and
        /// message, rather than by passing the entity as transactions are.
        /// </summary>
        Task ActualizarEstadoDepositoAsync(string depositoId, string estado, string? folioProveedor, string? mensaje);
    }
}
