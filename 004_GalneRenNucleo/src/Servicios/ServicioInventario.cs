/*
 * Provides the inventory service: it reads stock, kardex, recipe sales, summaries and movement
 * lists per branch, records stock adjustments, and maintains the catalog of adjustment reasons.
 * Every public method wraps its outcome in ResultadoOperacion and converts caught exceptions into
 * a failure that carries the exception message. Each branch-scoped method first calls
 * ResolverSucursalAsync and returns that failure before the inventory repository is touched.
 * RegistrarAjusteAsync derives the before and after quantities from current stock, obtains a
 * reference from the folio service or builds one locally, persists the movement in one repository
 * call, and then notifies listeners. The reason methods resolve the business id from the session
 * or the business repository, and seed default reasons when they are missing.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Servicios
{
    /// <summary>
    /// Orquesta la búsqueda de existencias, la lectura de kardex y el alta de ajustes
    /// operativos para el módulo de inventario unificado.
    /// </summary>
    public class ServicioInventario : IServicioInventario
    {
        /// <summary>
        /// Required data source for stock, kardex, movements and adjustment reasons. Every public
        /// method except ObtenerSucursalesAlmacenAsync reaches it.
        /// </summary>
        private readonly IRepositorioInventario _repositorioInventario;
        /// <summary>
        /// May be null, since the constructor accepts it as optional. When null, branch suggestions
        /// are not checked against the catalog, there is no fallback to the main branch, the branch
        /// list is empty, and the business id can only come from the session.
        /// </summary>
        private readonly IRepositorioNegocio _repositorioNegocio;
        private readonly IAppSesion _sesion;
        /// <summary>
        /// Optional. When it is null, RegistrarAjusteAsync persists the movement without raising
        /// the stock-changed notification.
        /// </summary>
        private readonly IServicioNotificacionCambios _notificador;
        /// <summary>
        /// Optional. When it is null, adjustment references are built locally from a prefix and
        /// part of the movement id instead of a sequential folio.
        /// </summary>
        private readonly IServicioFolio _servicioFolio;

        /// <summary>
        /// Inicializa el servicio con el repositorio, el contexto operativo y el resolvedor local de negocio.
        /// </summary>
        public ServicioInventario(
            IRepositorioInventario repositorioInventario,
            IAppSesion sesion,
            IRepositorioNegocio? repositorioNegocio = null,
            IServicioNotificacionCambios? notificador = null,
            IServicioFolio? servicioFolio = null)
        {
            _repositorioInventario = repositorioInventario;
            _sesion = sesion;
            // The three optional dependencies are stored as given, even when null. Every use of
            // them below is guarded by a null check or the ?. operator.
            _repositorioNegocio = repositorioNegocio;
            _notificador = notificador;
            _servicioFolio = servicioFolio;
        }

        /// <summary>
        /// Resuelve la sucursal efectiva de inventario sin confiar en datos enviados por cliente.
        /// Una sucursal sugerida distinta de la sede actual exige rol de administrador o el permiso
        /// inventario.ver.todas_las_sucursales y debe existir activa en el catálogo del negocio.
        /// Sin sugerencia se usa la sede actual o, en su defecto, la sucursal principal.
        /// </summary>
        private async Task<ResultadoOperacion<string>> ResolverSucursalAsync(
            string? sucursalIdSugerida = null)
        {
            // A blank or missing session branch becomes the empty string, so the comparison below
            // never sees null. This has a side effect: if the session has no branch, any non-blank
            // suggestion counts as different from the current branch and needs the elevated
            // permission.
            var sucursalActual = !string.IsNullOrWhiteSpace(_sesion.SucursalId)
                ? _sesion.SucursalId.Trim()
                : string.Empty;

            // The comparison trims the suggestion and ignores case. For example, with session
            // branch "S1" and suggestion " s1 ", the code skips the permission check and falls
            // through to return the session value "S1".
            if (!string.IsNullOrWhiteSpace(sucursalIdSugerida) &&
                !string.Equals(sucursalIdSugerida.Trim(), sucursalActual, StringComparison.OrdinalIgnoreCase))
            {
                var sucursalSolicitada = sucursalIdSugerida.Trim();

                // Either the admin role or the named permission is enough. A user with neither
                // gets a failure before the catalog is read.
                if (!_sesion.TieneRol(RolUsuario.Admin) && !_sesion.TienePermiso("inventario.ver.todas_las_sucursales"))
                {
                    return ResultadoOperacion<string>.Falla(
                        TextoLocalizacion.yl.bo,
                        TextoLocalizacion.FA.iX,
                        null,
                        null);
                }

                if (_repositorioNegocio != null)
                {
                    // Exceptions from this listing are not caught here, so they reach the caller's
                    // catch block. The lookup uses plain == on SucursalId, so it is case-sensitive
                    // and exact, unlike the case-insensitive comparison with the session branch
                    // above.
                    var sucursales = await _repositorioNegocio.ListarSucursalesAsync(null);
                    var existeSucursal = sucursales.FirstOrDefault(entidad =>
                        entidad.SucursalId == sucursalSolicitada && entidad.Activo);

                    // An id that is unknown, or that belongs to an inactive branch, is rejected.
                    // This check is skipped entirely when no business repository was supplied.
                    if (existeSucursal == null)
                    {
                        return ResultadoOperacion<string>.Falla(
                            TextoLocalizacion.yl.rI,
                            TextoLocalizacion.yl.aj(),
                            null,
                            null);
                    }
                }

                // The trimmed suggestion is returned, not the catalog entity's id.
                return ResultadoOperacion<string>.Exito(
                    sucursalSolicitada,
                    TextoLocalizacion.yl.aR());
            }

            // Without a usable suggestion, the session branch wins whenever it is non-blank.
            if (!string.IsNullOrWhiteSpace(sucursalActual))
            {
                return ResultadoOperacion<string>.Exito(
                    sucursalActual,
                    TextoLocalizacion.yl.aR());
            }

            // The last resort is the business's main branch. Any exception from this lookup is
            // swallowed by the empty catch, and a missing or blank id also falls through, so both
            // cases end in the fixed failure message below.
            if (_repositorioNegocio != null)
            {
                try
                {
                    var sucursalPrincipal =
                        await _repositorioNegocio.ObtenerSucursalPrincipalAsync(null);
                    if (sucursalPrincipal != null && !string.IsNullOrWhiteSpace(sucursalPrincipal.SucursalId))
                    {
                        return ResultadoOperacion<string>.Exito(
                            sucursalPrincipal.SucursalId,
                            TextoLocalizacion.yl.aR());
                    }
                }
                catch
                {
                }
            }

            // Reached when there is no suggestion, no session branch and no usable main branch, or
            // when no business repository exists to look one up.
            return ResultadoOperacion<string>.Falla(
                "La sucursal operativa es obligatoria para consultar o registrar existencias.",
                TextoLocalizacion.yl.aj(),
                null,
                null);
        }

        /// <summary>
        /// Devuelve las sucursales activas del negocio, con la principal primero y ordenadas por nombre,
        /// marcando la sede actual del usuario.
        /// </summary>
        public async Task<ResultadoOperacion<IEnumerable<DtoSucursalAlmacen>>> ObtenerSucursalesAlmacenAsync()
        {
            try
            {
                // Without a business repository this returns success with an empty list rather
                // than a failure, so callers cannot tell "no repository" from "no branches".
                if (_repositorioNegocio == null)
                {
                    return ResultadoOperacion<IEnumerable<DtoSucursalAlmacen>>.Exito(
                        Array.Empty<DtoSucursalAlmacen>(),
                        TextoLocalizacion.yl.aR());
                }

                var sucursales = await _repositorioNegocio.ListarSucursalesAsync(null);
                var sedeActual = _sesion.SucursalId;

                // Inactive branches are dropped first. The main branch sorts ahead through the 0/1
                // key, and ties are broken by Nombre with the default string comparer.
                // EsSucursalActual ignores case, and no branch is marked when the session has no
                // branch id.
                var items = sucursales
                    .Where(entidad => entidad.Activo)
                    .OrderBy(entidad => entidad.EsPrincipal ? 0 : 1)
                    .ThenBy(entidad => entidad.Nombre)
                    .Select(entidad => new DtoSucursalAlmacen
                    {
                        SucursalId = entidad.SucursalId,
                        Nombre = entidad.Nombre,
                        EsSucursalActual = !string.IsNullOrEmpty(sedeActual) &&
                            string.Equals(entidad.SucursalId, sedeActual, StringComparison.OrdinalIgnoreCase)
                    })
                    .ToList();

                return ResultadoOperacion<IEnumerable<DtoSucursalAlmacen>>.Exito(
                    items,
                    TextoLocalizacion.yl.aR());
            }
            catch (Exception error)
            {
                return ResultadoOperacion<IEnumerable<DtoSucursalAlmacen>>.Falla(
                    TextoLocalizacion.XD.kJ + error.Message,
                    TextoLocalizacion.FA.cg,
                    null,
                    null);
            }
        }

        /// <inheritdoc />
        public async Task<ResultadoOperacion<IEnumerable<DtoStockProducto>>> ListarStockAsync(
            string? filtro = null,
            string? categoriaId = null,
            string? sucursalId = null)
        {
            try
            {
                // Passing a null sucursalId means the session or main branch is used. A non-null
                // value goes through the permission and catalog checks in ResolverSucursalAsync.
                var respuestaSucursal = await ResolverSucursalAsync(sucursalId);

                // Both conditions are checked, so a successful result with blank Datos is still
                // treated as a failure. The resolver's message is forwarded, and its error code is
                // used when present, with a fixed code substituted when it is null.
                if (!respuestaSucursal.IsExito || string.IsNullOrWhiteSpace(respuestaSucursal.Datos))
                {
                    return ResultadoOperacion<IEnumerable<DtoStockProducto>>.Falla(
                        respuestaSucursal.Mensaje,
                        respuestaSucursal.CodigoError ?? TextoLocalizacion.FA.iX,
                        null,
                        null);
                }

                // The repository receives only the resolved branch id, never the raw caller value,
                // together with the optional text filter and category.
                var resultado = await _repositorioInventario.ObtenerStockPorSucursalAsync(
                    respuestaSucursal.Datos,
                    filtro,
                    categoriaId);

                return ResultadoOperacion<IEnumerable<DtoStockProducto>>.Exito(
                    resultado,
                    TextoLocalizacion.yl.aR());
            }
            catch (Exception error)
            {
                return ResultadoOperacion<IEnumerable<DtoStockProducto>>.Falla(
                    TextoLocalizacion.AM.kK + error.Message,
                    TextoLocalizacion.FA.cg,
                    null,
                    null);
            }
        }

        /// <inheritdoc />
        public async Task<ResultadoOperacion<DtoStockProducto>> ObtenerStockProductoAsync(
            string productoId,
            string? sucursalId = null)
        {
            try
            {
                // The branch is resolved exactly as in ListarStockAsync before the single-product
                // lookup.
                var respuestaSucursal = await ResolverSucursalAsync(sucursalId);

                if (!respuestaSucursal.IsExito || string.IsNullOrWhiteSpace(respuestaSucursal.Datos))
                {
                    return ResultadoOperacion<DtoStockProducto>.Falla(
                        respuestaSucursal.Mensaje,
                        respuestaSucursal.CodigoError ?? TextoLocalizacion.FA.iX,
                        null,
                        null);
                }

                var resultado = await _repositorioInventario.ObtenerStockProductoAsync(respuestaSucursal.Datos, productoId);

                // A null result from the repository, meaning the product has no stock row visible
                // for this branch, becomes a failure with its own error code instead of a success
                // carrying null.
                if (resultado == null)
                {
                    return ResultadoOperacion<DtoStockProducto>.Falla(
                        TextoLocalizacion.zO.kL,
                        TextoLocalizacion.FA.lD,
                        null,
                        null);
                }

                return ResultadoOperacion<DtoStockProducto>.Exito(
                    resultado,
                    TextoLocalizacion.yl.aR());
            }
            catch (Exception error)
            {
                return ResultadoOperacion<DtoStockProducto>.Falla(
                    TextoLocalizacion.AO.kM + error.Message,
                    TextoLocalizacion.FA.cg,
                    null,
                    null);
            }
        }

        /// <inheritdoc />
        public async Task<ResultadoOperacion<string>> RegistrarAjusteAsync(DtoAjusteStock dto)
        {
            try
            {
                // The product id is validated before any branch resolution or repository access,
                // so an invalid request does no I/O.
                if (string.IsNullOrWhiteSpace(dto.ProductoId))
                {
                    return ResultadoOperacion<string>.Falla(
                        TextoLocalizacion.zQ.kN,
                        TextoLocalizacion.yl.aj(),
                        null,
                        null);
                }

                // The branch on the DTO is only a suggestion. The movement is always recorded
                // against the branch that ResolverSucursalAsync returns.
                var respuestaSucursal = await ResolverSucursalAsync(dto.SucursalId);

                if (!respuestaSucursal.IsExito || string.IsNullOrWhiteSpace(respuestaSucursal.Datos))
                {
                    return ResultadoOperacion<string>.Falla(
                        respuestaSucursal.Mensaje,
                        respuestaSucursal.CodigoError ?? TextoLocalizacion.FA.iX,
                        null,
                        null);
                }

                var sucursalId = respuestaSucursal.Datos;
                // The session user takes precedence. dto.UsuarioId is used only when the session
                // has no user id.
                var usuarioId = !string.IsNullOrWhiteSpace(_sesion.UsuarioId) ? _sesion.UsuarioId : dto.UsuarioId;
                // The current quantity is read once, before any computation. Every branch below
                // derives cantidadDespues and the validation limits from this single snapshot.
                var cantidadAntes = await _repositorioInventario.ObtenerCantidadActualAsync(sucursalId, dto.ProductoId);
                decimal cantidadDespues;
                decimal cantidadMovimiento;
                string tipoEvento;

                // A physical count sets the stock to an absolute value instead of adding or
                // subtracting. The event type is then a fixed text, but dto.Tipo is still used
                // below to choose the folio prefix.
                if (dto.EsConteoFisico)
                {
                    if (dto.Cantidad < 0m)
                    {
                        return ResultadoOperacion<string>.Falla(
                            TextoLocalizacion.zR.kO,
                            TextoLocalizacion.yl.aj(),
                            null,
                            null);
                    }

                    // The counted quantity becomes the new stock. For example, with 12 on hand and
                    // a count of 9, the difference is -3, the recorded movement quantity is 3, and
                    // cantidadDespues is 9.
                    cantidadDespues = dto.Cantidad;
                    var diferencia = cantidadDespues - cantidadAntes;

                    // When the count matches current stock, success is returned with an empty
                    // reference. No movement is written and no notification is sent.
                    if (diferencia == 0m)
                    {
                        return ResultadoOperacion<string>.Exito(
                            string.Empty,
                            TextoLocalizacion.zG.kE);
                    }

                    // The movement quantity is always non-negative. The direction can be read from
                    // CantidadAntes versus CantidadDespues on the record.
                    cantidadMovimiento = Math.Abs(diferencia);
                    tipoEvento = TextoLocalizacion.zS.kP;
                }
                else
                {
                    // Movements that are not counts must carry a strictly positive quantity,
                    // because the direction comes from dto.Tipo and never from the sign.
                    if (dto.Cantidad <= 0m)
                    {
                        return ResultadoOperacion<string>.Falla(
                            TextoLocalizacion.zL.kI,
                            TextoLocalizacion.yl.aj(),
                            null,
                            null);
                    }

                    cantidadMovimiento = dto.Cantidad;
                    // The event type is the enum member name in lowercase, for example Entrada
                    // becomes "entrada".
                    tipoEvento = dto.Tipo.ToString().ToLowerInvariant();

                    switch (dto.Tipo)
                    {
                        // These four types increase stock. For example, 5 on hand plus an entry of
                        // 4 gives cantidadDespues 9.
                        case TipoMovimientoInventario.Entrada:
                        case TipoMovimientoInventario.CancelacionVenta:
                        case TipoMovimientoInventario.Devolucion:
                        case TipoMovimientoInventario.DevolucionEnvase:
                            cantidadDespues = cantidadAntes + dto.Cantidad;
                            break;
                        case TipoMovimientoInventario.Salida:
                        case TipoMovimientoInventario.Merma:
                            // Outgoing movements are refused when stock is zero or negative, even
                            // for small quantities.
                            if (cantidadAntes <= 0m)
                            {
                                return ResultadoOperacion<string>.Falla(
                                    TextoLocalizacion.zM.kJ,
                                    TextoLocalizacion.FA.iY,
                                    null,
                                    null);
                            }

                            // Stock may not go below zero. For example, with 5 on hand, a request
                            // for 8 fails with a message showing both amounts at two decimals,
                            // while a request for 3 leaves 2.
                            if (dto.Cantidad > cantidadAntes)
                            {
                                return ResultadoOperacion<string>.Falla(
                                    $"{TextoLocalizacion.zN.kK}{dto.Cantidad:N2}{TextoLocalizacion.Ao.lu}{cantidadAntes:N2}{TextoLocalizacion.Am.ls}",
                                    TextoLocalizacion.FA.iY,
                                    null,
                                    null);
                            }

                            cantidadDespues = cantidadAntes - dto.Cantidad;
                            break;
                        default:
                            // Other types, such as Ajuste, add the positive quantity. The result
                            // is clamped at zero through Math.Max.
                            cantidadDespues = Math.Max(0m, cantidadAntes + dto.Cantidad);
                            break;
                    }
                }

                // A new identifier is generated for every movement, and part of it is reused for
                // the local reference below.
                var movimientoId = Guid.NewGuid().ToString(TextoLocalizacion.FS.zy);
                var referenciaId = string.Empty;

                // A reference supplied by the caller is trimmed and used as-is, so no folio is
                // consumed.
                if (!string.IsNullOrWhiteSpace(dto.ReferenciaId))
                {
                    referenciaId = dto.ReferenciaId.Trim();
                }
                else
                {
                    // The folio prefix follows dto.Tipo, with a default for any type not listed.
                    // This applies to physical counts as well.
                    var tipoFolio = dto.Tipo switch
                    {
                        TipoMovimientoInventario.Merma => TextoLocalizacion.zP.kQ,
                        TipoMovimientoInventario.Entrada => TextoLocalizacion.An.lt,
                        TipoMovimientoInventario.Salida => TextoLocalizacion.zR.kS,
                        TipoMovimientoInventario.Devolucion => TextoLocalizacion.AK.iT,
                        TipoMovimientoInventario.CancelacionVenta => TextoLocalizacion.zS.kT,
                        TipoMovimientoInventario.DevolucionEnvase => TextoLocalizacion.xn.jK,
                        _ => TextoLocalizacion.zT.kU
                    };

                    if (_servicioFolio != null)
                    {
                        // The folio service receives the prefix and the resolved branch, so the
                        // sequence is requested per branch.
                        referenciaId = await _servicioFolio.GenerarSiguienteFolioAsync(tipoFolio, null, sucursalId);
                    }
                    else
                    {
                        // Without a folio service, the reference is the prefix, a separator text,
                        // and the first six characters of the movement id in uppercase.
                        referenciaId = tipoFolio + TextoLocalizacion.zU.kV + movimientoId.Substring(0, 6).ToUpperInvariant();
                    }
                }

                // The record stores the before and after quantities alongside the non-negative
                // movement quantity, so kardex readers do not need to recompute them. Timestamps
                // are in UTC.
                var movimiento = new MovimientoInventario
                {
                    MovimientoId = movimientoId,
                    SucursalId = sucursalId,
                    ProductoId = dto.ProductoId,
                    Tipo = tipoEvento,
                    Cantidad = cantidadMovimiento,
                    CantidadAntes = cantidadAntes,
                    CantidadDespues = cantidadDespues,
                    ReferenciaId = referenciaId,
                    UsuarioId = usuarioId,
                    Nota = dto.Nota.Trim(),
                    OcurridoEn = DateTime.UtcNow
                };

                // One repository call both inserts the movement and applies cantidadDespues to
                // stock. If it throws, the catch below returns a failure and the notifier is not
                // called.
                await _repositorioInventario.RegistrarMovimientoYAjustarStockAsync(movimiento);

                // Listeners are notified only after persistence has succeeded.
                _notificador?.NotificarStockModificado();

                // On success, Datos holds the reference, whether given, generated or built
                // locally, and the message carries the resulting quantity formatted with a shared
                // format string.
                return ResultadoOperacion<string>.Exito(
                    referenciaId,
                    string.Concat(TextoLocalizacion.zV.kW, cantidadDespues.ToString(TextoLocalizacion.AL.zz)));
            }
            catch (Exception error)
            {
                return ResultadoOperacion<string>.Falla(
                    TextoLocalizacion.zW.kX + error.Message,
                    TextoLocalizacion.FA.cg,
                    null,
                    null);
            }
        }

        /// <inheritdoc />
        public async Task<ResultadoOperacion<IEnumerable<DtoItemKardex>>> ObtenerKardexAsync(
            string productoId,
            DateTime? fechaInicio = null,
            DateTime? fechaFin = null,
            int limite = 500,
            string? sucursalId = null)
        {
            try
            {
                // Branch resolution is the same as in the other read methods. A denied or unknown
                // branch returns before the kardex query runs.
                var respuestaSucursal = await ResolverSucursalAsync(sucursalId);

                if (!respuestaSucursal.IsExito || string.IsNullOrWhiteSpace(respuestaSucursal.Datos))
                {
                    return ResultadoOperacion<IEnumerable<DtoItemKardex>>.Falla(
                        respuestaSucursal.Mensaje,
                        respuestaSucursal.CodigoError ?? TextoLocalizacion.FA.iX,
                        null,
                        null);
                }

                // The date bounds may be null and are passed through unchanged. The limit defaults
                // to 500 and is also forwarded without validation here.
                var resultado = await _repositorioInventario.ObtenerKardexPorProductoAsync(
                    respuestaSucursal.Datos,
                    productoId,
                    fechaInicio,
                    fechaFin,
                    limite);

                return ResultadoOperacion<IEnumerable<DtoItemKardex>>.Exito(
                    resultado,
                    TextoLocalizacion.yl.aR());
            }
            catch (Exception error)
            {
                return ResultadoOperacion<IEnumerable<DtoItemKardex>>.Falla(
                    TextoLocalizacion.AP.kN + error.Message,
                    TextoLocalizacion.FA.cg,
                    null,
                    null);
            }
        }

        /// <inheritdoc />
        public async Task<ResultadoOperacion<IEnumerable<DtoItemVentaReceta>>> ObtenerVentasProductoRecetaAsync(
            string productoId,
            DateTime? fechaInicio = null,
            DateTime? fechaFin = null,
            int limite = 500,
            string? sucursalId = null)
        {
            try
            {
                // The branch is resolved first, so recipe sales are read only for a branch the
                // user may see.
                var respuestaSucursal = await ResolverSucursalAsync(sucursalId);

                if (!respuestaSucursal.IsExito || string.IsNullOrWhiteSpace(respuestaSucursal.Datos))
                {
                    return ResultadoOperacion<IEnumerable<DtoItemVentaReceta>>.Falla(
                        respuestaSucursal.Mensaje,
                        respuestaSucursal.CodigoError ?? TextoLocalizacion.FA.iX,
                        null,
                        null);
                }

                // The arguments are forwarded in the same shape as the kardex query, with optional
                // dates and a default limit of 500.
                var resultado = await _repositorioInventario.ObtenerVentasProductoRecetaAsync(
                    respuestaSucursal.Datos,
                    productoId,
                    fechaInicio,
                    fechaFin,
                    limite);

                return ResultadoOperacion<IEnumerable<DtoItemVentaReceta>>.Exito(
                    resultado,
                    TextoLocalizacion.yl.aR());
            }
            catch (Exception error)
            {
                return ResultadoOperacion<IEnumerable<DtoItemVentaReceta>>.Falla(
                    TextoLocalizacion.AQ.kO + error.Message,
                    TextoLocalizacion.FA.cg,
                    null,
                    null);
            }
        }

        /// <inheritdoc />
        public async Task<ResultadoOperacion<DtoResumenInventario>> ObtenerResumenInventarioAsync(string? sucursalId = null)
        {
            try
            {
                // The summary is computed by the repository for the resolved branch only.
                var respuestaSucursal = await ResolverSucursalAsync(sucursalId);

                if (!respuestaSucursal.IsExito || string.IsNullOrWhiteSpace(respuestaSucursal.Datos))
                {
                    return ResultadoOperacion<DtoResumenInventario>.Falla(
                        respuestaSucursal.Mensaje,
                        respuestaSucursal.CodigoError ?? TextoLocalizacion.FA.iX,
                        null,
                        null);
                }

                var resultado = await _repositorioInventario.ObtenerResumenInventarioAsync(respuestaSucursal.Datos);

                return ResultadoOperacion<DtoResumenInventario>.Exito(
                    resultado,
                    TextoLocalizacion.yl.aR());
            }
            catch (Exception error)
            {
                return ResultadoOperacion<DtoResumenInventario>.Falla(
                    TextoLocalizacion.FF.lA + error.Message,
                    TextoLocalizacion.FA.cg,
                    null,
                    null);
            }
        }

        /// <inheritdoc />
        public async Task<ResultadoOperacion<int>> ObtenerConteoStockBajoAsync(string? sucursalId = null)
        {
            try
            {
                // The low-stock count comes from the repository for the resolved branch. Any
                // exception turns into a failure with the exception message appended.
                var respuestaSucursal = await ResolverSucursalAsync(sucursalId);

                if (!respuestaSucursal.IsExito || string.IsNullOrWhiteSpace(respuestaSucursal.Datos))
                {
                    return ResultadoOperacion<int>.Falla(
                        respuestaSucursal.Mensaje,
                        respuestaSucursal.CodigoError ?? TextoLocalizacion.FA.iX,
                        null,
                        null);
                }

                var resultado = await _repositorioInventario.ObtenerConteoStockBajoAsync(respuestaSucursal.Datos);

                return ResultadoOperacion<int>.Exito(
                    resultado,
                    TextoLocalizacion.yl.aR());
            }
            catch (Exception error)
            {
                return ResultadoOperacion<int>.Falla(
                    TextoLocalizacion.zX.kY + error.Message,
                    TextoLocalizacion.FA.cg,
                    null,
                    null);
            }
        }

        /// <summary>
        /// Resolves the business id, trying the session first and then the business repository. If
        /// neither yields a non-blank id, it throws InvalidOperationException. Repository
        /// exceptions are swallowed, so they also lead to that throw. Callers rely on their own
        /// catch blocks to turn the throw into a failure.
        /// </summary>
        private async Task<string> ObtenerNegocioIdAsync()
        {
            if (!string.IsNullOrWhiteSpace(_sesion.NegocioId))
            {
                return _sesion.NegocioId;
            }

            if (_repositorioNegocio != null)
            {
                try
                {
                    var negocio = await _repositorioNegocio.ObtenerNegocioAsync(null);
                    if (negocio != null && !string.IsNullOrWhiteSpace(negocio.NegocioId))
                    {
                        return negocio.NegocioId;
                    }
                }
                catch
                {
                }
            }

            throw new InvalidOperationException(TextoLocalizacion.zY.kZ);
        }

        /// <inheritdoc />
        public async Task<ResultadoOperacion<IReadOnlyList<DtoMotivoAjuste>>> ObtenerMotivosAjusteAsync(string? operacion = null)
        {
            try
            {
                // Throws when no business id can be found, and the catch below converts that into
                // a failure.
                var negocioId = await ObtenerNegocioIdAsync();
                var motivos = await _repositorioInventario.ObtenerMotivosAjusteAsync(negocioId, operacion);

                // Defaults are seeded when the list is empty or lacks the reason whose name
                // matches the first default entry, ignoring case. The list is then read again, so
                // the caller sees the newly inserted rows.
                if (motivos.Count == 0 ||
                    !motivos.Any(m => string.Equals(m.Nombre, TextoLocalizacion.zQ.kR, StringComparison.OrdinalIgnoreCase)))
                {
                    await AsegurarMotivosPredeterminadosAsync(negocioId);
                    // The second read uses the same operation filter as the first, so the seeded
                    // reasons for the other direction are stored but not returned here.
                    motivos = await _repositorioInventario.ObtenerMotivosAjusteAsync(negocioId, operacion);
                }

                return ResultadoOperacion<IReadOnlyList<DtoMotivoAjuste>>.Exito(
                    motivos,
                    TextoLocalizacion.yl.aR());
            }
            catch (Exception error)
            {
                return ResultadoOperacion<IReadOnlyList<DtoMotivoAjuste>>.Falla(
                    TextoLocalizacion.zZ.kZ + error.Message,
                    TextoLocalizacion.FA.cg,
                    null,
                    null);
            }
        }

        /// <summary>
        /// Inserts each default reason whose name is not already present, comparing names without
        /// regard to case. Existing reasons are never modified. Running it again adds nothing once
        /// all default names exist.
        /// </summary>
        private async Task AsegurarMotivosPredeterminadosAsync(string negocioId)
        {
            var entrada = EnumExtensiones.ObtenerDescripcion(SentidoMovimientoInventario.Entrada);
            var salida = EnumExtensiones.ObtenerDescripcion(SentidoMovimientoInventario.Salida);

            // Each tuple pairs a reason name with a direction description and a formal movement
            // type description. Five entries are incoming and five outgoing.
            var defaults = new[]
            {
                (Nombre: TextoLocalizacion.zQ.kR, Operacion: entrada, TipoFormal: EnumExtensiones.ObtenerDescripcion(TipoMovimientoInventario.Entrada)),
                (Nombre: TextoLocalizacion.zZ.la, Operacion: entrada, TipoFormal: EnumExtensiones.ObtenerDescripcion(TipoMovimientoInventario.Ajuste)),
                (Nombre: TextoLocalizacion.AA.lb, Operacion: entrada, TipoFormal: EnumExtensiones.ObtenerDescripcion(TipoMovimientoInventario.Entrada)),
                (Nombre: TextoLocalizacion.AB.bV, Operacion: entrada, TipoFormal: EnumExtensiones.ObtenerDescripcion(TipoMovimientoInventario.Devolucion)),
                (Nombre: TextoLocalizacion.AC.lc, Operacion: entrada, TipoFormal: EnumExtensiones.ObtenerDescripcion(TipoMovimientoInventario.Ajuste)),
                (Nombre: TextoLocalizacion.yw.jw, Operacion: salida, TipoFormal: EnumExtensiones.ObtenerDescripcion(TipoMovimientoInventario.Ajuste)),
                (Nombre: TextoLocalizacion.yF.jE, Operacion: salida, TipoFormal: EnumExtensiones.ObtenerDescripcion(TipoMovimientoInventario.Merma)),
                (Nombre: TextoLocalizacion.AD.ld, Operacion: salida, TipoFormal: EnumExtensiones.ObtenerDescripcion(TipoMovimientoInventario.Merma)),
                (Nombre: TextoLocalizacion.AE.le, Operacion: salida, TipoFormal: EnumExtensiones.ObtenerDescripcion(TipoMovimientoInventario.Merma)),
                (Nombre: TextoLocalizacion.AF.lf, Operacion: salida, TipoFormal: EnumExtensiones.ObtenerDescripcion(TipoMovimientoInventario.Salida))
            };

            // Existing reasons are read unfiltered, so a name already stored for either direction
            // prevents a duplicate.
            var motivosActuales = await _repositorioInventario.ObtenerMotivosAjusteAsync(negocioId, null);

            foreach (var motivo in defaults)
            {
                if (!motivosActuales.Any(m => string.Equals(m.Nombre, motivo.Nombre, StringComparison.OrdinalIgnoreCase)))
                {
                    // Seeded rows are flagged EsSistema. The boolean returned by the repository is
                    // not checked here.
                    await _repositorioInventario.GuardarMotivoAjusteAsync(new DtoMotivoAjuste
                    {
                        MotivoId = Guid.NewGuid().ToString(TextoLocalizacion.FS.zy),
                        NegocioId = negocioId,
                        Nombre = motivo.Nombre,
                        Operacion = motivo.Operacion,
                        TipoFormal = motivo.TipoFormal,
                        EsSistema = true,
                        Activo = true,
                        CreadoEn = DateTime.UtcNow
                    });
                }
            }
        }

        /// <inheritdoc />
        public async Task<ResultadoOperacion<DtoMotivoAjuste>> CrearMotivoAjusteAsync(string nombre, string operacion, string tipoFormal)
        {
            try
            {
                // A blank name is rejected before the business id is resolved.
                if (string.IsNullOrWhiteSpace(nombre))
                {
                    return ResultadoOperacion<DtoMotivoAjuste>.Falla(TextoLocalizacion.Aa.lg, TextoLocalizacion.yl.aj(), null, null);
                }

                var negocioId = await ObtenerNegocioIdAsync();
                var entrada = EnumExtensiones.ObtenerDescripcion(SentidoMovimientoInventario.Entrada);
                var salida = EnumExtensiones.ObtenerDescripcion(SentidoMovimientoInventario.Salida);
                // Only an operation that equals the Entrada description, after trimming and
                // ignoring case, is treated as incoming. Null or any other text becomes salida.
                var operacionFinal = string.Equals(operacion?.Trim(), entrada, StringComparison.OrdinalIgnoreCase) ? entrada : salida;

                // The requested type is trimmed and lowercased, then compared with each
                // description using ==, which is exact and case-sensitive.
                var tipoSolicitado = tipoFormal?.Trim().ToLowerInvariant();
                var descripcionMerma = EnumExtensiones.ObtenerDescripcion(TipoMovimientoInventario.Merma);
                var descripcionAjuste = EnumExtensiones.ObtenerDescripcion(TipoMovimientoInventario.Ajuste);
                var descripcionEntrada = EnumExtensiones.ObtenerDescripcion(TipoMovimientoInventario.Entrada);
                var descripcionSalida = EnumExtensiones.ObtenerDescripcion(TipoMovimientoInventario.Salida);
                var descripcionDevolucion = EnumExtensiones.ObtenerDescripcion(TipoMovimientoInventario.Devolucion);
                string tipoFormalFinal;

                if (tipoSolicitado == descripcionMerma)
                {
                    tipoFormalFinal = descripcionMerma;
                }
                else if (tipoSolicitado == descripcionAjuste)
                {
                    tipoFormalFinal = descripcionAjuste;
                }
                else if (tipoSolicitado == descripcionEntrada)
                {
                    tipoFormalFinal = descripcionEntrada;
                }
                else if (tipoSolicitado == descripcionSalida)
                {
                    tipoFormalFinal = descripcionSalida;
                }
                else if (tipoSolicitado == descripcionDevolucion)
                {
                    tipoFormalFinal = descripcionDevolucion;
                }
                else
                {
                    // An unrecognized or null type falls back by direction: Merma for outgoing
                    // reasons and Ajuste for incoming ones.
                    tipoFormalFinal = operacionFinal == salida ? descripcionMerma : descripcionAjuste;
                }

                // User-created reasons are stored with EsSistema false and start active, with a
                // fresh id and a UTC creation time.
                var dto = new DtoMotivoAjuste
                {
                    MotivoId = Guid.NewGuid().ToString(TextoLocalizacion.FS.zy),
                    NegocioId = negocioId,
                    Nombre = nombre.Trim(),
                    Operacion = operacionFinal,
                    TipoFormal = tipoFormalFinal,
                    EsSistema = false,
                    Activo = true,
                    CreadoEn = DateTime.UtcNow
                };

                var guardado = await _repositorioInventario.GuardarMotivoAjusteAsync(dto);
                // A false return from the repository is reported as a failure, and the built DTO
                // is returned only after a successful save.
                if (!guardado)
                {
                    return ResultadoOperacion<DtoMotivoAjuste>.Falla(TextoLocalizacion.Ab.lh, TextoLocalizacion.FA.cg, null, null);
                }

                return ResultadoOperacion<DtoMotivoAjuste>.Exito(dto, TextoLocalizacion.Ac.li);
            }
            catch (Exception error)
            {
                return ResultadoOperacion<DtoMotivoAjuste>.Falla(TextoLocalizacion.Ad.lj + error.Message, TextoLocalizacion.FA.cg, null, null);
            }
        }

        /// <inheritdoc />
        public async Task<ResultadoOperacion<bool>> ActualizarMotivoAjusteAsync(string motivoId, string nuevoNombre)
        {
            try
            {
                // A blank new name is rejected without calling the repository. A valid name is
                // trimmed before it is stored.
                if (string.IsNullOrWhiteSpace(nuevoNombre))
                {
                    return ResultadoOperacion<bool>.Falla(TextoLocalizacion.Ae.lk, TextoLocalizacion.yl.aj(), null, null);
                }

                var exitoso = await _repositorioInventario.ActualizarMotivoAjusteAsync(motivoId, nuevoNombre.Trim());
                // A false return, for example when no row matched motivoId, becomes a failure with
                // its own error code.
                if (!exitoso)
                {
                    return ResultadoOperacion<bool>.Falla(TextoLocalizacion.Af.ll, TextoLocalizacion.FA.lE, null, null);
                }

                return ResultadoOperacion<bool>.Exito(true, TextoLocalizacion.Ag.lm);
            }
            catch (Exception error)
            {
                return ResultadoOperacion<bool>.Falla(TextoLocalizacion.Ah.ln + error.Message, TextoLocalizacion.FA.cg, null, null);
            }
        }

        /// <inheritdoc />
        public async Task<ResultadoOperacion<bool>> DesactivarMotivoAjusteAsync(string motivoId)
        {
            try
            {
                // The reason is deactivated rather than deleted. The repository's boolean decides
                // between success and failure.
                var exitoso = await _repositorioInventario.DesactivarMotivoAjusteAsync(motivoId);
                if (!exitoso)
                {
                    return ResultadoOperacion<bool>.Falla(TextoLocalizacion.Ai.lo, TextoLocalizacion.FA.lE, null, null);
                }

                return ResultadoOperacion<bool>.Exito(true, TextoLocalizacion.Aj.lp);
            }
            catch (Exception error)
            {
                return ResultadoOperacion<bool>.Falla(TextoLocalizacion.Ak.lq + error.Message, TextoLocalizacion.FA.cg, null, null);
            }
        }

        /// <inheritdoc />
        public async Task<ResultadoOperacion<IReadOnlyList<DtoMovimientoInventarioGlobal>>> ObtenerMovimientosGlobalesAsync(
            DtoFiltroMovimientosInventario filtro)
        {
            try
            {
                // The branch in the filter is treated as a suggestion and resolved like every
                // other branch parameter.
                var respuestaSucursal = await ResolverSucursalAsync(filtro.SucursalId);

                if (!respuestaSucursal.IsExito || string.IsNullOrWhiteSpace(respuestaSucursal.Datos))
                {
                    return ResultadoOperacion<IReadOnlyList<DtoMovimientoInventarioGlobal>>.Falla(
                        respuestaSucursal.Mensaje,
                        respuestaSucursal.CodigoError ?? TextoLocalizacion.FA.iX,
                        null,
                        null);
                }

                // The with expression produces a copy of the filter record whose SucursalId is the
                // resolved branch. The caller's filter object is left unchanged.
                var filtroFinal = filtro with { SucursalId = respuestaSucursal.Datos };

                var resultado = await _repositorioInventario.ObtenerMovimientosGlobalesAsync(filtroFinal);

                return ResultadoOperacion<IReadOnlyList<DtoMovimientoInventarioGlobal>>.Exito(
                    resultado,
                    TextoLocalizacion.yl.aR());
            }
            catch (Exception error)
            {
                return ResultadoOperacion<IReadOnlyList<DtoMovimientoInventarioGlobal>>.Falla(
                    TextoLocalizacion.Al.lr + error.Message,
                    TextoLocalizacion.FA.cg,
                    null,
                    null);
            }
        }
    }
}
