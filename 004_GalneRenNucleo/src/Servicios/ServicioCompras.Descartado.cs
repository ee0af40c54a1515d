// Losing copies of ServicioCompras members. This file is left out of the build.
// - From ServicioCompras.cs: the members written against the older data model (OrdenCompra.CompraId,
//   *Centavos, DetallesJson, DtoRegistrarCompra.Detalles/ComisionBanco..., repository methods that no
//   longer exist, MoneyConvert, OrdenInventario, Fiscal.GeneradorDocumentosCompra, ExcepcionBloqueante).
//   The interface members are built from the other pieces that bind to the current API.
// - From ServicioCompras.Cancelacion.cs: CorregirCostosOrdenAsync (DetalleOrdenCompraId, string costs, repository
//   methods that do not exist); CorregirCostosCompraAsync is built from ServicioCompras.CorreccionCostos.cs.
// - From ServicioCompras.CorreccionCostos.cs: RegistrarCompraAsync (the fuller copy in ServicioCompras.Registro.cs is kept) and
//   ExportarOrdenCompraPdfAsync (DtoCompraDetallada.OrdenCompra/Proveedor, an unnamed PDF generator and
//   PlataformaService exist nowhere); GenerarDocumentoPdfAsync is built from ServicioCompras.DocumentoPdf.cs.
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Utilidades;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Servicios;

public partial class ServicioCompras
{
    // ===== From ServicioCompras.cs =====
    /// <summary>
    /// Registra una entrada de compra completa al inventario.
    /// </summary>
    public async Task<ResultadoOperacion<string>> RegistrarCompraAsync(DtoRegistrarCompra dto)
    {
        // ===================================================================
        // VALIDACIONES DE NEGOCIO EN CAPA DE SERVICIO
        // ===================================================================
        bool eOrdenNueva = string.IsNullOrWhiteSpace(dto.OrdenId);

        // 1. Validar DTO
        var validacion = dto.Validar();
        // A failed DTO validation returns its own message and error code right away, before the
        // business settings or any repository are read.
        if (!validacion.EsExitoso)
            return ResultadoOperacion<string>.Falla(validacion.Mensaje!, validacion.Error);

        // The business settings are read once and reused three times: for the cost limits, for the
        // switch that allows absorbed costs on new orders, and for the dollar factor. When no
        // settings record exists, every limit check below is skipped.
        var configNegocio = await _repositorioNegocio!.ObtenerAsync();
        if (configNegocio != null && configNegocio.ConfigurarValidarMermaCantidadMaximaCompra)
        {
            // A limit of zero or less falls back to 10. For example, a setting of 0 with
            // ComisionBanco 12 fails, while a setting of 25 lets the same 12 through.
            int maxCant = configNegocio.ConfigurarMermaCantidadMaximaCompra > 0 ? configNegocio.ConfigurarMermaCantidadMaximaCompra : 10;
            // The bank commission, the platform commission and the tax amount are each checked
            // against the same limit, and the first one over it decides the message.
            if (dto.ComisionBanco > maxCant)
                return ResultadoOperacion<string>.Falla($"Comisión bancaria de ${dto.ComisionBanco:N2} excede el máximo configurado (${maxCant}).");
            if (dto.ComisionPlataforma > maxCant)
                return ResultadoOperacion<string>.Falla($"Comisión de plataforma de ${dto.ComisionPlataforma:N2} excede el máximo configurado (${maxCant}).");
            if (dto.TotalImpuesto > maxCant)
                return ResultadoOperacion<string>.Falla($"Impuestos/Flete de ${dto.TotalImpuesto:N2} exceden el máximo configurado (${maxCant}).");

            // This second amount check runs only when the first limit switch is also on. A
            // non-positive setting falls back to 1000.
            if (configNegocio.ConfigurarValidarMermaMontoMaximo)
            {
                decimal maxMonto = configNegocio.ConfigurarMermaMontoMaximo > 0 ? configNegocio.ConfigurarMermaMontoMaximo : 1000;
                if (dto.ComisionBanco > maxMonto) return ResultadoOperacion<string>.Falla($"No puedes absorber una comisión bancaria mayor a ${maxMonto:N2}.");
                if (dto.ComisionPlataforma > maxMonto) return ResultadoOperacion<string>.Falla($"No puedes absorber una comisión de plataforma mayor a ${maxMonto:N2}.");
                if (dto.TotalImpuesto > maxMonto) return ResultadoOperacion<string>.Falla($"No puedes absorber impuestos o costos logísticos mayores a ${maxMonto:N2}.");
            }
        }

        // This rule applies to new orders only. Edits of an existing order skip it and keep
        // whatever absorbed costs the DTO sends.
        if (eOrdenNueva)
        {
            // A missing settings record counts the same as a disabled switch, so any positive
            // commission or tax rejects the new purchase.
            if (configNegocio == null || !configNegocio.ConfigurarMermasEnCompra)
            {
                if (dto.ComisionBanco > 0 || dto.ComisionPlataforma > 0 || dto.TotalImpuesto > 0)
                    return ResultadoOperacion<string>.Falla("El registro de mermas y absorción de costos en compras está desactivado en ajustes (ConfigurarMermasEnCompra).");
            }
        }

        // 2. Obtener datos de sesión
        var (negocioId, sucursalId) = await ObtenerContextoSesionAsync();

        // 3. Preparar entidades
        OrdenCompra eOrden;
        // These two values are declared here because both the new-order branch and the edit branch
        // compute and store them.
        decimal decMermaBanco = 0, decMermaPlataforma = 0;

        // An empty or blank OrdenId means a new order. Any other value loads the stored order and
        // rewrites it.
        if (eOrdenNueva)
        {
            // CompraId UUID es la PK canónica; FolioCompra es dato de negocio con su correlativo propio.
            var folioCompra = await GenerarSiguienteFolioAsync();
            // A failed folio stops registration before any entity exists, so nothing has been
            // written at this point.
            if (!folioCompra.EsExitoso)
                return ResultadoOperacion<string>.Falla("No se pudo generar el folio de compra: " + folioCompra.Mensaje);

            decimal decMermaBancoCalculada = 0, decMermaPlataformaCalculada = 0;

            // An explicit MermaBanco above zero wins. Otherwise a positive ComisionBanco becomes
            // the merma, but under the "COSTO_COMPRA" currency mode the whole TotalCompra is used
            // instead. For example, commission 15 in "MXN" gives 15, while commission 15 in
            // "COSTO_COMPRA" with TotalCompra 2000 gives 2000.
            if (dto.MermaBanco > 0)
                decMermaBancoCalculada = dto.MermaBanco;
            else if (dto.ComisionBanco > 0)
                decMermaBancoCalculada = (dto.DivisaOperada == "COSTO_COMPRA") ? dto.TotalCompra : dto.ComisionBanco;

            // The platform merma follows the same order of precedence as the bank merma.
            if (dto.MermaPlataforma > 0)
                decMermaPlataformaCalculada = dto.MermaPlataforma;
            else if (dto.ComisionPlataforma > 0)
                decMermaPlataformaCalculada = (dto.DivisaOperada == "COSTO_COMPRA") ? dto.TotalCompra : dto.ComisionPlataforma;

            // The factor stays 1 unless three things hold: the settings flag is on, the currency
            // is "USD" or "EUR", and at least one merma is positive.
            decimal decFactorConversion = 1.0m;
            if (configNegocio != null && configNegocio.ConfigurarMultiplicarMermasPorDolar &&
                (dto.DivisaOperada == "USD" || dto.DivisaOperada == "EUR") &&
                (decMermaBancoCalculada > 0 || decMermaPlataformaCalculada > 0))
            {
                decFactorConversion = configNegocio.FactorConversionDolar;
                // A factor of zero or less is replaced by 1, so a bad setting never zeroes or
                // negates the merma.
                if (decFactorConversion <= 0) decFactorConversion = 1.0m;
            }

            // Both mermas use the same factor. For example, a bank merma of 15 with factor 17.5 is
            // stored as 262.5.
            decMermaBanco = decMermaBancoCalculada * decFactorConversion;
            decMermaPlataforma = decMermaPlataformaCalculada * decFactorConversion;

            // Under "COSTO_COMPRA" the exchange rate is forced to 1, whatever rate the DTO
            // carries.
            decimal geTasaRealValida = dto.TasaCambio;
            if (dto.DivisaOperada == "COSTO_COMPRA")
                geTasaRealValida = 1.0m;

            // The new order takes a fresh GUID as CompraId and the generated folio. It starts as
            // "Recibida", with Historial "Pendiente" and EstadoFinanciero "Sin Pago". Money goes
            // in as cents through MoneyConvert.ToCents, and the detail list is stored as JSON.
            // IdOperacionGeneral is not set here, so the save step generates one.
            eOrden = new OrdenCompra
            {
                CompraId = Guid.NewGuid().ToString(),
                FolioCompra = folioCompra.Datos!,
                NegocioId = negocioId,
                SucursalId = sucursalId,
                ProveedorId = dto.ProveedorId,
                TotalCompraCentavos = MoneyConvert.ToCents(dto.TotalCompra),
                SubtotalCompraCentavos = MoneyConvert.ToCents(dto.SubtotalCompra),
                MetodoPago = dto.MetodoPago,
                DetallesJson = System.Text.Json.JsonSerializer.Serialize(dto.Detalles),
                Observacion = dto.Observacion,
                UsuarioId = _appSesion.UsuarioId!,
                FechaOrden = DateTime.UtcNow,
                Estado = "Recibida",    // La compra ingresa directo al inventario
                Historial = "Pendiente",  // Flujo ERP: Pendiente en almacén
                EstadoFinanciero = "Sin Pago",
                
                // Registro de costos absorbidos ERP (snapshot)
                ComisionBancoCentavos = MoneyConvert.ToCents(dto.ComisionBanco),
                ComisionPlataformaCentavos = MoneyConvert.ToCents(dto.ComisionPlataforma),
                TotalImpuestoCentavos = MoneyConvert.ToCents(dto.TotalImpuesto),
                MermaBancoCentavos = MoneyConvert.ToCents(decMermaBanco),
                MermaPlataformaCentavos = MoneyConvert.ToCents(decMermaPlataforma),
                DivisaOperada = dto.DivisaOperada,
                TasaCambio = geTasaRealValida
            };
        }
        else
        {
            // EDICIÓN: Leer orden existente de SQL
            eOrden = await _repositorioCompras.ObtenerAsync(dto.OrdenId!) ?? throw new InvalidOperationException($"Orden {dto.OrdenId} no encontrada");

            // The lookup just above throws InvalidOperationException when the order is missing.
            // That throw sits outside the try block below, so it reaches the caller instead of
            // becoming a result. An EsEditable of null or 0 blocks the edit.
            if (eOrden.EsEditable == null || eOrden.EsEditable == 0)
                return ResultadoOperacion<string>.Falla("Esta orden no puede ser editada porque proviene de un origen automático (Recibo) o está finalizada.");

            // The edit path repeats the new-order merma rules exactly: explicit merma first, then
            // commission, then the COSTO_COMPRA substitution.
            decimal decMermaBancoCalculada = 0, decMermaPlataformaCalculada = 0;

            if (dto.MermaBanco > 0)
                decMermaBancoCalculada = dto.MermaBanco;
            else if (dto.ComisionBanco > 0)
                decMermaBancoCalculada = (dto.DivisaOperada == "COSTO_COMPRA") ? dto.TotalCompra : dto.ComisionBanco;

            if (dto.MermaPlataforma > 0)
                decMermaPlataformaCalculada = dto.MermaPlataforma;
            else if (dto.ComisionPlataforma > 0)
                decMermaPlataformaCalculada = (dto.DivisaOperada == "COSTO_COMPRA") ? dto.TotalCompra : dto.ComisionPlataforma;

            // The same three conditions gate the dollar factor on edits.
            decimal decFactorConversion = 1.0m;
            if (configNegocio != null && configNegocio.ConfigurarMultiplicarMermasPorDolar &&
                (dto.DivisaOperada == "USD" || dto.DivisaOperada == "EUR") &&
                (decMermaBancoCalculada > 0 || decMermaPlataformaCalculada > 0))
            {
                // A non-positive factor falls back to 1 here as well.
                decFactorConversion = configNegocio.FactorConversionDolar;
                if (decFactorConversion <= 0) decFactorConversion = 1.0m;
            }

            // The recalculated mermas replace the stored ones, even when the DTO sends zero.
            decMermaBanco = decMermaBancoCalculada * decFactorConversion;
            decMermaPlataforma = decMermaPlataformaCalculada * decFactorConversion;

            // Actualizar cabecera y totales
            eOrden.ProveedorId = dto.ProveedorId;
            // Only these header and total fields are overwritten. CompraId, FolioCompra,
            // NegocioId, FechaOrden and Estado keep their stored values.
            eOrden.TotalCompraCentavos = MoneyConvert.ToCents(dto.TotalCompra);
            eOrden.SubtotalCompraCentavos = MoneyConvert.ToCents(dto.SubtotalCompra);
            eOrden.MetodoPago = dto.MetodoPago;
            // The stored JSON is replaced wholesale by the incoming detail list, with no merge
            // against the old lines.
            eOrden.DetallesJson = System.Text.Json.JsonSerializer.Serialize(dto.Detalles);
            eOrden.Observacion = dto.Observacion;

            // Registro de costos absorbidos ERP (snapshot)
            eOrden.ComisionBancoCentavos = MoneyConvert.ToCents(dto.ComisionBanco);
            // The absorbed-cost snapshot is rebuilt from the DTO on every edit.
            eOrden.ComisionPlataformaCentavos = MoneyConvert.ToCents(dto.ComisionPlataforma);
            eOrden.TotalImpuestoCentavos = MoneyConvert.ToCents(dto.TotalImpuesto);
            eOrden.MermaBancoCentavos = MoneyConvert.ToCents(decMermaBanco);
            eOrden.MermaPlataformaCentavos = MoneyConvert.ToCents(decMermaPlataforma);
            // This mirrors the new-order rule: "COSTO_COMPRA" stores a rate of 1.
            eOrden.TasaCambio = dto.DivisaOperada == "COSTO_COMPRA" ? 1.0m : dto.TasaCambio;
            // The operation id comes from the DTO on edits, and it may be null. In that case the
            // save step below generates a new one.
            eOrden.IdOperacionGeneral = dto.IdOperacionGeneral;
            eOrden.DivisaOperada = dto.DivisaOperada;
        }



        // Validar sucursal de la sesión activa
        if (sucursalId == null)
            return ResultadoOperacion<string>.Falla("No se pudo determinar la sucursal de la sesión.");

        // 4. Ejecutar guardado y movimientos en Transacción Atómica del Repositorio
        try
        {
            // This operation id goes to GuardarCompraCompletaAsync for both new and edited orders.
            // It falls back to a fresh GUID when the order carries none.
            string idOperacionGeneral = eOrden.IdOperacionGeneral ?? Guid.NewGuid().ToString();

            // A new order needs only one save. No stock existed before it, so nothing has to be
            // reverted first.
            if (eOrdenNueva)
            {
                // NUEVA COMPRA
                var rGuardado = await _repositorioCompras.GuardarCompraCompletaAsync(eOrden, idOperacionGeneral);
                // A save failure is returned as a failure result, using the repository message
                // when it has one.
                if (!rGuardado.EsExitoso)
                    return ResultadoOperacion<string>.Falla(rGuardado.Mensaje ?? "Error al guardar la compra.");
            }
            else
            {
                // EDICIÓN DE COMPRA RECIBIDA
                // Arquitectura Clean: el servicio NO usa TransactionScope. Cada repo de escritura
                // maneja su propia transacción atómica interna. Los reverts por línea usan
                // RevertirEntradaInventarioAsync (atómico); el guardado usa GuardarCompraCompletaAsync.
                var detallesOriginales = (await _repositorioCompras.ObtenerDetallesAsync(eOrden.CompraId)).ToList();
                // Each previously saved line is reverted from stock one by one before the edited
                // order is saved. This keeps the edited quantities from adding on top of the old
                // ones.
                foreach (var old in detallesOriginales)
                {
                    // The product link is looked up with the session's NegocioId, while the revert
                    // call below uses the negocioId from the session context.
                    var prodEmp = await _repositorioCatalogo.ObtenerVinculoProductoEmpresaAsync(_appSesion.NegocioId!, old.ProductoId);
                    // A product with no link, or a link with no TipoManejo, is treated as
                    // "UNIDAD".
                    var tipoManejo = prodEmp?.TipoManejo ?? "UNIDAD";
                        
                    // Quantities are reverted in base units. For example, 3 boxes with
                    // FactorConversion 12 revert 36. A "PESO" product, or a line with no
                    // UnidadEntrada, reverts its raw Cantidad.
                    decimal oldRevert = old.Cantidad;
                    bool oldEsPresentacion = !string.IsNullOrWhiteSpace(old.UnidadEntrada);

                    if (tipoManejo != "PESO" && oldEsPresentacion && old.FactorConversion > 0)
                    {
                        oldRevert = old.Cantidad * old.FactorConversion;
                    }
                    
                    // Moves are tied to the order through codigoReferencia set to CompraId, and
                    // the session id is passed along.
                    var rRevert = await _repositorioInventario.RevertirEntradaInventarioAsync(
                        negocioId,
                        sucursalId,
                        old.ProductoId,
                        oldRevert,
                        codigoReferencia: eOrden.CompraId,
                        sesionId: _appSesion.SesionId
                    );
                    
                    // The first failed revert ends the method. Lines already reverted earlier in
                    // the loop stay reverted, because each revert call stands on its own and the
                    // loop does not re-apply them.
                    if (!rRevert.EsExitoso)
                    {
                        return ResultadoOperacion<string>.Falla($"Error de inventario al revertir '{old.ProductoNombre ?? old.ProductoId}': {rRevert.Mensaje}");
                    }
                }

                // Guardado de la compra editada
                var rGuardado = await _repositorioCompras.GuardarCompraCompletaAsync(eOrden, idOperacionGeneral);
                // The edited order is saved only after every old line has been reverted.
                if (!rGuardado.EsExitoso)
                    return ResultadoOperacion<string>.Falla(rGuardado.Mensaje ?? "Error al guardar la compra editada.");
            }

            // After a successful save, each line of the order's Detalles gets two draft price
            // records from the "Compra" source: a unit cost, written only when the subtotal is
            // positive, and a lot cost, written for every line.
            foreach (var det in eOrden.Detalles)
            {
                if (det.SubtotalCentavos > 0)
                {
                    // The unit price in cents is preferred. Otherwise the subtotal is divided by
                    // the quantity, with 1 used when the quantity is zero or less. For example, a
                    // subtotal of 12000 cents, a price of 0 and quantity 4 give 30.00.
                    decimal decCostoUnitario = det.PrecioUnitarioCentavos > 0 ? det.PrecioUnitarioCentavos / 100m : det.SubtotalCentavos / 100m / (det.Cantidad > 0 ? det.Cantidad : 1);
                    await _repositorioCatalogo.GuardarBorradorVisualizacionPrecioAsync(null, det.ProductoId, "CostoUnitario", "Compra", decCostoUnitario);
                }
                // CostoLote is written even for lines with a zero subtotal.
                await _repositorioCatalogo.GuardarBorradorVisualizacionPrecioAsync(null, det.ProductoId, "CostoLote", "Compra", MoneyConvert.ToDecimal(det.SubtotalCentavos));
            }

            // On success the caller receives the purchase folio, not the CompraId.
            return ResultadoOperacion<string>.Exito(eOrden.FolioCompra);
        }
        catch (Exception ex)
        {
            // Any exception thrown inside the try block, including from the repositories, is
            // wrapped by ExcepcionBloqueante with its message and the exception itself.
            return ResultadoOperacion<string>.ExcepcionBloqueante(ex.Message, ex);
        }
    }

    /// <summary>Obtiene el listado de compras históricas.</summary>
    public async Task<ResultadoOperacion<IEnumerable<DtoResumenCompra>>> ListarHistorialComprasAsync(int limite = 100)
    {
        try
        {
            // The limit is passed straight to the repository. The default is 100.
            var result = await _repositorioCompras.ObtenerHistorialAsync(limite);
            return ResultadoOperacion<IEnumerable<DtoResumenCompra>>.Exito(result);
        }
        catch (Exception ex)
        {
            // Repository exceptions are wrapped the same way as in the other queries of this
            // class.
            return ResultadoOperacion<IEnumerable<DtoResumenCompra>>.ExcepcionBloqueante(ex.Message, ex);
        }
    }

    /// <summary>Obtiene los detalles completos de una compra específica.</summary>
    public async Task<ResultadoOperacion<DtoCompraDetallada>> ObtenerDetalleCompraAsync(string ordenId)
    {
        try
        {
            // The repository returns null for an unknown id.
            var result = await _repositorioCompras.ObtenerDetalleAsync(ordenId);
            // A missing purchase becomes a failure whose message includes the id that was
            // requested.
            if (result == null)
                return ResultadoOperacion<DtoCompraDetallada>.Falla($"Compra no encontrada ({ordenId}).");
            return ResultadoOperacion<DtoCompraDetallada>.Exito(result);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<DtoCompraDetallada>.ExcepcionBloqueante(ex.Message, ex);
        }
    }

    /// <summary>
    /// Cancela una compra y ajusta el inventario revirtiendo las entradas.
    /// La reversión usa el CódigoReferencia (CompraId) para correlacionar los movimientos.
    /// </summary>
    public async Task<ResultadoOperacion<bool>> CancelarCompraAsync(string ordenId, string motivo)
    {
        try
        {
            // 1. Obtener la orden original
            var orden = await _repositorioCompras.ObtenerAsync(ordenId);
            // A missing order fails before any session or inventory work starts.
            if (orden == null)
                return ResultadoOperacion<bool>.Falla("Orden no encontrada.");

            // "Cancelada" and "Resuelta" are final states, so cancelling again is refused. Orders
            // in any other state than "Recibida" skip the stock revert and go straight to being
            // marked.
            if (orden.Estado == "Cancelada" || orden.Estado == "Resuelta")
                return ResultadoOperacion<bool>.Falla($"La compra ya se encuentra en estado '{orden.Estado}'.");

            // 2. Si la orden estaba en estado "Recibida", procesar el flujo tipo Saga (Compensación sin try-catch)
            if (orden.Estado == "Recibida")
            {
                // The stock revert needs a resolved branch. Without one, nothing is reverted or
                // marked.
                var (negocioId, sucursalId) = await ObtenerContextoSesionAsync();
                if (sucursalId == null)
                    return ResultadoOperacion<bool>.Falla("No se pudo determinar la sucursal de la sesión.");

                // The stored lines drive the revert. The order's JSON is not used here.
                var detallesOriginales = (await _repositorioCompras.ObtenerDetallesAsync(ordenId)).ToList();
                // The cache holds one TipoManejo per ProductoId, so a product that appears on
                // several lines is looked up only once.
                var cacheProductEmpresa = new Dictionary<string, string>();
                // Revert failures are collected here instead of stopping the loop, so the user
                // sees every product that lacks stock.
                var erroresParaUsuario = new List<string>();

                foreach (var det in detallesOriginales)
                {
                    // Only DetalleOrdenCompra entries expose UnidadEntrada and FactorConversion.
                    // Any other line type reverts its raw quantity.
                    var eDetalle = det as Dominio.Entidades.DetalleOrdenCompra;

                    if (!cacheProductEmpresa.TryGetValue(det.ProductoId, out string? tipoManejo))
                    {
                        var vinculo = await _repositorioCatalogo.ObtenerVinculoProductoEmpresaAsync(negocioId, det.ProductoId);
                        // Products with no link default to "UNIDAD".
                        tipoManejo = vinculo?.TipoManejo ?? "UNIDAD";
                        cacheProductEmpresa[det.ProductoId] = tipoManejo;
                    }

                    // A line counts as a presentation only when it is a DetalleOrdenCompra with a
                    // non-blank UnidadEntrada.
                    bool esPresentacion = eDetalle != null && !string.IsNullOrWhiteSpace(eDetalle.UnidadEntrada);
                    decimal cantidadARevertir = det.Cantidad;

                    // For example, 2 packs with factor 6 revert 12 base units. "PESO" products and
                    // lines with a zero factor keep the raw quantity.
                    if (tipoManejo != "PESO" && esPresentacion && eDetalle!.FactorConversion > 0)
                    {
                        cantidadARevertir = eDetalle.Cantidad * eDetalle.FactorConversion;
                    }

                    // Moves are tied to the order through ordenId as the reference. No session id
                    // is passed on this path.
                    var rRevert = await _repositorioInventario.RevertirEntradaInventarioAsync(
                        negocioId: _appSesion.NegocioId!,
                        sucursalId: sucursalId,
                        productoId: det.ProductoId,
                        cantidadARevertir: cantidadARevertir,
                        codigoReferencia: ordenId
                    );

                    // The product name is preferred in the message, with the ProductoId as a
                    // fallback.
                    if (!rRevert.EsExitoso)
                    {
                        string nombreProducto = det.ProductoNombre ?? det.ProductoId;
                        erroresParaUsuario.Add($"• {nombreProducto}: {rRevert.Mensaje}");
                    }
                }

                // When any line failed, the order is not marked as cancelled. Lines whose revert
                // succeeded in this loop are not put back here.
                if (erroresParaUsuario.Any())
                {
                    var mensajeLimpio = "No se pudo cancelar la compra porque no hay suficiente stock para revertir las entradas de los siguientes items:\n\n" + string.Join("\n", erroresParaUsuario);
                    // The message lists one bullet per product that failed.
                    return ResultadoOperacion<bool>.Falla(mensajeLimpio);
                }
            }

            // 3. Marcar compra como cancelada en BD
            var r = await _repositorioCompras.CancelarAsync(ordenId, _appSesion.UsuarioId!, motivo);
            // The "InventarioCompras" change is announced only after the repository confirms the
            // cancellation. A null notifier is skipped.
            if (r.EsExitoso)
            {
                _notificador?.NotificarCambio("InventarioCompras");
            }
            // The repository result, success or failure, is returned unchanged.
            return r;
        }
        catch (Exception ex)
        {
            // Exceptions from lookups, reverts or the cancel call are wrapped by
            // ExcepcionBloqueante.
            return ResultadoOperacion<bool>.ExcepcionBloqueante(ex.Message, ex);
        }
    }

    /// <summary>
    /// Edita los precios y totales de los detalles de una compra ya registrada, y recalcula el inventario.
    /// </summary>
    public async Task<ResultadoOperacion<bool>> CorregirCostosCompraAsync(string ordenId, List<DtoItemCorregirCosto> nuevosCostos)
    {
        try
        {
            // 1. Obtener la orden original
            var orden = await _repositorioCompras.ObtenerAsync(ordenId);
            // A missing order fails before anything is loaded or reverted.
            if (orden == null)
                return ResultadoOperacion<bool>.Falla("Orden no encontrada.");

            // Cancelled and resolved orders cannot have their costs corrected.
            if (orden.Estado == "Cancelada" || orden.Estado == "Resuelta")
                return ResultadoOperacion<bool>.Falla($"La compra se encuentra en estado '{orden.Estado}' y no puede editarse.");

            // The stored lines are loaded once. They are both reverted and then changed in place
            // with the new costs.
            var detallesOriginales = (await _repositorioCompras.ObtenerDetallesAsync(ordenId)).ToList();
            // The cache is declared outside the "Recibida" branch but is filled only inside it.
            var cacheProductEmpresa = new Dictionary<string, string>();

            // 2. Si la compra estaba Recibida, revertir stock SIN try-catch
            if (orden.Estado == "Recibida")
            {
                // A resolved branch is needed only for the revert. Orders in other states go
                // straight to the cost changes.
                var (negocioId, sucursalId) = await ObtenerContextoSesionAsync();
                if (sucursalId == null)
                    return ResultadoOperacion<bool>.Falla("No se pudo determinar la sucursal de la sesión.");

                // As in cancellation, every line is tried before failing, so the message lists
                // every product that is short of stock.
                var erroresParaUsuario = new List<string>();

                foreach (var det in detallesOriginales)
                {
                    // Lines that are not DetalleOrdenCompra revert their raw quantity.
                    var eDetalle = det as Dominio.Entidades.DetalleOrdenCompra;

                    if (!cacheProductEmpresa.TryGetValue(det.ProductoId, out string? tipoManejo))
                    {
                        var vinculo = await _repositorioCatalogo.ObtenerVinculoProductoEmpresaAsync(negocioId, det.ProductoId);
                        // An unlinked product defaults to "UNIDAD".
                        tipoManejo = vinculo?.TipoManejo ?? "UNIDAD";
                        cacheProductEmpresa[det.ProductoId] = tipoManejo;
                    }

                    // A line is a presentation only when it has a non-blank UnidadEntrada.
                    bool esPresentacion = eDetalle != null && !string.IsNullOrWhiteSpace(eDetalle.UnidadEntrada);
                    decimal cantidadARevertir = det.Cantidad;

                    // Presentation lines revert Cantidad times FactorConversion unless the product
                    // is handled by "PESO".
                    if (tipoManejo != "PESO" && esPresentacion && eDetalle!.FactorConversion > 0)
                    {
                        cantidadARevertir = eDetalle.Cantidad * eDetalle.FactorConversion;
                    }

                    // The revert is tied to the order through ordenId as the reference.
                    var rRevert = await _repositorioInventario.RevertirEntradaInventarioAsync(
                        negocioId: _appSesion.NegocioId!,
                        sucursalId: sucursalId,
                        productoId: det.ProductoId,
                        cantidadARevertir: cantidadARevertir,
                        codigoReferencia: ordenId
                    );

                    // Each failure records the product name, or the ProductoId when no name is
                    // stored.
                    if (!rRevert.EsExitoso)
                    {
                        string nombreProducto = det.ProductoNombre ?? det.ProductoId;
                        erroresParaUsuario.Add($"• {nombreProducto}: {rRevert.Mensaje}");
                    }
                }

                // Any revert failure stops the correction before costs change. Reverts that
                // succeeded earlier in the loop stay applied.
                if (erroresParaUsuario.Any())
                {
                    var mensajeLimpio = "No se pudo corregir costos de la compra debido a faltante de stock para revertir:\n\n" + string.Join("\n", erroresParaUsuario);
                    return ResultadoOperacion<bool>.Falla(mensajeLimpio);
                }
            }

            // 3. Mutar objetos en memoria y calcular subtotales unitarios corregidos
            foreach (var nuevo in nuevosCostos)
            {
                // New costs are matched to lines by ProductoId, and only the first matching line
                // is updated. Entries for products that are not on the order are ignored.
                var det = detallesOriginales.FirstOrDefault(d => d.ProductoId == nuevo.ProductoId);
                if (det == null) continue;

                // Only a DetalleOrdenCompra carries the discount, freight and list-price fields
                // updated below.
                var eDetalleMutable = det as Dominio.Entidades.DetalleOrdenCompra;

                int nCostoNuevoCent = MoneyConvert.ToCents(nuevo.CostoNuevo);
                // The unit price in cents is replaced on every matched line, whatever its type.
                det.PrecioUnitarioCentavos = nCostoNuevoCent;

                if (eDetalleMutable != null)
                {
                    // The new cost is written both as the new cost and as the new list price.
                    eDetalleMutable.CostoNuevoCentavos = nCostoNuevoCent;
                    eDetalleMutable.PrecioListaNuevoCentavos = nCostoNuevoCent;

                    // A null discount in the request keeps the line's current discount in cents. A
                    // value replaces it.
                    int decDescCompraMutableCent = nuevo.DescuentoCompraMutable != null
                        ? MoneyConvert.ToCents(nuevo.DescuentoCompraMutable.Value)
                        : eDetalleMutable.DescuentoCompraCentavos;
                    eDetalleMutable.DescuentoCompraCentavos = decDescCompraMutableCent;

                    // Prorated freight follows the same keep-or-replace rule as the discount.
                    int decFletePromCent = nuevo.FleteProrrateadoMutable != null
                        ? MoneyConvert.ToCents(nuevo.FleteProrrateadoMutable.Value)
                        : eDetalleMutable.FleteProrrateadoCentavos;
                    eDetalleMutable.FleteProrrateadoCentavos = decFletePromCent;
                }

                // The quantity is multiplied by the new unit cost before converting to cents.
                int nSubtotalItemCent = MoneyConvert.ToCents(det.Cantidad * nuevo.CostoNuevo);

                if (eDetalleMutable != null)
                {
                    // The discount is subtracted, the freight is added, and the result is floored
                    // at zero. For example, 10 units at 25.50 give 25500 cents; minus 1000 of
                    // discount plus 500 of freight gives 25000.
                    nSubtotalItemCent = Math.Max(0, nSubtotalItemCent - eDetalleMutable.DescuentoCompraCentavos + eDetalleMutable.FleteProrrateadoCentavos);
                }

                // Lines without a matching request keep their old subtotal, and that old subtotal
                // still counts toward the total.
                det.SubtotalCentavos = nSubtotalItemCent;
            }

            // Actualizar detalles en la orden original
            orden.Detalles = detallesOriginales.ToList();
            // The order total is the plain sum of the line subtotals in cents.
            orden.TotalCompraCentavos = orden.Detalles.Sum(d => d.SubtotalCentavos);

            // Each line is turned into a DtoDetalleCompra and serialized. The JSON is read back
            // below to build the DTO for registration.
            string nuDetallesJson = System.Text.Json.JsonSerializer.Serialize(orden.Detalles.Select(d =>
            {
                var eDet = d as Dominio.Entidades.DetalleOrdenCompra;
                // Lines that are not DetalleOrdenCompra get zero discount and freight and a factor
                // of 1.
                return new DtoDetalleCompra
                {
                    ProductoId = d.ProductoId,
                    ProductoNombre = d.ProductoNombre,
                    Cantidad = d.Cantidad,
                    CostoUnitario = d.PrecioUnitario,
                    SubtotalLinea = d.Subtotal,
                    DescuentoCompra = eDet?.DescuentoCompra ?? 0m,
                    DescuentoCompraCentavos = eDet?.DescuentoCompraCentavos ?? 0,
                    FleteProrrateado = eDet?.FleteProrrateado ?? 0m,
                    FleteProrrateadoCentavos = eDet?.FleteProrrateadoCentavos ?? 0,
                    
                    ListaId = eDet?.ListaId,
                    NombreLista = eDet?.NombreLista,
                    PrecioListaNuevo = eDet?.PrecioListaNuevo,
                    PrecioListaNuevoCentavos = eDet?.PrecioListaNuevoCentavos ?? 0,

                    // Conservar ajustes de utilidad para NO codearlos a cero en edición
                    NombreTarifa = eDet?.NombreListaUtilidad,
                    ValorMermaPreviaSalida = eDet?.MargenUtilidadUnidad,
                    AjustePrecioVenta = eDet?.NuevoPrecioVenta != null,
                    PrecioVentaAjustado = ((double?)eDet?.NuevoPrecioVenta)?.ToString(),
                    UnidadId = eDet?.UnidadId,
                    FactorConversion = eDet?.FactorConversion ?? 1m
                };
            }));

            // Setting OrdenId sends RegistrarCompraAsync down its edit path. That path checks
            // EsEditable, reverts the stored lines from stock and saves the order again.
            var dtoFinal = new DtoRegistrarCompra
            {
                OrdenId = orden.CompraId,
                ProveedorId = orden.ProveedorId,
                TotalCompra = MoneyConvert.ToDecimal(orden.TotalCompraCentavos),
                MetodoPago = orden.MetodoPago,
                Detalles = System.Text.Json.JsonSerializer.Deserialize<List<DtoDetalleCompra>>(nuDetallesJson) ?? new List<DtoDetalleCompra>(),
                Observacion = orden.Observacion
            };

            // Usar RegistrarCompraAsync para unificar validaciones, transacciones y actualización automática de Utilidades
            var resultado = await RegistrarCompraAsync(dtoFinal);
            // The change is announced only when the registration succeeds.
            if (resultado.EsExitoso)
            {
                _notificador?.NotificarCambio("InventarioCompras");
            }
            // The folio returned by registration is dropped, and only success or the failure
            // message is kept.
            return resultado.EsExitoso
                ? ResultadoOperacion<bool>.Exito(true)
                : ResultadoOperacion<bool>.Falla(resultado.Mensaje);
        }
        catch (Exception ex)
        {
            // Exceptions from the lookups or the revert are wrapped. Failures from registration
            // come back as results, not exceptions.
            return ResultadoOperacion<bool>.ExcepcionBloqueante(ex.Message, ex);
        }
    }

    /// <summary>
    /// Genera el siguiente Folio de Compra.
    /// </summary>
    public async Task<ResultadoOperacion<string>> GenerarSiguienteFolioAsync()
    {
        // When a folio service is injected, it alone produces the folio, using the series "COM".
        if (_servicioFolio != null)
        {
            return await _servicioFolio.GenerarSiguienteFolioAsync("COM");
        }

        // Without a folio service, the next folio is derived from the latest purchase in the
        // history.
        try
        {
            // Only one history row is requested, and the repository's ordering decides which one
            // it is.
            var ordenes = await _repositorioCompras.ObtenerHistorialAsync(1);
            var ultima = ordenes.FirstOrDefault();
            // With an empty history, null is passed to GenerarFolioCompra.
            string folio = GalneRen.Nucleo.Dominio.Entidades.OrdenCompra.GenerarFolioCompra(ultima?.FolioCompra);
            return ResultadoOperacion<string>.Exito(folio);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<string>.ExcepcionBloqueante(ex.Message, ex);
        }
    }

    /// <summary>
    /// [LEGADO v2.2] Recibe una orden de compra existente y actualiza inventario.
    /// No se utiliza en el flujo actual. Preservado como interfaz pública.
    /// </summary>
    public async Task<ResultadoOperacion<bool>> RecibirPedidoAsync(string ordenId)
    {
        try
        {
            // The order is read by its id.
            var orden = await _repositorioCompras.ObtenerAsync(ordenId);
            if (orden == null) return ResultadoOperacion<bool>.Falla("Orden no encontrada.");
            // Only orders in "Pedido" can be received. Every other state is refused with the same
            // message.
            if (orden.Estado != "Pedido") return ResultadoOperacion<bool>.Falla("Esta orden ya fue recibida, está en tránsito o cancelada.");

            var (negocioId, sucursalId) = await ObtenerContextoSesionAsync();
            // A branch is required because the inventory entry is booked against it.
            if (sucursalId == null) return ResultadoOperacion<bool>.Falla("No se pudo determinar la sucursal.");

            // A null JSON column is treated as an empty list, so an order with no lines still
            // completes with an empty inventory entry.
            var detallesJson = System.Text.Json.JsonSerializer.Deserialize<List<DtoDetalleCompra>>(orden.DetallesJson ?? "[]") ?? new List<DtoDetalleCompra>();

            // 1. Trasladar a inventario por medio de orden de inventario de tipo Entrada
            var eInv = new Dominio.Entidades.OrdenInventario
            {
                InventarioId = Guid.NewGuid().ToString(),
                NegocioId = _appSesion.NegocioId!,
                SucursalId = sucursalId,
                UsuarioId = _appSesion.UsuarioId!,
                TipoOrden = "Entrada",
                FolioReferencia = orden.FolioCompra,
                FechaOrden = orden.FechaOrden,
                FechaAplicacion = DateTime.UtcNow,
                Estado = "Recibida",
                SesionId = _appSesion.SesionId
            };

            // Two lists are filled together in the loop: the inventory lines to book, and the
            // enriched JSON lines to store back on the order.
            var eDetallesInv = new List<Dominio.Entidades.DetalleOrdenInventario>();
            var detallesJsonEnriquecidos = new List<DtoDetalleCompra>();

            foreach (var det in detallesJson)
            {
                // The product link supplies the handling type and the default base unit.
                var vinculo = await _repositorioCatalogo.ObtenerVinculoProductoEmpresaAsync(_appSesion.NegocioId!, det.ProductoId!);
                string tipoManejo = vinculo?.TipoManejo ?? "UNIDAD";
                // The handling type is written onto the JSON line so it is stored with the order.
                det.ManejoPeso = tipoManejo;
                // An existing UnidadId is kept. Only a missing one takes the product's base
                // inventory unit.
                if (det.UnidadId == null)
                {
                    det.UnidadId = vinculo?.UnidadBaseInventarioId;
                }

                // A line is a presentation when it has a non-blank UnidadEntrada.
                bool tienePresentacion = !string.IsNullOrWhiteSpace(det.UnidadEntrada);
                decimal cantidadInv = det.Cantidad;
                
                // For non-"PESO" presentation lines with a positive factor, the base quantity is
                // both recorded as UnidadCalculada and booked. For example, 4 cases with factor 24
                // book 96.
                if (tipoManejo != "PESO" && tienePresentacion && det.FactorConversion > 0)
                {
                    det.UnidadCalculada = det.Cantidad * det.FactorConversion;
                    cantidadInv = det.UnidadCalculada.Value;
                }

                // Limpiar los vínculos de lote para que SQL los asigne de nuevo
                det.LoteId = null;
                // Lot and detail links are cleared so the receipt does not carry references from
                // an earlier state.
                det.LoteConsumidoId = null;
                det.NumeroLoteConsumido = null;
                det.DetalleId = null;
                det.ExistenteAntes = null;
                det.ExistenteDespues = null;

                // The line is kept for the JSON that is stored back on the order.
                detallesJsonEnriquecidos.Add(det);

                // The inventory line keeps the incoming unit as UnidadOrigen, along with expiry
                // and shelf-life data.
                eDetallesInv.Add(new Dominio.Entidades.DetalleOrdenInventario
                {
                    ProductoId = det.ProductoId!,
                    Cantidad = cantidadInv,
                    FechaVencimiento = det.FechaVencimiento,
                    VidaUtilMeses = det.VidaUtilMeses,
                    EsEntradaAdministrativa = det.EsEntradaAdministrativa,
                    UnidadOrigen = det.UnidadEntrada
                });
            }
            
            // Update de cabecera físico Spec01 mutando directamente el objeto orden
            orden.Historial = "Finalizada";
            // The order header is changed in memory here and stored by GuardarAsync below.
            orden.Estado = "Recibida";

            // Asignar nombre automático a las líneas sin producto
            int nHoses = 1;
            // Lines flagged ProductoSinId get numbered names in order. For example, two such lines
            // become "P-1 (AUTO)" and "P-2 (AUTO)".
            foreach (var item in detallesJsonEnriquecidos)
            {
                if (item.ProductoSinId)
                {
                    item.ProductoNombre = $"P-{nHoses} (AUTO)";
                    nHoses++;
                }
            }

            // The stored JSON is replaced by the enriched lines, including the computed quantities
            // and the cleared links.
            orden.DetallesJson = System.Text.Json.JsonSerializer.Serialize(detallesJsonEnriquecidos);

            // Acción Atómica 1: Batch Entrada Inventario
            var rInv = await _repositorioInventario.CrearOrdenConDetallesAsync(eInv, eDetallesInv);
            // The inventory entry is created first. If it fails, the order is left untouched.
            if (!rInv.EsExitoso) return ResultadoOperacion<bool>.Falla(rInv.Mensaje);

            // Acción Atómica 2: Batch Facturación Compra FIFO
            var rOrdenSql = await _repositorioCompras.GuardarAsync(orden);
            // If saving the order fails, the inventory entry created just above is not undone
            // here.
            if (!rOrdenSql.EsExitoso) return ResultadoOperacion<bool>.Falla(rOrdenSql.Mensaje);

            // Success carries only true.
            return ResultadoOperacion<bool>.Exito(true);
        }
        catch (Exception ex)
        {
            // Exceptions during deserialization, lookups or saving are wrapped by
            // ExcepcionBloqueante.
            return ResultadoOperacion<bool>.ExcepcionBloqueante(ex.Message, ex);
        }
    }

    /// <summary>
    /// Genera el documento PDF oficial de la compra mediante el IGeneradorDocumentosCompra.
    /// </summary>
    public async Task<ResultadoOperacion<string>> GenerarDocumentoPdfAsync(string ordenId, string? rutaDestino = null)
    {
        try
        {
            // The same query the UI uses supplies the data for the document.
            var detalle = await ObtenerDetalleCompraAsync(ordenId);
            // A failed query, or a successful one with no data, both become a failure.
            if (!detalle.EsExitoso || detalle.Datos == null)
                return ResultadoOperacion<string>.Falla(detalle.Mensaje ?? "No se pudo obtener el detalle de la compra.");

            // The session context ids fill the negocio and sucursal header texts, with fallbacks
            // below when they are null.
            var (negocio, sucursal) = await ObtenerContextoSesionAsync();

            // The summary maps TotalFinanciero to TotalCompra and falls back to the order id for
            // the id and folio. The user name is always "Operador".
            var resumen = new DtoResumenCompra
            {
                OrdenId = detalle.Datos.CompraId ?? ordenId,
                FolioCompra = detalle.Datos.FolioCompra ?? ordenId,
                FechaOrden = detalle.Datos.FechaOrden,
                ProveedorId = detalle.Datos.ProveedorId ?? "",
                ProveedorNombre = detalle.Datos.ProveedorNombre ?? "Desconocido",
                TotalCompra = detalle.Datos.TotalFinanciero,
                MetodoPago = detalle.Datos.MetodoPago ?? "",
                Estado = detalle.Datos.Estado ?? "",
                NombreSucursal = detalle.Datos.NombreSucursal ?? sucursal ?? "Sucursal",
                UsuarioNombre = "Operador"
            };

            // Each item is mapped to a detail DTO. AjustePrecioVenta is set only when the new sale
            // price is above zero. The price texts come from nullable values, so a missing price
            // becomes an empty string.
            var detallesDto = detalle.Datos.Items.Select(i => new DtoDetalleCompra
            {
                ProductoId = i.ProductoId ?? "",
                ProductoNombre = i.ProductoNombre,
                Cantidad = i.Cantidad,
                CostoUnitario = i.PrecioCompraUnitario,
                SubtotalLinea = i.Financiero.SubtotalLinea,
                NumeroLote = i.NumeroLote,
                FechaVencimiento = i.FechaVencimiento,
                ListaId = i.Financiero.ListaPrecioId,
                NombreLista = i.Financiero.NombreListaPrecio,
                PrecioListaNuevo = i.Financiero.PrecioVentaNuevo,
                AjustePrecioVenta = i.Financiero.PrecioVentaNuevo.HasValue && i.Financiero.PrecioVentaNuevo.Value > 0,
                PrecioVentaAjustado = i.Financiero.PrecioVentaNuevo.ToString(),
                PrecioVentaEmpAjustado = i.Financiero.PrecioVentaEmpNuevo.ToString(),
                PrecioVentaBloqueAjustado = i.Financiero.PrecioVentaBloqueNuevo.ToString(),
                NombreTarifa = i.Financiero.NombreTarifaUtilidad,
                ValorMermaPreviaSalida = i.Financiero.MargenUtilidad,
                EsMas = i.Financiero.EdePixA == "MAS",
                UnidadId = i.UnidadId,
                FactorConversion = i.Financiero.FactorConversion ?? 1m,
                ManejoPeso = i.ManejoPeso
            }).ToList();
            // The generator always receives "Unidad" as the processor and a non-quotation flag.
            var procesador = "Unidad";
            // The generator returns the PDF as bytes, and they are written to disk below.
            var pdf = Fiscal.GeneradorDocumentosCompra.GenerarPdf(resumen, detallesDto, negocio ?? "Mi Negocio", sucursal ?? "Matriz", procesador, esCotizacion: false);

            // Without a destination, the file goes to the user's Desktop as Compra_{folio}.pdf.
            string ruta = rutaDestino ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), $"Compra_{resumen.FolioCompra}.pdf");
            // WriteAllBytesAsync replaces any existing file with the same path.
            await File.WriteAllBytesAsync(ruta, pdf);

            // The caller receives the full path of the written file.
            return ResultadoOperacion<string>.Exito(ruta);
        }
        catch (Exception ex)
        {
            // Errors from the query, the generator or the file write are wrapped by
            // ExcepcionBloqueante.
            return ResultadoOperacion<string>.ExcepcionBloqueante(ex.Message, ex);
        }
    }

    /// <summary>
    /// Obtiene la lista de sucursales disponibles para configurar precios sugeridos.
    /// </summary>
    public async Task<ResultadoOperacion<IEnumerable<DtoSucursalAjustePrecio>>> ObtenerSucursalesAjustePrecioAsync()
    {
        try
        {
            // A missing business repository becomes a failure result instead of a null
            // dereference.
            if (_repositorioNegocio == null)
                return ResultadoOperacion<IEnumerable<DtoSucursalAjustePrecio>>.Falla("Acceso a repositorio de negocios no configurado.");

            // Every branch of the session business is listed.
            var sucursalesNegocio = await _repositorioNegocio.ObtenerTodasSucursalesAsync(_appSesion.NegocioId!);
            // The session branch id marks which entry is the current one.
            var sucursalActualId = _appSesion.SucursalId;

            // The current branch is flagged by exact string equality of the ids.
            var resultado = sucursalesNegocio
                .Select(s => new DtoSucursalAjustePrecio
                {
                    SucursalId = s.SucursalId,
                    Nombre = s.Nombre,
                    EsSucursalActual = s.SucursalId == sucursalActualId
                })
                .ToList();

            // An empty branch list is still a success.
            return ResultadoOperacion<IEnumerable<DtoSucursalAjustePrecio>>.Exito(resultado);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<IEnumerable<DtoSucursalAjustePrecio>>.ExcepcionBloqueante(ex.Message, ex);
        }
    }

    /// <summary>Obtiene el historial de compras con costos por producto.</summary>
    public async Task<ResultadoOperacion<IEnumerable<DtoHistorialCompraProducto>>> ObtenerComprasPorProductoAsync(string productoId, int limite = 50, string? sucursalId = null)
    {
        try
        {
            // Product, limit and branch filter go straight to the repository, with a default limit
            // of 50.
            var lista = await _repositorioCompras.ObtenerComprasPorProductoAsync(productoId, limite, sucursalId);
            return ResultadoOperacion<IEnumerable<DtoHistorialCompraProducto>>.Exito(lista);
        }
        catch (Exception ex)
        {
            // Repository exceptions are wrapped by ExcepcionBloqueante.
            return ResultadoOperacion<IEnumerable<DtoHistorialCompraProducto>>.ExcepcionBloqueante(ex.Message, ex);
        }
    }

    /// <summary>
    /// The repository lists the price tariffs affected by moving from the previous cost to the new
    /// one. The result is copied into a List for the caller.
    /// </summary>
    public async Task<ResultadoOperacion<List<DtoTarifaAfectadaCompra>>> ObtenerTarifasAfectadasPorCostoAsync(string productoId, decimal nuevoCosto, decimal costoAnterior = 0m, string? sucursalId = null)
    {
        try
        {
            // The previous cost defaults to 0 when the caller omits it.
            var dtos = await _repositorioCompras.ObtenerTarifasAfectadasPorCostoAsync(productoId, nuevoCosto, costoAnterior, sucursalId);
            return ResultadoOperacion<List<DtoTarifaAfectadaCompra>>.Exito(dtos.ToList());
        }
        catch (Exception ex)
        {
            // Exceptions are wrapped the same way as in the other queries.
            return ResultadoOperacion<List<DtoTarifaAfectadaCompra>>.ExcepcionBloqueante(ex.Message, ex);
        }
    }

    /// <summary>Obtiene sugerencias de abastecimiento para productos en stock bajo o agotado.</summary>
    public async Task<ResultadoOperacion<IEnumerable<DtoSugerenciaAbastecimiento>>> ObtenerSugerenciasAbastecimientoAsync(string? proveedorId = null)
    {
        try
        {
            // Suggestions are scoped to the business and branch resolved from the session.
            var (negocioId, sucursalId) = await ObtenerContextoSesionAsync();
            // When no branch resolves, this returns an empty success rather than a failure.
            if (sucursalId == null) return ResultadoOperacion<IEnumerable<DtoSugerenciaAbastecimiento>>.Exito(Array.Empty<DtoSugerenciaAbastecimiento>());

            // A null proveedorId is passed through as it is.
            var sugerencias = await _repositorioCompras.ObtenerSugerenciasAbastecimientoAsync(negocioId, sucursalId, proveedorId);
            return ResultadoOperacion<IEnumerable<DtoSugerenciaAbastecimiento>>.Exito(sugerencias);
        }
        catch (Exception ex)
        {
            // Repository exceptions are wrapped by ExcepcionBloqueante.
            return ResultadoOperacion<IEnumerable<DtoSugerenciaAbastecimiento>>.ExcepcionBloqueante(ex.Message, ex);
        }
    }

    /// <summary>
    /// Callers use the returned pair to scope their work, and they treat a null branch as a reason
    /// to stop.
    /// </summary>
    private async Task<(string? NegocioId, string? SucursalId)> ObtenerContextoSesionAsync()
    {
        var nSucSesion = _appSesion.SucursalId ?? null;
        // The business record supplies its id and its branch list.
        var negocio = await _repositorioNegocio!.ObtenerAsync();
        // When no business record exists, the branch id, or "NEG_INV" when that is null, is
        // returned in the business slot.
        if (negocio == null) return (nSucSesion ?? "NEG_INV", nSucSesion);
        // The session branch is matched against trimmed branch ids, and only the stored side is
        // trimmed before the ordinal comparison.
        var suc = nSucSesion != null ? negocio.Sucursales.FirstOrDefault(x => string.Equals(x.SucursalId?.Trim(), nSucSesion)) : null;
        // An unmatched session branch yields a null branch id even though the business id is
        // present.
        return (negocio.NegocioId, suc?.SucursalId);
    }

    // ===== From ServicioCompras.Cancelacion.cs =====
    // ================================================================================================
    // CORRECCION DE COSTOS
    // ================================================================================================

    public async Task<ResultadoOperacion<bool>> CorregirCostosOrdenAsync(
        string ordenCompraId,
        List<DtoItemCorregirCosto> itemsCosto)
    {
        // A blank id fails before any lookup.
        if (string.IsNullOrWhiteSpace(ordenCompraId))
        {
            return ResultadoOperacion<bool>.Falla(GalneRen.Nucleo.Textos.Servicios.Mx036);
        }

        // An unknown order id fails with its own message.
        OrdenCompra? orden = await OrdenesCompras.ObtenerOrdenPorIdAsync(ordenCompraId);
        if (orden == null)
        {
            return ResultadoOperacion<bool>.Falla(GalneRen.Nucleo.Textos.Servicios.Mx037);
        }

        // Only orders whose state matches the Comprada description, ignoring case, can be
        // corrected.
        if (!string.Equals(orden.Estado, EstadoOrdenCompra.Comprada.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase))
        {
            return ResultadoOperacion<bool>.Falla(GalneRen.Nucleo.Textos.Servicios.Mx038, GalneRen.Nucleo.Textos.Servicios.Mx039);
        }

        // A null or empty request list is refused before the lines are loaded.
        if (itemsCosto == null || itemsCosto.Count == 0)
        {
            return ResultadoOperacion<bool>.Falla(GalneRen.Nucleo.Textos.Servicios.Mx040);
        }

        // The stored lines are loaded once so each request can be checked against them.
        IEnumerable<DetalleOrdenCompra> detallesExistentesEnum = await OrdenesCompras.ObtenerDetallesOrdenAsync(ordenCompraId);
        List<DetalleOrdenCompra> detallesExistentes = detallesExistentesEnum.ToList();

        // Lines are indexed by DetalleOrdenCompraId. ToDictionary throws ArgumentException if two
        // stored lines share an id.
        var dictExistentes = detallesExistentes.ToDictionary(d => d.DetalleOrdenCompraId, d => d);

        // Problems are collected per item instead of aborting, so the other items still go
        // through.
        var itemsInvalidos = new List<string>();

        foreach (DtoItemCorregirCosto item in itemsCosto)
        {
            // An id that is not among this order's lines is reported and skipped.
            if (!dictExistentes.TryGetValue(item.DetalleOrdenCompraId, out DetalleOrdenCompra? detalleOriginal))
            {
                itemsInvalidos.Add($"{item.DetalleOrdenCompraId}{GalneRen.Nucleo.Textos.Servicios.Mx041}");
                continue;
            }

            // The cost must be non-blank, must parse as an invariant-culture decimal, and must be
            // greater than zero. For example, "12.50" passes, while "0" and "abc" are reported.
            if (string.IsNullOrWhiteSpace(item.NuevoCostoUnitario) ||
                !item.NuevoCostoUnitario.TryParseComoDecimalInvariante(out decimal nuevoCosto) ||
                nuevoCosto <= 0)
            {
                itemsInvalidos.Add($"{detalleOriginal.ProductoId}{GalneRen.Nucleo.Textos.Servicios.Mx042}");
                continue;
            }

            // Actualizar linea de detalle
            decimal nuevoSubtotal = nuevoCosto * detalleOriginal.Cantidad;

            // The replacement line carries only the ids, quantity, new cost and subtotal. For
            // example, 4 units at 12.50 give a subtotal of 50.
            DetalleOrdenCompra detalleActualizado = new()
            {
                DetalleOrdenCompraId = detalleOriginal.DetalleOrdenCompraId,
                OrdenCompraId = detalleOriginal.OrdenCompraId,
                ProductoId = detalleOriginal.ProductoId,
                SucursalId = detalleOriginal.SucursalId,
                Cantidad = detalleOriginal.Cantidad,
                CostoUnitario = nuevoCosto,
                Subtotal = nuevoSubtotal
            };

            // A false result from the update reports the product and skips the product cost
            // recalculation.
            bool detalleActualizadoOk = await OrdenesCompras.ActualizarDetalleOrdenAsync(detalleActualizado);

            // Only lines that updated successfully move on to recalculating the product cost.
            if (!detalleActualizadoOk)
            {
                itemsInvalidos.Add($"{detalleOriginal.ProductoId}{GalneRen.Nucleo.Textos.Servicios.Mx043}");
                continue;
            }

            // Recalcular costo del producto
            await Productos.RecalcularCostoProductoAsync(detalleOriginal.ProductoId);
        }

        // Recalcular total de la orden (suma de detalles ya actualizados)
        IEnumerable<DetalleOrdenCompra> detallesActualizadosEnum = await OrdenesCompras.ObtenerDetallesOrdenAsync(ordenCompraId);
        // The lines are reloaded after the updates, so the total includes untouched lines too.
        List<DetalleOrdenCompra> detallesActualizados = detallesActualizadosEnum.ToList();
        // The new order total is the sum of every stored subtotal.
        decimal nuevoTotalOrden = detallesActualizados.Sum(d => d.Subtotal);

        // The order total is rewritten even when every item failed.
        await Compras.ActualizarTotalOrdenAsync(ordenCompraId, nuevoTotalOrden);

        // Partial failures still return success, with a message that gives the number of requested
        // items and the joined problems.
        if (itemsInvalidos.Any())
        {
            string resumen = string.Join(GalneRen.Nucleo.Textos.Servicios.Mx044, itemsInvalidos);
            return ResultadoOperacion<bool>.Exito(
                true,
                $"{GalneRen.Nucleo.Textos.Servicios.Mx045}{itemsCosto.Count} {GalneRen.Nucleo.Textos.Servicios.Mx046}{resumen}");
        }

        // When every item applied, the plain success message is returned.
        return ResultadoOperacion<bool>.Exito(true, GalneRen.Nucleo.Textos.Servicios.Mx047);
    }

    // ===== From ServicioCompras.CorreccionCostos.cs =====
        public async Task<ResultadoOperacion<string>> RegistrarCompraAsync(DtoRegistrarCompra dto)
        {
            // Every failure here, including exceptions, comes back as a result with an error code.
            try
            {
                // Both a business id and a user id must come from the session.
                var (negocioId, usuarioId) = await ObtenerUsuarioEnSesionAsync();

                if (string.IsNullOrEmpty(negocioId) || string.IsNullOrEmpty(usuarioId))
                    return ResultadoOperacion<string>.Falla("No hay usuario en sesión activa.", CodigosError.Validacion);

                // The destination branch is resolved from the DTO for this user, and that step's
                // error code is passed through.
                var resSuc = await ObtenerSucursalDelUsuarioAsync(dto.SucursalIdDestino, usuarioId);
                if (!resSuc.IsExito) return ResultadoOperacion<string>.Falla(resSuc.Mensaje, resSuc.CodigoError ?? CodigosError.Validacion);

                // From here on, the resolved branch id is used for the order.
                string sucursalId = resSuc.Datos;

                // A supplier is required.
                if (string.IsNullOrWhiteSpace(dto.ProveedorId)) return ResultadoOperacion<string>.Falla("Debe seleccionar un proveedor.", CodigosError.Validacion);
                // At least one line is required.
                if (dto.Partidas == null || !dto.Partidas.Any()) return ResultadoOperacion<string>.Falla("Debe agregar al menos un producto.", CodigosError.Validacion);

                OrdenCompra? ordenExistente = null;
                // An existing order is loaded only when the DTO names one.
                if (!string.IsNullOrWhiteSpace(dto.OrdenId))
                {
                    ordenExistente = await _repositorioCompras.ObtenerOrdenPorIdAsync(dto.OrdenId);
                }

                // An existing order is updated in place only when its trimmed state equals the
                // Borrador description, ignoring case. Any other existing order leads to a new
                // order with a new id.
                bool esBorrador = ordenExistente != null &&
                                  string.Equals(ordenExistente.Estado?.Trim(), EstadoOrdenCompra.Borrador.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase);

                var ahora = DateTime.Now;
                // Random.Next(100, 999) returns a value from 100 to 998, because the upper bound
                // is exclusive.
                var randomCode = new Random().Next(100, 999).ToString();

                // A folio from the DTO is trimmed and used. Otherwise a draft keeps its folio, and
                // a new order gets "OC-" plus the local date and time and the random suffix.
                string folioFinalAMostrar = string.IsNullOrWhiteSpace(dto.Folio)
                    ? (esBorrador ? ordenExistente!.Folio : $"OC-{ahora:yyyyMMdd-HHmmss}-{randomCode}")
                    : dto.Folio.Trim();

                // Math.Round on a decimal rounds halves to even, so a total of 10.005 becomes 1000
                // cents, not 1001.
                int totalCentavos = (int)Math.Round(dto.Total * 100);
                // A draft keeps its order id, so the update below replaces that same order.
                string ordenIdFinal = esBorrador ? ordenExistente!.OrdenId : Guid.NewGuid().ToString();

                // The order is always written with the Borrador state. A draft keeps its original
                // FechaCompra, and a missing session user is recorded as "Cajero Temporal".
                var orden = new OrdenCompra
                {
                    OrdenId = ordenIdFinal,
                    NegocioId = negocioId,
                    SucursalId = sucursalId,
                    ProveedorId = dto.ProveedorId,
                    UsuarioId = !string.IsNullOrEmpty(_sesion.UsuarioId) ? _sesion.UsuarioId : "Cajero Temporal",
                    Folio = folioFinalAMostrar,
                    TotalCentavos = totalCentavos,
                    FechaCompra = esBorrador ? ordenExistente!.FechaCompra : DateTime.UtcNow,
                    Estado = EstadoOrdenCompra.Borrador.ObtenerDescripcion(),
                    Notas = dto.Notas?.Trim()
                };

                // Lines are built in DTO order. The first invalid line returns before anything is
                // stored.
                var detalles = new List<DetalleOrdenCompra>();
                foreach (var p in dto.Partidas)
                {
                    // Zero or negative quantities are refused. A cost of zero is allowed, but a
                    // negative one is not.
                    if (p.Cantidad <= 0) return ResultadoOperacion<string>.Falla($"Cantidad inválida para: {p.ProductoNombre}", CodigosError.Validacion);
                    if (p.CostoUnitario < 0) return ResultadoOperacion<string>.Falla($"Costo inválido para: {p.ProductoNombre}", CodigosError.Validacion);

                    // The stored quantity is the warehouse total, not the quantity as entered.
                    decimal cantidadTotalAlmacen = p.CantidadTotalAlmacen;

                    // The warehouse unit cost and the subtotal are converted to cents with the
                    // same half-to-even rounding.
                    int costoUnitarioAlmacenCentavos = (int)Math.Round((p.CostoUnitarioAlmacen) * 100);
                    int subtotalCentavos = (int)Math.Round(p.Subtotal * 100);

                    // Each line gets a fresh GUID tied to the order id.
                    detalles.Add(new DetalleOrdenCompra
                    {
                        DetalleId = Guid.NewGuid().ToString(),
                        OrdenId = orden.OrdenId,
                        ProductoId = p.ProductoId,

                        Cantidad = cantidadTotalAlmacen,
                        CostoUnitarioCentavos = costoUnitarioAlmacenCentavos,
                        SubtotalCentavos = subtotalCentavos,

                        EmpaqueCompra = p.ComprarPorEmpaque ? p.EmpaqueCompra : null,
                        CantidadPorEmpaque = p.ComprarPorEmpaque ? p.CantidadPorEmpaque : 1.0m,
                        CantidadEmpaques = p.ComprarPorEmpaque ? p.Cantidad : null
                    });
                }

                // A draft is replaced by updating the order together with its lines. A false
                // result is reported as a database error.
                if (esBorrador)
                {
                    bool resUpdate = await _repositorioCompras.ActualizarOrdenYDetallesAsync(orden, detalles);
                    if (!resUpdate) return ResultadoOperacion<string>.Falla("Error al actualizar el borrador.", CodigosError.BaseDatos);
                    // The draft path returns the order id.
                    return ResultadoOperacion<string>.Exito(orden.OrdenId, $"✅ Borrador {folioFinalAMostrar} finalizado correctamente.");
                }
                else
                {
                    // New orders return the id that the repository produces.
                    string idGenerado = await _repositorioCompras.RegistrarOrdenAsync(orden, detalles);
                    return ResultadoOperacion<string>.Exito(idGenerado, $"✅ Compra {folioFinalAMostrar} registrada con éxito.");
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes an internal-error failure with its message.
                return ResultadoOperacion<string>.Falla($"Error crítico: {ex.Message}", CodigosError.ExcepcionInterna);
            }
        }

        // 📄 MÉTODO PARA EXPORTAR/IMPRIMIR UNA ORDEN DE COMPRA EN PDF
        public async Task<ResultadoOperacion<string>> ExportarOrdenCompraPdfAsync(string ordenId, string? rutaGuardado = null)
        {
            try
            {
                // A blank id fails before any lookup.
                if (string.IsNullOrWhiteSpace(ordenId))
                    return ResultadoOperacion<string>.Falla("Identificador de orden no válido.", CodigosError.Validacion);

                // 1. Obtenemos la compra detallada (incluye proveedor y artículos)
                var resCompra = await ObtenerCompraPorIdAsync(ordenId);
                // A failed lookup, or one with no data, keeps its error code. When it has none,
                // the code defaults to not found.
                if (!resCompra.IsExito || resCompra.Datos == null)
                    return ResultadoOperacion<string>.Falla(resCompra.Mensaje, resCompra.CodigoError ?? CodigosError.RecursoNoEncontrado);

                var compraDetallada = resCompra.Datos;

                // 2. Obtenemos el negocio y la sucursal completos para el encabezado
                var negocio = await ObtenerNegocioActivoAsync();
                // The full branch record for the header is read using the order's SucursalId.
                Sucursal? sucursalCompleta = await _repositorioSucursal.ObtenerSucursalPorIdAsync(compraDetallada.OrdenCompra.SucursalId);

                // The PDF is built on a pool thread, and its errors are caught inside that work
                // item.
                return await Task.Run(() =>
                {
                    try
                    {
                        // Without a target folder, the permanent "PDFs" folder from the platform
                        // helper is used.
                        string rutaDescargas = string.IsNullOrWhiteSpace(rutaGuardado)
                            ? PlataformaService.ObtenerRutaCarpetaPermanente("PDFs")
                            : rutaGuardado;

                        var caracteresInvalidos = Path.GetInvalidFileNameChars();
                        // Characters not allowed in file names are replaced with '_'. For example,
                        // "OC/12" becomes "OC_12", and a null folio gives "OrdenCompra_.pdf".
                        string folioArchivo = string.Concat((compraDetallada.OrdenCompra.Folio ?? string.Empty)
                            .Select(c => caracteresInvalidos.Contains(c) ? '_' : c));

                        string nombreArchivo = $"OrdenCompra_{folioArchivo}.pdf";
                        // An existing file at this path is left for the generator to handle.
                        string rutaCompleta = Path.Combine(rutaDescargas, nombreArchivo);

                        // The label and value pair feeds the supplier header fields of the
                        // generator.
                        var encProv = new { Label = "#PROVEEDOR", Value = compraDetallada.Proveedor };

                        // A header-only copy of the order is built for rendering, with the
                        // supplier line put in front of any notes.
                        var preview = new OrdenCompra
                        {
                            Folio = compraDetallada.OrdenCompra.Folio,
                            FechaCompra = compraDetallada.OrdenCompra.FechaCompra,
                            Estado = compraDetallada.OrdenCompra.Estado,
                            TotalCentavos = compraDetallada.OrdenCompra.TotalCentavos,
                            Notas = !string.IsNullOrWhiteSpace(compraDetallada.OrdenCompra.Notas)
                                ? $"#PROVEEDOR: {compraDetallada.Proveedor}\n\n{compraDetallada.OrdenCompra.Notas}"
                                : $"#PROVEEDOR: {compraDetallada.Proveedor}"
                        };

                        // Progress is reported before generation starts, and a null notifier is
                        // skipped.
                        _notificador?.AlertarProgreso(2, "Generando PDF de la compra...", "PDF");

                        // The generator writes the file to rutaCompleta. An empty product list and
                        // a null argument are passed alongside the lines.
                        _generadorPdf.GenerarPdf_WhatsApp(
                            preview,
                            compraDetallada.Partidas,
                            new List<Producto>(),
                            negocio,
                            sucursalCompleta,
                            null,
                            "COMPRA",
                            encProv.Label,
                            encProv.Value,
                            rutaCompleta
                        );

                        // The success data holds a "pdf_generacion" marker with the file name
                        // only, not the full path.
                        return ResultadoOperacion<string>.Exito($"Ruta: pdf_generacion|{nombreArchivo}", $"📄 PDF de la orden '{compraDetallada.OrdenCompra.Folio}' generado con éxito.");
                    }
                    catch (Exception exPdf)
                    {
                        // Generator failures are reported separately from failures in the lookups.
                        return ResultadoOperacion<string>.Falla($"Error al generar el archivo PDF: {exPdf.Message}", CodigosError.ExcepcionInterna);
                    }
                });
            }
            catch (Exception ex)
            {
                // Exceptions from the lookups before the PDF work are reported here.
                return ResultadoOperacion<string>.Falla($"Error crítico exportando PDF de compra: {ex.Message}", CodigosError.ExcepcionInterna);
            }
        }
}
