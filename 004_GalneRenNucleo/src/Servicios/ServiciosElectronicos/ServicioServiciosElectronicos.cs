/*
 * Runs electronic-service operations (balance, catalog, transactions, deposits, receipts) for the
 * business and branch in the current session, and wraps each outcome in a ResultadoOperacion
 * instead of letting exceptions escape. Most operations first load the active configuration
 * through ObtenerConfiguracionActivaAsync, ask the factory for the provider named in that
 * configuration, and call the provider with the configuration. Local reads (catalog, history,
 * deposit list) go only to the repository. Transactions are written locally as Pendiente before
 * the provider is called, and are updated afterwards. ConsultarEstatusTransaccionAsync can later
 * promote such records to Exitosa.
 */
using Microsoft.Extensions.Logging;
using GalneRen.Nucleo.Utilidades;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Servicios.ServiciosElectronicos;

/// <summary>
/// Servicio de negocio para Saldo Móvil y Servicios Electrónicos.
/// Orquesta: configuración del proveedor activo → factory → proveedor → transacción.
/// Registra cada operación para auditoría.
/// </summary>
public class ServicioServiciosElectronicos : IServicioServiciosElectronicos
{
    private readonly IRepositorioServiciosElectronicos _repositorio;
    private readonly FabricaProveedoresServicios _fabricaProveedores;
    private readonly IAppSesion _sesion;
    /// <summary>
    /// Optional; when absent, transactions are recorded with the "Sin turno" shift instead of the
    /// cash register's active shift.
    /// </summary>
    private readonly IServicioCaja? _servicioCaja;
    /// <summary>
    /// Optional; every log call goes through ?. so a null logger simply skips logging.
    /// </summary>
    private readonly ILogger<ServicioServiciosElectronicos>? _logger;

    public ServicioServiciosElectronicos(
        IRepositorioServiciosElectronicos repositorio,
        FabricaProveedoresServicios fabricaProveedores,
        IAppSesion sesion,
        IServicioCaja? servicioCaja = null,
        ILogger<ServicioServiciosElectronicos>? logger = null)
    {
        _repositorio = repositorio;
        _fabricaProveedores = fabricaProveedores;
        _sesion = sesion;
        _servicioCaja = servicioCaja;
        _logger = logger;
    }

    // ─────────────────────────────────────────────
    // Saldo
    // ─────────────────────────────────────────────

    /// <inheritdoc />
    public async Task<ResultadoOperacion<decimal>> ConsultarSaldoAsync()
    {
        try
        {
            // The provider's own result is returned unchanged; only exceptions from configuration
            // loading, the factory or the provider become the generic failure below.
            var config = await ObtenerConfiguracionActivaAsync();
            var proveedor = _fabricaProveedores.ObtenerProveedor(config.Proveedor);
            return await proveedor.ConsultarSaldoAsync(config);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, Strings.ErrSE_ConsultarSaldo);
            return ResultadoOperacion<decimal>.Falla(Strings.ErrSE_ConsultarSaldoUsuario, Strings.ErrMongoTimeout);
        }
    }

    // ─────────────────────────────────────────────
    // Catálogo
    // ─────────────────────────────────────────────

    /// <inheritdoc />
    public async Task<ResultadoOperacion<IReadOnlyList<ServicioCatalogoProducto>>> ObtenerCatalogoAsync(
        TipoServicioElectronico? tipo = null,
        string? operador = null)
    {
        try
        {
            var negocioId = _sesion.NegocioId;
            // Reads only the locally stored catalog; the provider is not contacted, so results
            // reflect the last SincronizarCatalogoAsync. Null tipo or operador are passed through
            // to the repository as-is.
            var productos = await _repositorio.ObtenerCatalogoAsync(negocioId, tipo, operador);
            return ResultadoOperacion<IReadOnlyList<ServicioCatalogoProducto>>.Exito(productos);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, Strings.ErrSE_ObtenerCatalogo);
            return ResultadoOperacion<IReadOnlyList<ServicioCatalogoProducto>>.Falla(Strings.ErrSE_ObtenerCatalogoUsuario, Strings.ErrMongoTimeout);
        }
    }

    /// <inheritdoc />
    public async Task<ResultadoOperacion<int>> SincronizarCatalogoAsync()
    {
        try
        {
            var config = await ObtenerConfiguracionActivaAsync();
            var proveedor = _fabricaProveedores.ObtenerProveedor(config.Proveedor);
            // The remote catalog is fetched first and nothing is written unless it succeeds with
            // at least one product.
            var resultado = await proveedor.ObtenerCatalogoRemotoAsync(config);

            // An empty product list is treated as a failure, the same as a provider error. The
            // provider's message is preferred, with the generic "no products" text used only when
            // that message is null.
            if (!resultado.EsExitoso || resultado.Datos == null || resultado.Datos.Count == 0)
                return ResultadoOperacion<int>.Falla(
                    resultado.Mensaje ?? Strings.ErrSE_CatalogoSinProductos,
                    Strings.ErrMongoTimeout);

            // Products are saved under the session's business, not the configuration's, and the
            // count returned is the number of products sent to the repository, e.g. 42 remote
            // products yield Exito(42).
            await _repositorio.GuardarProductosCatalogoAsync(_sesion.NegocioId, resultado.Datos);
            return ResultadoOperacion<int>.Exito(resultado.Datos.Count,
                string.Format(Strings.Cfg_SyncCatalogoOk, resultado.Datos.Count));
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, Strings.ErrSE_SincronizarCatalogo);
            return ResultadoOperacion<int>.Falla(Strings.ErrSE_SincronizarCatalogoUsuario, Strings.ErrMongoTimeout);
        }
    }

    // ─────────────────────────────────────────────
    // Transacciones
    // ─────────────────────────────────────────────

    /// <inheritdoc />
    public async Task<ResultadoOperacion<DtoResultadoTransaccionServicio>> EjecutarTransaccionAsync(
        DtoSolicitudTransaccionServicio solicitud)
    {
        try
        {
            // Validation runs before any configuration or provider call, so a blank reference or a
            // non-positive amount never creates a transaction record.
            if (string.IsNullOrWhiteSpace(solicitud.ReferenciaDestino))
                return ResultadoOperacion<DtoResultadoTransaccionServicio>.Falla(
                    Strings.ErrSE_ReferenciaVacia, Strings.ErrCampoObligatorio);

            // Zero and negative amounts are both rejected; the store commission is not validated
            // and is added as given.
            if (solicitud.MontoPesos <= 0m)
                return ResultadoOperacion<DtoResultadoTransaccionServicio>.Falla(
                    Strings.ErrSE_MontoInvalido, Strings.ErrCampoObligatorio);

            var config = await ObtenerConfiguracionActivaAsync();
            var proveedor = _fabricaProveedores.ObtenerProveedor(config.Proveedor);

            // ── 1. Crear registro local antes de llamar al proveedor ──────────
            var transaccionId = Guid.NewGuid().ToString(Strings.Guid_FormatoN);
            // Local folio is the prefix, the UTC time to the second as 14 digits, a hyphen, and a
            // number from Random.Next(100, 999), which returns 100 through 998 because the upper
            // bound is exclusive.
            var folioInterno = $"{ManejadorMonedaGalneRen.FolioServiciosElectronicos_PrefijoInterno}{DateTime.UtcNow:yyyyMMddHHmmss}-{new Random().Next(100, 999)}";
            var montoCentavos = ManejadorMonedaGalneRen.APrecioCentavos(solicitud.MontoPesos);
            var comisionCentavos = ManejadorMonedaGalneRen.APrecioCentavos(solicitud.ComisionTiendaPesos);
            // Amounts are kept in integer cents; for example, an amount of 10000 cents plus a
            // commission of 1200 gives TotalCobradoCentavos 11200.
            var totalCentavos = montoCentavos + comisionCentavos;

            // Fallback shift label, kept when there is no cash service, the lookup fails, or the
            // active shift has a blank id.
            var turnoId = "Sin turno";
            if (_servicioCaja != null)
            {
                var resTurno = await _servicioCaja.ObtenerTurnoActivoAsync(_sesion.CajaId);
                if (resTurno.EsExitoso && resTurno.Datos != null && !string.IsNullOrWhiteSpace(resTurno.Datos.TurnoId))
                    turnoId = resTurno.Datos.TurnoId;
            }

            // Blank session ids for branch, register and user are replaced by
            // Strings.SincronizacionValor so the record never stores an empty value; a blank
            // payment method falls back to cash.
            var transaccion = new ServicioTransaccion
            {
                TransaccionId = transaccionId,
                SucursalId = string.IsNullOrWhiteSpace(_sesion.SucursalId) ? Strings.SincronizacionValor : _sesion.SucursalId,
                CajaId = string.IsNullOrWhiteSpace(_sesion.CajaId) ? Strings.SincronizacionValor : _sesion.CajaId,
                TurnoId = turnoId,
                UsuarioId = string.IsNullOrWhiteSpace(_sesion.UsuarioId) ? Strings.SincronizacionValor : _sesion.UsuarioId,
                TipoServicio = solicitud.TipoServicio,
                Operador = solicitud.Operador,
                SkuProveedor = solicitud.SkuProveedor,
                DescripcionProducto = solicitud.DescripcionProducto,
                ReferenciaDestino = solicitud.ReferenciaDestino.Trim(),
                MontoCentavos = montoCentavos,
                ComisionTiendaCentavos = comisionCentavos,
                TotalCobradoCentavos = totalCentavos,
                FormaPago = string.IsNullOrWhiteSpace(solicitud.FormaPago) ? Strings.VentaFormaPagoEfectivo : solicitud.FormaPago,
                ReferenciaPago = solicitud.ReferenciaPago,
                Proveedor = proveedor.ProveedorClave,
                FolioInterno = folioInterno,
                Estado = EstadoTransaccionServicio.Pendiente,
                CreadoEn = DateTime.UtcNow
            };

            // The record is persisted as Pendiente before contacting the provider. If the provider
            // call throws, control jumps to the outer catch and this record stays Pendiente.
            await _repositorio.RegistrarTransaccionAsync(transaccion);

            // ── 2. Ejecutar en el proveedor ──────────────────────────────────
            var resultado = await proveedor.RealizarTransaccionAsync(config, transaccion);
            // May be null even when the provider call returns, so every use below null-checks it.
            var dtoResultado = resultado.Datos;

            // ── 3. Actualizar registro con el resultado ──────────────────────
            if (resultado.EsExitoso && dtoResultado != null && dtoResultado.Exito)
            {
                // Success requires all three: the operation result succeeded, data is present, and
                // the provider's own Exito flag is true.
                transaccion.Estado = EstadoTransaccionServicio.Exitosa;
                transaccion.FolioProveedor = dtoResultado.FolioProveedor;
                transaccion.AutorizacionProveedor = dtoResultado.AutorizacionProveedor;
                // The balance after the charge is optional and stays null when the provider does
                // not report it.
                transaccion.SaldoPosteriorCentavos = dtoResultado.SaldoPosteriorPesos.HasValue
                    ? ManejadorMonedaGalneRen.APrecioCentavos(dtoResultado.SaldoPosteriorPesos.Value)
                    : null;
                // A missing provider response code is replaced with the standard success code so
                // successful records always carry one.
                transaccion.CodigoRespuesta = dtoResultado.CodigoRespuesta ?? Strings.ProveedorCodigoExitoso;
                transaccion.MensajeProveedor = dtoResultado.Mensaje;

                try
                {
                    await _repositorio.ActualizarTransaccionAsync(transaccion);
                }
                catch (Exception exActualizar)
                {
                    // The provider already completed the charge; the Pendiente record can be
                    // resolved later through ConsultarEstatusTransaccionAsync.
                    _logger?.LogError(exActualizar, Strings.ErrSE_EjecutarTransaccion);
                }
                // The provider's DTO is returned as received, not rebuilt from the stored record.
                return ResultadoOperacion<DtoResultadoTransaccionServicio>.Exito(dtoResultado, Strings.Exito_TransaccionServicioRealizada);
            }
            else
            {
                // Any other outcome, including a successful call whose data says Exito = false, is
                // recorded as Fallida.
                transaccion.Estado = EstadoTransaccionServicio.Fallida;
                // Code and message fall back from the provider data to the operation message and
                // finally to Strings.Error, so neither field is left null.
                transaccion.CodigoRespuesta = dtoResultado?.CodigoRespuesta ?? Strings.Error;
                transaccion.MensajeProveedor = dtoResultado?.Mensaje ?? resultado.Mensaje ?? Strings.Error;
                // Unlike the success branch, a repository failure here is not caught locally and
                // ends in the outer catch as a Falla.
                await _repositorio.ActualizarTransaccionAsync(transaccion);

                // A provider rejection is returned as Exito carrying a DTO with Exito = false.
                // Callers must check the DTO's flag, not only EsExitoso, to tell a declined
                // transaction from an approved one.
                return ResultadoOperacion<DtoResultadoTransaccionServicio>.Exito(
                    new DtoResultadoTransaccionServicio
                    {
                        Exito = false,
                        TransaccionId = transaccion.TransaccionId,
                        FolioInterno = transaccion.FolioInterno,
                        CodigoRespuesta = transaccion.CodigoRespuesta,
                        Mensaje = transaccion.MensajeProveedor
                    },
                    Strings.Error);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, Strings.ErrSE_EjecutarTransaccion);
            // The user-facing message comes from TraductorErrores based on the exception, with
            // ErrServicioFallidoUsuario as the default text.
            return ResultadoOperacion<DtoResultadoTransaccionServicio>.Falla(TraductorErrores.TraducirMensajeAmigable(ex, Strings.ErrServicioFallidoUsuario), Strings.ErrMongoTimeout);
        }
    }

    /// <inheritdoc />
    public async Task<ResultadoOperacion<DtoResultadoTransaccionServicio>> ConsultarEstatusTransaccionAsync(string transaccionId)
    {
        try
        {
            // The local record is required; an unknown id fails before configuration or provider
            // are touched.
            var registro = await _repositorio.ObtenerTransaccionPorIdAsync(transaccionId);
            if (registro == null)
                return ResultadoOperacion<DtoResultadoTransaccionServicio>.Falla(Strings.ErrSE_TransaccionNoEncontrada, Strings.OpNoValida);

            // The provider is the one currently configured, not necessarily the one stored in the
            // record's Proveedor field.
            var config = await ObtenerConfiguracionActivaAsync();
            var proveedor = _fabricaProveedores.ObtenerProveedor(config.Proveedor);
            var resultado = await proveedor.ConsultarEstatusAsync(config, registro);

            // Only promotes a record to Exitosa. A provider reply that reports failure leaves the
            // local state unchanged, and records already Exitosa are not rewritten.
            if (resultado.EsExitoso && resultado.Datos != null &&
                resultado.Datos.Exito && registro.Estado != EstadoTransaccionServicio.Exitosa)
            {
                registro.Estado = EstadoTransaccionServicio.Exitosa;
                // Authorization and code keep their previous values when the provider omits them,
                // but the message is overwritten even with null.
                registro.AutorizacionProveedor = resultado.Datos.AutorizacionProveedor ?? registro.AutorizacionProveedor;
                registro.CodigoRespuesta = resultado.Datos.CodigoRespuesta ?? registro.CodigoRespuesta;
                registro.MensajeProveedor = resultado.Datos.Mensaje;
                await _repositorio.ActualizarTransaccionAsync(registro);
            }

            // The provider's result is returned as-is, whether or not the local record was
            // updated.
            return resultado;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, Strings.ErrSE_ConsultarEstatusTransaccion, transaccionId);
            return ResultadoOperacion<DtoResultadoTransaccionServicio>.Falla(Strings.ErrSE_ConsultarEstatusTransaccionUsuario, Strings.ErrMongoTimeout);
        }
    }

    /// <inheritdoc />
    public async Task<ResultadoOperacion<IReadOnlyList<ServicioTransaccion>>> ObtenerHistorialAsync(
        FiltroHistorialServicios filtro)
    {
        try
        {
            // History is scoped to the session's business; the filter's other criteria are applied
            // by the repository.
            var registros = await _repositorio.ObtenerHistorialAsync(_sesion.NegocioId, filtro);
            return ResultadoOperacion<IReadOnlyList<ServicioTransaccion>>.Exito(registros);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, Strings.ErrSE_ObtenerHistorial);
            return ResultadoOperacion<IReadOnlyList<ServicioTransaccion>>.Falla(Strings.ErrSE_ObtenerHistorialUsuario, Strings.ErrMongoTimeout);
        }
    }

    // ─────────────────────────────────────────────
    // Configuración
    // ─────────────────────────────────────────────

    /// <inheritdoc />
    public async Task<ResultadoOperacion<ConfiguracionServiciosElectronicos>> ObtenerConfiguracionAsync()
    {
        try
        {
            // Because ObtenerConfiguracionActivaAsync creates and saves a default when none
            // exists, this read can also write a configuration.
            var config = await ObtenerConfiguracionActivaAsync();
            return ResultadoOperacion<ConfiguracionServiciosElectronicos>.Exito(config);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, Strings.ErrSE_ObtenerConfiguracion);
            return ResultadoOperacion<ConfiguracionServiciosElectronicos>.Falla(Strings.ErrSE_ObtenerConfiguracionUsuario, Strings.ErrMongoTimeout);
        }
    }

    /// <inheritdoc />
    public async Task<ResultadoOperacion<ConfiguracionServiciosElectronicos>> GuardarConfiguracionAsync(
        ConfiguracionServiciosElectronicos config)
    {
        try
        {
            // The incoming object is changed in place: a blank NegocioId is filled from the
            // session and the same instance is returned.
            if (string.IsNullOrWhiteSpace(config.NegocioId))
                config.NegocioId = _sesion.NegocioId;

            await _repositorio.GuardarConfiguracionAsync(config);
            return ResultadoOperacion<ConfiguracionServiciosElectronicos>.Exito(config, Strings.Exito_ConfiguracionServiciosGuardada);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, Strings.Vacio);
            return ResultadoOperacion<ConfiguracionServiciosElectronicos>.Falla(Strings.Error_GuardarConfiguracionServiciosUsuario, Strings.ErrMongoTimeout);
        }
    }

    /// <inheritdoc />
    public async Task<ResultadoOperacion<bool>> CambiarEstadoProductoAsync(string productoId, bool activo)
    {
        try
        {
            // The product id is passed straight to the repository; an exception there is reported
            // with the generic invalid-operation message.
            await _repositorio.CambiarEstadoProductoAsync(productoId, activo);
            return ResultadoOperacion<bool>.Exito(true, Strings.Exito_EstadoProductoActualizado);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, Strings.ErrSE_CambiarEstadoProducto, productoId);
            return ResultadoOperacion<bool>.Falla(Strings.OpNoValida, Strings.ErrMongoTimeout);
        }
    }

    /// <summary>
    /// Looks up configuration by session business and branch. On a miss, it builds the default,
    /// persists it and returns it, so later calls find the stored record. Repository exceptions
    /// propagate to the caller's catch block.
    /// </summary>
    private async Task<ConfiguracionServiciosElectronicos> ObtenerConfiguracionActivaAsync()
    {
        var negocioId = _sesion.NegocioId;
        var sucursalId = _sesion.SucursalId;

        var config = await _repositorio.ObtenerConfiguracionAsync(negocioId, sucursalId);
        if (config == null)
        {
            // Configuración por defecto: simulador en modo pruebas.
            config = new ConfiguracionServiciosElectronicos
            {
                NegocioId = negocioId,
                SucursalId = sucursalId,
                Proveedor = ProveedorServiciosElectronicos.Simulador,
                ModoPruebas = true,
                PaisCodigoIso = Strings.CodigoPaisMx,
                ComisionRecargaCentavos = 0,
                ComisionServicioCentavos = 1200,
                ComisionPinesCentavos = 0,
                AlertaSaldoMinCentavos = 50000,
                CreadoEn = DateTime.UtcNow
            };
            // Saving the default means concurrent first calls may each create and save one; the
            // returned object is the same instance that was saved.
            await _repositorio.GuardarConfiguracionAsync(config);
        }
        return config;
    }

    // =================================================================================
    // Depósitos (liberación de saldo a tiendas)
    // =================================================================================

    /// <inheritdoc />
    public async Task<ResultadoOperacion<DtoResultadoLiberacionSaldo>> ReportarLiberacionSaldoAsync(
        DtoSolicitudLiberacionSaldo solicitud)
    {
        try
        {
            var config = await ObtenerConfiguracionActivaAsync();
            var proveedor = _fabricaProveedores.ObtenerProveedor(config.Proveedor);
            // The provider is called first; the deposit is stored locally only when the provider
            // reports success with data.
            var resultado = await proveedor.ReportarDepositoAsync(config, solicitud);

            if (resultado.EsExitoso && resultado.Datos != null)
            {
                var deposito = new ServicioDeposito
                {
                    DepositoId = resultado.Datos.DepositoId,
                    NegocioId = _sesion.NegocioId,
                    SucursalId = _sesion.SucursalId,
                    UsuarioId = _sesion.UsuarioId,
                    Proveedor = config.Proveedor.ToString().ToLowerInvariant(),
                    Banco = solicitud.Banco,
                    TipoPago = solicitud.TipoPago,
                    FolioAutorizacion = solicitud.FolioAutorizacion,
                    MontoCentavos = ManejadorMonedaGalneRen.APrecioCentavos(solicitud.MontoPesos),
                    FechaDeposito = solicitud.FechaHoraDeposito,
                    Estado = resultado.Datos.Estatus,
                    FolioProveedor = resultado.Datos.FolioProveedor,
                    MensajeProveedor = resultado.Datos.Mensaje,
                    CreadoEn = DateTime.UtcNow
                };

                // If this save throws, the outer catch returns a Falla even though the provider
                // has already accepted the deposit.
                await _repositorio.RegistrarDepositoAsync(deposito);
            }

            return resultado;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, Strings.Vacio);
            return ResultadoOperacion<DtoResultadoLiberacionSaldo>.Falla(Strings.ErrSE_ReportarLiberacionUsuario, Strings.ErrMongoTimeout);
        }
    }

    /// <inheritdoc />
    public async Task<ResultadoOperacion<IReadOnlyList<ServicioDeposito>>> ObtenerHistorialDepositosAsync(int limite = 30)
    {
        try
        {
            // At most limite deposits for the session's business; the default is 30.
            var depositos = await _repositorio.ObtenerDepositosAsync(_sesion.NegocioId, limite);
            return ResultadoOperacion<IReadOnlyList<ServicioDeposito>>.Exito(depositos);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, Strings.Vacio);
            return ResultadoOperacion<IReadOnlyList<ServicioDeposito>>.Falla(Strings.ErrSE_ObtenerDepositosUsuario, Strings.ErrMongoTimeout);
        }
    }

    /// <inheritdoc />
    public async Task<ResultadoOperacion<IReadOnlyList<DtoCuentaBancariaProveedor>>> ObtenerCuentasBancariasAsync()
    {
        try
        {
            var config = await ObtenerConfiguracionActivaAsync();
            var proveedor = _fabricaProveedores.ObtenerProveedor(config.Proveedor);
            // The provider's list is returned unchanged; no local copy is stored.
            return await proveedor.ObtenerCuentasBancariasAsync(config);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, Strings.Vacio);
            return ResultadoOperacion<IReadOnlyList<DtoCuentaBancariaProveedor>>.Falla(Strings.ErrSE_ObtenerCuentasUsuario, Strings.ErrMongoTimeout);
        }
    }

    // =================================================================================
    // Recibos de servicio
    // =================================================================================

    /// <inheritdoc />
    public async Task<ResultadoOperacion<DtoConsultaReciboServicio>> ConsultarReciboServicioAsync(
        string operador, string referencia)
    {
        // A blank reference is rejected before the try block, so it is never logged. A null
        // operador passes this check and throws at ToUpperInvariant inside the try, coming back as
        // a failure result.
        if (string.IsNullOrWhiteSpace(referencia))
            return ResultadoOperacion<DtoConsultaReciboServicio>.Falla(
                Strings.ErrSE_ReferenciaRecibo, Strings.ErrCampoObligatorio);

        try
        {
            // The configuration is loaded only for its side effects (default creation and
            // repository access); the value itself is not used below.
            _ = await ObtenerConfiguracionActivaAsync();

            // The amount comes from a fixed table keyed by the uppercased operator. For example,
            // an operator matching Strings.OperadorSKY yields 499.00, and any unlisted operator
            // yields 150.00.
            decimal monto = operador.ToUpperInvariant() switch
            {
                var x when x == Strings.OperadorCFE   => 348.00m,
                var x when x == Strings.OperadorSKY   => 499.00m,
                var x when x == Strings.OperadorTelmex => 215.50m,
                _                                 => 150.00m
            };

            // Holder name follows the same matching. Unlisted operators get the operator text, in
            // its original casing, followed by the generic suffix.
            string titular = operador.ToUpperInvariant() switch
            {
                var x when x == Strings.OperadorCFE   => Strings.Consulta_TitularCFE,
                var x when x == Strings.OperadorSKY   => Strings.Consulta_TitularSky,
                var x when x == Strings.OperadorTelmex => Strings.Consulta_TitularTelmex,
                _                                 => operador + Strings.Consulta_TitularGenerico
            };

            var datos = new DtoConsultaReciboServicio
            {
                Exito = true,
                Operador = operador,
                Referencia = referencia.Trim(),
                Titular = titular,
                MontoAdeudoPesos = monto,
                FechaVencimiento = DateTime.UtcNow.AddDays(7).ToString(Strings.Fecha_ISO8601)
            };

            // C2 formats the amount as currency with two decimals, using the current culture's
            // symbol and separators.
            datos.Mensaje = $"Adeudo: {monto:C2}. " +
                            Strings.Consulta_ModoSimulado;

            return ResultadoOperacion<DtoConsultaReciboServicio>.Exito(datos, Strings.Exito_OperacionCompletada);
        }
        catch (Exception ex)
        {
            // Operator and reference are passed as structured log arguments alongside the
            // exception.
            _logger?.LogError(ex, Strings.Vacio, operador, referencia);
            return ResultadoOperacion<DtoConsultaReciboServicio>.Falla(Strings.ErrSE_ConsultarReciboUsuario, Strings.ErrMongoTimeout);
        }
    }
}
