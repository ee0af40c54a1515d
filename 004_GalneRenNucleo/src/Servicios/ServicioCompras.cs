using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Utilidades;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Contratos;

namespace GalneRen.Nucleo.Servicios;

/// <summary>
/// Registrar compra: gobierna el ingreso de mercancía al inventario.
/// 
/// Flujo:
/// 1. Validar el DTO de compra.
/// 2. Generar folio de compra FC-XXXXXX vía IServicioFolio.
/// 3. Construir OrdenCompra (tipo Compra, estado Recibida).
/// 4. Crear OrdenInventario tipo "Entrada" con el folio de compra.
/// 5. Registrar MovimientosInventario por cada línea.
/// 6. Cambiar estado de la compra a Recibida.
/// 7. El trigger SQL (trg_inv_stock_entrada) actualiza InventarioStock automáticamente.
/// 
/// Los productos pueden ser nuevos (sin fila en InventarioStock) — el trigger hace UPSERT.
/// </summary>
// GESTIÓN UNIFICADA: ServicioCompras administra ÚNICAMENTE la Orden de Compra, el estado del ciclo de vida del
// pedido y la recepción básica de mercancía. Para cualquier transacción de financiamiento, registro de pagos,
// abonos a deudas o afectaciones a facturas CXP, DEBES utilizar ServicioCuentasPorPagar.
public partial class ServicioCompras : IServicioCompras
{
    private readonly IRepositorioCompras _repositorioCompras;
    private readonly IRepositorioInventario _repositorioInventario;
    private readonly IRepositorioCatalogo _repositorioCatalogo;
    private readonly IAppSesion _appSesion;
    private readonly IRepositorioNegocio? _repositorioNegocio;
    private readonly IRepositorioProveedor? _repositorioProveedor;
    private readonly IServicioFolio? _servicioFolio;
    private readonly IServicioNotificacionCambios? _notificador;
    private readonly IRepositorioListasPrecio? _repositorioListasPrecio;
    private readonly IRepositorioPreferencias? _repositorioPreferencias;

    public ServicioCompras(
        IRepositorioCompras repositorioCompras,
        IRepositorioInventario repositorioInventario,
        IRepositorioCatalogo repositorioCatalogo,
        IAppSesion appSesion,
        IRepositorioNegocio? repositorioNegocio = null,
        IRepositorioProveedor? repositorioProveedor = null,
        IServicioFolio? servicioFolio = null,
        IServicioNotificacionCambios? notificador = null,
        IRepositorioListasPrecio? repositorioListasPrecio = null,
        IRepositorioPreferencias? repositorioPreferencias = null)
    {
        _repositorioCompras = repositorioCompras;
        _repositorioInventario = repositorioInventario;
        _repositorioCatalogo = repositorioCatalogo;
        _appSesion = appSesion;
        _repositorioNegocio = repositorioNegocio;
        _repositorioProveedor = repositorioProveedor;
        _servicioFolio = servicioFolio;
        _notificador = notificador;
        _repositorioListasPrecio = repositorioListasPrecio;
        _repositorioPreferencias = repositorioPreferencias;
    }

    /// <summary>
    /// [LEGADO v2.2] Crea una orden de compra en estado 'Pedido'.
    /// No se utiliza en el flujo actual. Preservado como interfaz pública.
    /// </summary>
    public async Task<ResultadoOperacion<string>> CrearPedidoAsync(DtoRegistrarCompra dto)
    {
        try
        {
            var (negocioId, sucursalId) = await ResolverContextoOperativoAsync();
            var rFolio = await GenerarSiguienteFolioAsync();
            if (!rFolio.EsExitoso)
            {
                return ResultadoOperacion<string>.Falla("No se pudo generar el folio de compra.", rFolio.CodigoError ?? CodigosError.ErrorInterno);
            }

            var dtoModificado = new DtoRegistrarCompra
            {
                OrdenId = dto.OrdenId,
                ProveedorId = dto.ProveedorId,
                Folio = dto.Folio,
                Partidas = dto.Partidas,
                Notas = dto.Notas,
                ActualizarCostoProducto = dto.ActualizarCostoProducto,
                SucursalIdDestino = dto.SucursalIdDestino,
                SucursalIdsActualizarPrecios = dto.SucursalIdsActualizarPrecios
            };

            var rComp = await RegistrarOrdenCompraAsync(dtoModificado, comoBorrador: true);
            return rComp.EsExitoso
                ? ResultadoOperacion<string>.Exito(rComp.Datos!)
                : ResultadoOperacion<string>.Falla(rComp.Mensaje, rComp.CodigoError ?? CodigosError.ErrorInterno);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<string>.Falla(ex.Message, CodigosError.ErrorInterno, detalleTecnico: ex.ToString());
        }
    }
}
