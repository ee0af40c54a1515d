/*
 * Validates and saves a product together with its sale price for the active branch, then
 * optionally copies that price to other branches of the business. GuardarProductoAsync works in a
 * fixed order. It resolves the business and branch and rejects bad input: names, prices, stock,
 * containers, duplicate codes and names, and compound conversion. It then fills in unit and tax
 * ids with fallbacks, builds the Producto and PrecioProducto entities, and hands them to the
 * catalog repository to create, reactivate or update. Validation failures come back as a failed
 * ResultadoOperacion, and only the persistence stage turns exceptions into failures. The unit, tax
 * and business repositories and the logger and notifier are checked for null, and their steps are
 * skipped when absent.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using Microsoft.Extensions.Logging;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Nucleo.Servicios
{
    public partial class ServicioCatalogo : IServicioCatalogo
    {
        // Guarda un producto con su precio completo (transacción atómica)
        public async Task<ResultadoOperacion<string>> GuardarProductoAsync(DtoGuardarProducto dto, bool notificarCambio = true)
        {
            // Validar negocio y sucursal
            string? negocioId = (await ObtenerNegocioSucursalActivosAsync()).NegocioId;
            // Without a business id no lookup below can be scoped, so the save stops before
            // reading the branch.
            if (string.IsNullOrEmpty(negocioId))
                return ResultadoOperacion<string>.Falla("No hay negocio configurado.", CodigosError.DatosInvalidos);

            // The DTO's branch is confirmed rather than trusted. The confirmed id, not
            // dto.SucursalId, is used for the price row and for the branch-scoped reads below.
            var sucursalResultado = await ConfirmarSeleccionSucursalAsync(dto.SucursalId);
            // A success with an empty id is still treated as a failure. The branch result's own
            // message and code are passed through, falling back to DatosInvalidos when it has no
            // code.
            if (!sucursalResultado.IsExito || string.IsNullOrEmpty(sucursalResultado.Datos))
                return ResultadoOperacion<string>.Falla(sucursalResultado.Mensaje, sucursalResultado.CodigoError ?? CodigosError.DatosInvalidos);
            // From here sucursalId is non-empty, and it is the branch that receives the main price
            // and the current-branch wholesale tiers.
            string sucursalId = sucursalResultado.Datos;

            // The category rule applies only to creation (ProductoId null). Editing an existing
            // compound product without a category passes this check.
            if (dto.ProductoId == null)
                if (dto.EsCompuesto && string.IsNullOrWhiteSpace(dto.CategoriaId))
                    return ResultadoOperacion<string>.Falla("Un producto nuevo compuesto debe tener una categoría asignada.", CodigosError.LimiteExcedido);

            // Validaciones
            if (string.IsNullOrWhiteSpace(dto.Nombre))
                return ResultadoOperacion<string>.Falla("El nombre del producto es requerido.", CodigosError.DatosInvalidos);

            // Validar que no se perdieron precios al deserializar
            if (dto.PrecioVenta < 0 || dto.PrecioCosto < 0 || (dto.PrecioMayoreo.HasValue && dto.PrecioMayoreo.Value < 0) ||
                (dto.PrecioOferta.HasValue && dto.PrecioOferta.Value < 0) || (dto.PrecioEmpaque.HasValue && dto.PrecioEmpaque.Value < 0))
            {
                // Each nullable price is only checked when it has a value, so a missing wholesale,
                // offer or package price is allowed. Any negative price rejects the whole save.
                return ResultadoOperacion<string>.Falla("Se perdió información de precios al convertir a DTO. Verifique que todos los precios sean válidos.", CodigosError.DatosInvalidos);
            }

            // Validaciones de stock
            if (dto.StockMinimo < 0)
                return ResultadoOperacion<string>.Falla("El stock mínimo no puede ser negativo.", CodigosError.DatosInvalidos);
            // A StockMaximo of null means no maximum and skips both checks.
            if (dto.StockMaximo.HasValue && dto.StockMaximo.Value < 0)
                return ResultadoOperacion<string>.Falla("El stock máximo no puede ser negativo.", CodigosError.DatosInvalidos);
            // A zero on either side disables the comparison. Minimum 10 with maximum 5 is
            // rejected, but minimum 10 with maximum 0 passes because 0 counts as no maximum.
            if (dto.StockMaximo.HasValue && dto.StockMaximo.Value > 0 && dto.StockMinimo > 0 && dto.StockMaximo.Value < dto.StockMinimo)
                return ResultadoOperacion<string>.Falla("El stock máximo no puede ser menor al stock mínimo.", CodigosError.DatosInvalidos);

            // Validaciones de envase
            if (dto.EsRetornable && string.IsNullOrWhiteSpace(dto.EnvaseProductoId))
                return ResultadoOperacion<string>.Falla("Si el producto es retornable, debe seleccionar un envase asociado.", CodigosError.DatosInvalidos);
            // Checked after the container-id rule, so a product that is both a container and
            // returnable with no container id gets the missing-container message first.
            if (dto.EsEnvase && dto.EsRetornable)
                return ResultadoOperacion<string>.Falla("Un producto no puede ser a la vez envase y retornable.", CodigosError.DatosInvalidos);

            // Validar código de barras único (solo si no está vacío)
            if (!string.IsNullOrWhiteSpace(dto.CodigoBarras))
            {
                // Codes are trimmed before every lookup and before storage, so " 123 " and "123"
                // count as the same code.
                string codigoBarrasTrim = dto.CodigoBarras.Trim();
                // A conflict needs both the same barcode and the same trimmed name in this
                // business. The same barcode under a different name passes here. dto.ProductoId is
                // passed so an edited product is not compared with itself.
                if (await _repositorioCatalogo.ExisteCodigoBarrasConMismoNombreAsync(codigoBarrasTrim, dto.Nombre.Trim(), negocioId, dto.ProductoId))
                {
                    // The message quotes the trimmed values that were actually looked up.
                    return ResultadoOperacion<string>.Falla($"El código de barras '{codigoBarrasTrim}' ya está registrado para otro producto con el mismo nombre '{dto.Nombre.Trim()}'.", CodigosError.ConflictoDeRegistro);
                }
            }

            // Validar código de barras de empaque: debe ser único y distinto del código unitario
            bool debeValidarCodigoEmpaque = dto.PermiteVentaEmpaque || (dto.PrecioEmpaque.HasValue && dto.PrecioEmpaque.Value > 0);
            // The package-code checks run whenever a package code is present, whatever
            // debeValidarCodigoEmpaque says. That flag is what gets stored as PermiteVentaEmpaque
            // and decides whether the package price is kept. For example, PermiteVentaEmpaque
            // false with PrecioEmpaque 25 still yields true.
            if (!string.IsNullOrWhiteSpace(dto.CodigoBarrasEmpaque))
            {
                // The package code is compared with the other codes ignoring case, but it goes to
                // the repository exactly as trimmed.
                string? codigoEmpaqueTrim = dto.CodigoBarrasEmpaque!.Trim();
                // A package code equal to the unit barcode, such as "abc" versus "ABC", is
                // rejected before any database call.
                if (!string.IsNullOrWhiteSpace(dto.CodigoBarras) &&
                    string.Equals(dto.CodigoBarras.Trim(), codigoEmpaqueTrim, StringComparison.OrdinalIgnoreCase))
                {
                    // ConflictoDeRegistro marks every code collision in this method, both
                    // in-memory and in the repository.
                    return ResultadoOperacion<string>.Falla("El código de barras del empaque debe ser diferente al del producto unitario.", CodigosError.ConflictoDeRegistro);
                }
                // The internal code is compared with the package code here, and the internal
                // code's own uniqueness is checked separately below.
                if (!string.IsNullOrWhiteSpace(dto.CodigoInterno) &&
                    string.Equals(dto.CodigoInterno.Trim(), codigoEmpaqueTrim, StringComparison.OrdinalIgnoreCase))
                {
                    // This local comparison also covers a new product whose internal code has not
                    // been saved yet.
                    return ResultadoOperacion<string>.Falla("El código de barras del empaque debe ser diferente al código interno.", CodigosError.ConflictoDeRegistro);
                }
                // Unlike the unit barcode, the package code must be unique in the business
                // whatever the product name is, excluding only the product being edited.
                if (await _repositorioCatalogo.ExisteCodigoBarrasAsync(codigoEmpaqueTrim, negocioId, dto.ProductoId))
                {
                    // The message is built from the trimmed package code.
                    return ResultadoOperacion<string>.Falla($"El código de barras '{codigoEmpaqueTrim}' ya está registrado como código de empaque o producto por otro ítem.", CodigosError.ConflictoDeRegistro);
                }
            }

            // Validar código interno SOLO si se proporciona y no está vacío
            if (!string.IsNullOrWhiteSpace(dto.CodigoInterno))
            {
                // The internal code is checked with the same barcode-existence query, so it also
                // conflicts with other products' barcodes and not only their internal codes.
                string? codigoInternoTrim = dto.CodigoInterno.Trim();
                // The product's own id is passed so re-saving an unchanged internal code does not
                // count as a duplicate.
                if (await _repositorioCatalogo.ExisteCodigoBarrasAsync(codigoInternoTrim, negocioId, dto.ProductoId))
                {
                    // The failure names the trimmed internal code.
                    return ResultadoOperacion<string>.Falla($"El código interno '{codigoInternoTrim}' ya está registrado por otro producto.", CodigosError.ConflictoDeRegistro);
                }
            }

            // Validar nombre único (siempre obligatorio)
            string nombreTrim = dto.Nombre.Trim();
            // Name uniqueness always runs, because the empty-name case was rejected above, and it
            // uses the trimmed name that is stored.
            if (await _repositorioCatalogo.ExisteNombreProductoAsync(nombreTrim, negocioId, dto.ProductoId))
            {
                // Duplicate names are reported with LimiteExcedido, unlike the code conflicts
                // above, so callers telling failures apart by code see them differently.
                return ResultadoOperacion<string>.Falla($"Ya existe otro producto registrado con el nombre '{nombreTrim}'.", CodigosError.LimiteExcedido);
            }

            // Convertir precios a centavos
            int precioCosto = GalneRen.Nucleo.Utilidades.ManejadorMonedaGalneRen.APrecioCentavos(dto.PrecioCosto);
            // Sale and cost prices are always converted. The optional prices keep null so "not
            // set" stays apart from a zero price.
            int precioVenta = GalneRen.Nucleo.Utilidades.ManejadorMonedaGalneRen.APrecioCentavos(dto.PrecioVenta);
            // A wholesale price of 0 is kept as a value, while an offer price of 0 is treated as
            // absent on the next line.
            int? precioMayoreo = dto.PrecioMayoreo.HasValue ? GalneRen.Nucleo.Utilidades.ManejadorMonedaGalneRen.APrecioCentavos(dto.PrecioMayoreo.Value) : null;
            // Offer 0 or no offer gives null. That null also clears OfertaDesde and OfertaHasta on
            // every price row built below.
            int? precioOferta = dto.PrecioOferta.HasValue && dto.PrecioOferta.Value > 0 ? GalneRen.Nucleo.Utilidades.ManejadorMonedaGalneRen.APrecioCentavos(dto.PrecioOferta.Value) : null;

            // Candado: bloquear neutralización de compuestos con historial operativo
            if (dto.EsCompuesto && !string.IsNullOrEmpty(dto.ProductoId))
            {
                // The lock only applies when editing a product into a compound one. The stored
                // product is read for the current branch so its StockActual is that branch's
                // stock.
                DtoProductoCatalogo? productoGuardado = await _repositorioCatalogo.ObtenerProductoPorIdAsync(dto.ProductoId, sucursalId);
                // A missing stored product, or one that is already compound, skips the lock.
                if (productoGuardado != null && !productoGuardado.EsCompuesto)
                {
                    // History is checked across operations, whereas stock is checked only for the
                    // current branch.
                    bool tieneHistorialOperativo = await _repositorioCatalogo.ProductoTieneHistorialOperativoAsync(dto.ProductoId);
                    // Either condition blocks the conversion. A product never sold but with 3
                    // units in this branch cannot become compound.
                    if (tieneHistorialOperativo || productoGuardado.StockActual > 0)
                    {
                        // No state has been written yet, so rejecting here leaves the product as
                        // it was.
                        return ResultadoOperacion<string>.Falla("No puede convertir a compuesto porque este artículo se vendió o tiene inventario.", CodigosError.LimiteExcedido);
                    }
                }
            }

            // Resolver UnidadId: priorizar el valor real seleccionado en UI; si no existe, fallback por clave SAT
            string? unidadSeleccionadaId = null;
            // Blank ids become null so the fallback by unit code below is triggered.
            unidadSeleccionadaId = string.IsNullOrWhiteSpace(dto.UnidadId) ? null : dto.UnidadId;
            // A blank unit text falls back to the default piece unit before any lookup, so the
            // fallback search still has a code to match.
            string? unidad = string.IsNullOrWhiteSpace(dto.Unidad) ? GalneRen.Nucleo.Utilidades.ValoresPorDefecto.UnidadPieza : dto.Unidad.Trim();

            // Without a unit repository the id stays as given, or null, and the unit text stays as
            // computed above.
            if (_repositorioUnidadMedida != null)
            {
                // Unit resolution is best-effort. Any exception is logged and the save continues
                // with whatever unidad and unidadSeleccionadaId held at that point.
                try
                {
                    // Si no se proporcionó UnidadId desde UI, resolver por unidad con clave = dto.Unidad
                    if (string.IsNullOrWhiteSpace(unidadSeleccionadaId))
                    {
                        // The `is var lista` pattern turns a null repository result into a null
                        // list instead of calling ToList on null.
                        List<UnidadMedida>? unidadesNegocio = await _repositorioUnidadMedida.ListarUnidadesAsync(negocioId).ConfigureAwait(false) is var lista && lista != null ? lista.ToList() : null;

                        // Red de seguridad: si el negocio no tiene unidades, sembrarlas.
                        if (unidadesNegocio == null || unidadesNegocio.Count == 0)
                        {
                            // Seeding happens only when the business has no units, and the list is
                            // read again so the seeded units can be matched immediately.
                            await _repositorioUnidadMedida.SembrarUnidadesPredeterminadasAsync(negocioId).ConfigureAwait(false);
                            // If the re-read is still null or empty, the unit id stays null and
                            // the unit text is kept.
                            unidadesNegocio = (await _repositorioUnidadMedida.ListarUnidadesAsync(negocioId).ConfigureAwait(false))?.ToList();
                        }

                        // An empty list after seeding leaves both the unit and its id unchanged.
                        if (unidadesNegocio != null && unidadesNegocio.Count > 0)
                        {
                            // Matching is exact and case-sensitive on Clave against the trimmed
                            // unit text, so "h87" does not match "H87".
                            var seleccionada = unidadesNegocio.FirstOrDefault(u => u.Clave == unidad);
                            // With no match the product is saved with a null UnidadId and the
                            // user's unit text.
                            if (seleccionada != null)
                            {
                                // Id and code are taken together from the same record so they
                                // cannot disagree.
                                unidadSeleccionadaId = seleccionada.UnidadId;
                                // This replaces the text with the stored code's exact spelling.
                                unidad = seleccionada.Clave;
                            }
                        }
                    }
                    else
                    {
                        // Si vino UnidadId seleccionada, asegurar que corresponde al negocio y tomar su clave SAT
                        var validada = await _repositorioUnidadMedida.ObtenerUnidadPorIdAsync(unidadSeleccionadaId).ConfigureAwait(false);
                        // When the id lookup returns null, the given id is still saved and only
                        // the unit text stays as computed.
                        if (validada != null)
                        {
                            // Only the code is taken from the looked-up unit, and the id is the
                            // one the caller supplied.
                            unidad = validada.Clave;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The warning records the unit text and business so a failed resolution can be
                    // traced. The save carries on.
                    _logger?.LogWarning(ex, "[UNIDAD C P-API] error tratando de persistir unidadId desde 'Unidad' string {Unidad} negocio {Negocio}", unidad, negocioId);
                }
            }

            // Impuestos: validación de invariantes + resolución de fallback a IVA 16% predeterminado
            string? impVentaIdEfectivo = dto.ImpuestoVentaId;
            // Compound products never carry a purchase tax, whatever the DTO sends.
            string? impCompraIdEfectivo = dto.EsCompuesto ? null : dto.ImpuestoCompraId;

            // The default tax is fetched only when a needed id is missing: the sale tax, or the
            // purchase tax for non-compound products. It is also skipped without a tax repository.
            if (_repositorioImpuesto != null && (string.IsNullOrWhiteSpace(impVentaIdEfectivo) || (!dto.EsCompuesto && string.IsNullOrWhiteSpace(impCompraIdEfectivo))))
            {
                // A failure to fetch the default is logged and the remaining fallback below still
                // runs.
                try
                {
                    // The default is looked up per business. A null result leaves both ids as they
                    // were.
                    var ivaPredeterminado = await _repositorioImpuesto.ObtenerPredeterminadoAsync(negocioId).ConfigureAwait(false);
                    // Filling both ids from one lookup keeps them in step.
                    if (ivaPredeterminado != null)
                    {
                        // A caller-supplied sale tax is never overwritten.
                        if (string.IsNullOrWhiteSpace(impVentaIdEfectivo)) impVentaIdEfectivo = ivaPredeterminado.ImpuestoId;
                        // The purchase tax copies the sale tax first. Sale "A" with no purchase
                        // tax gives purchase "A", and with neither set both become the default's
                        // id.
                        if (!dto.EsCompuesto && string.IsNullOrWhiteSpace(impCompraIdEfectivo))
                            impCompraIdEfectivo = !string.IsNullOrWhiteSpace(impVentaIdEfectivo) ? impVentaIdEfectivo : ivaPredeterminado.ImpuestoId;
                    }
                }
                catch (Exception exImp)
                {
                    // The save is not blocked when the default tax cannot be read.
                    _logger?.LogWarning(exImp, "[IMP C P-API] error tratando de resolver impuesto predeterminado para nuevo producto");
                }
            }

            // This fallback also covers the cases where the tax repository is null or the default
            // lookup failed.
            if (!dto.EsCompuesto && string.IsNullOrWhiteSpace(impCompraIdEfectivo) && !string.IsNullOrWhiteSpace(impVentaIdEfectivo))
            {
                // For a non-compound product this leaves the purchase tax equal to the sale tax
                // whenever only the sale tax is known.
                impCompraIdEfectivo = impVentaIdEfectivo;
            }

            // Convertir DTO a entidad Producto
            var producto = new Producto
            {
                ProductoId = dto.ProductoId ?? string.Empty,
                NegocioId = negocioId,
                CategoriaId = string.IsNullOrWhiteSpace(dto.CategoriaId) ? null : dto.CategoriaId,
                MarcaId = string.IsNullOrWhiteSpace(dto.MarcaId) ? null : dto.MarcaId,
                ProveedorId = string.IsNullOrWhiteSpace(dto.ProveedorId) ? null : dto.ProveedorId,
                UnidadId = unidadSeleccionadaId,
                EsServicio = dto.EsServicio,
                PoliticaStock = dto.PoliticaStock,
                Ubicacion = dto.Ubicacion?.Trim(),
                Nombre = dto.Nombre.Trim(),
                Descripcion = dto.Descripcion?.Trim(),
                CodigoBarras = string.IsNullOrWhiteSpace(dto.CodigoBarras) ? null : dto.CodigoBarras.Trim(),
                CodigoInterno = string.IsNullOrWhiteSpace(dto.CodigoInterno) ? null : dto.CodigoInterno.Trim(),
                Unidad = unidad,
                EsGranel = dto.EsGranel,
                PrecioCosto = precioCosto,
                ImagenPath = dto.ImagenPath,
                Activo = dto.Activo,
                DisponibleParaVenta = dto.DisponibleParaVenta,
                EsFavorito = dto.EsFavorito,
                EsCompuesto = dto.EsCompuesto,
                ImpuestoVentaId = impVentaIdEfectivo,
                ImpuestoCompraId = impCompraIdEfectivo,
                ImpuestoIepsId = dto.ImpuestoIepsId,
                ClaveProdServSat = string.IsNullOrWhiteSpace(dto.ClaveProdServSat) ? ValoresPorDefecto.ClaveSatServicioDiversos : dto.ClaveProdServSat.Trim(),
                ObjetoImpuestoSat = string.IsNullOrWhiteSpace(dto.ObjetoImpuestoSat) ? ValoresPorDefecto.ObjetoImpuestoServicios : dto.ObjetoImpuestoSat.Trim(),
                ClaveUnidadSat = string.IsNullOrWhiteSpace(dto.ClaveUnidadSat) ? ValoresPorDefecto.ClaveSatPieza : dto.ClaveUnidadSat.Trim().ToUpperInvariant(),
                EmpaqueCompra = string.IsNullOrWhiteSpace(dto.EmpaqueCompra) ? string.Empty : dto.EmpaqueCompra.Trim(),
                CantidadPorEmpaque = dto.CantidadPorEmpaque > 0 ? dto.CantidadPorEmpaque : 1m,
                PermiteVentaEmpaque = debeValidarCodigoEmpaque,
                PrecioEmpaqueCentavos = debeValidarCodigoEmpaque && dto.PrecioEmpaque.HasValue && dto.PrecioEmpaque.Value > 0 ? GalneRen.Nucleo.Utilidades.ManejadorMonedaGalneRen.APrecioCentavos(dto.PrecioEmpaque.Value) : null,
                CodigoBarrasEmpaque = string.IsNullOrWhiteSpace(dto.CodigoBarrasEmpaque) ? null : dto.CodigoBarrasEmpaque.Trim(),
                StockMinimo = dto.StockMinimo,
                StockMaximo = dto.StockMaximo,
                EsRetornable = dto.EsRetornable,
                EnvaseProductoId = dto.EsRetornable ? dto.EnvaseProductoId : null,
                EsEnvase = dto.EsEnvase
            };

            // Convertir DTO a entidad PrecioProducto
            var precio = new PrecioProducto
            {
                SucursalId = sucursalId,
                PrecioVenta = precioVenta,
                PrecioMayoreo = precioMayoreo,
                MinimoMayoreo = dto.MinimoMayoreo,
                PrecioOferta = precioOferta,
                OfertaDesde = precioOferta.HasValue ? dto.OfertaDesde : null,
                OfertaHasta = precioOferta.HasValue ? dto.OfertaHasta : null,
                Activo = true
            };

            // Everything below writes data. Exceptions here become a failed result, while
            // exceptions from the lookups above reach the caller.
            try
            {
                // Holds the id returned by the create, reactivate or update path. Replication and
                // tier saving below use it.
                string? productoIdGuardado;

                // Crear o actualizar producto
                if (string.IsNullOrEmpty(dto.ProductoId))
                {
                    // Producto nuevo: si trae código de barras, verificar si ya existe (incluye inactivos)
                    if (!string.IsNullOrWhiteSpace(producto.CodigoBarras))
                    {
                        // The lookup is scoped to business and branch. The existing comment says
                        // it also finds inactive products.
                        var existente = await _repositorioCatalogo.ObtenerProductoPorCodigoBarrasAsync(producto.CodigoBarras, negocioId, sucursalId);
                        // A new product whose barcode and trimmed name match an existing one,
                        // ignoring case, reuses that record instead of creating a duplicate.
                        if (existente != null && string.Equals(existente.Nombre.Trim(), producto.Nombre.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            // Taking the existing id makes the next call update that record
                            // instead of creating a new one.
                            producto.ProductoId = existente.ProductoId;
                            // The same update-with-price call as for edits, so the price for this
                            // branch is written with the product.
                            bool actualizado = await _repositorioCatalogo.ActualizarProductoConPrecioAsync(producto, precio);
                            // A false result from the repository gives a failure without an
                            // exception, and nothing is replicated.
                            if (!actualizado)
                                return ResultadoOperacion<string>.Falla("Error al reactivar el producto existente.", CodigosError.DatosInvalidos);
                            // The reused id is returned to the caller as if the product had been
                            // created.
                            productoIdGuardado = producto.ProductoId;
                        }
                        else
                            productoIdGuardado = await _repositorioCatalogo.GuardarProductoConPrecioAsync(producto, precio);
                    }
                    else
                        productoIdGuardado = await _repositorioCatalogo.GuardarProductoConPrecioAsync(producto, precio);
                }
                else
                {
                    // Actualizar producto existente + su precio de sucursal (UPSERT)
                    bool actualizado = await _repositorioCatalogo.ActualizarProductoConPrecioAsync(producto, precio);
                    // The repository reports failure by returning false. The method stops before
                    // replication, tier saving, cache clearing and notification.
                    if (!actualizado)
                        return ResultadoOperacion<string>.Falla("Error al actualizar el producto.", CodigosError.DatosInvalidos);
                    // For edits the returned id is the one the caller sent.
                    productoIdGuardado = producto.ProductoId;
                }

                // === NUEVO: Lógica avanzada de replicación ===
                bool esModoReplicacion = dto.ReplicarATodasLasSucursales || dto.ReplicarOfertaATodasLasSucursales;
                // The destination list wins over the offer list. When SucursalesIdsDestino is set,
                // SucursalesIdsOferta is ignored entirely. The HashSet removes duplicates and
                // gives fast membership tests.
                HashSet<string>? sucursalesSeleccionadas = (dto.SucursalesIdsDestino ?? dto.SucursalesIdsOferta) != null
                    ? new HashSet<string>(dto.SucursalesIdsDestino ?? dto.SucursalesIdsOferta)
                    : null;

                // Replication also needs the business repository. Without it the price is saved
                // only for the current branch, and no error is raised.
                if ((esModoReplicacion || (sucursalesSeleccionadas != null && sucursalesSeleccionadas.Count > 0)) && _repositorioNegocio != null)
                {
                    // Replication errors are logged but do not fail the save, so some branches may
                    // be updated and others not while the result is still a success.
                    try
                    {
                        // The second argument is passed as false when listing the business's
                        // branches.
                        var todasLasSucursales = await _repositorioNegocio.ListarSucursalesAsync(negocioId, false);
                        // Each branch is handled in turn, and an exception in one stops the loop
                        // for the rest.
                        foreach (var s in todasLasSucursales)
                        {
                            // Skipping the current branch keeps its price and tiers from being
                            // written twice.
                            if (s.SucursalId == sucursalId) continue; // Ya se guardó la sucursal principal

                            // The set cannot be null here: when replication mode is off, this
                            // block is only reached with a non-empty set.
                            bool debeReplicar = esModoReplicacion || sucursalesSeleccionadas!.Contains(s.SucursalId);

                            // In replication mode every other branch receives the price, and
                            // otherwise only branches in the selected set do.
                            if (debeReplicar)
                            {
                                // Each copy gets a fresh id but the same price values as the main
                                // row, including the offer dates cleared when there is no offer.
                                var precioReplica = new PrecioProducto
                                {
                                    PrecioId = Guid.NewGuid().ToString("N"),
                                    ProductoId = productoIdGuardado!,
                                    SucursalId = s.SucursalId,
                                    PrecioVenta = precioVenta,
                                    PrecioMayoreo = precioMayoreo,
                                    MinimoMayoreo = dto.MinimoMayoreo,
                                    PrecioOferta = precioOferta,
                                    OfertaDesde = precioOferta.HasValue ? dto.OfertaDesde : null,
                                    OfertaHasta = precioOferta.HasValue ? dto.OfertaHasta : null,
                                    Activo = true
                                };
                                // The same product entity is written again with each branch's
                                // price row.
                                await _repositorioCatalogo.ActualizarProductoConPrecioAsync(producto, precioReplica);

                                // === NUEVO: Guardar escalas por defecto para esta sucursal replicada ===
                                if (dto.EscalasMayoreo != null && dto.EscalasMayoreo.Count > 0)
                                {
                                    // Unlike the current branch, replicated branches only get
                                    // tiers when the list has at least one entry.
                                    await _repositorioCatalogo.GuardarEscalasMayoreoAsync(productoIdGuardado!, s.SucursalId, dto.EscalasMayoreo);
                                }
                            }
                        }
                    }
                    catch (Exception exRep)
                    {
                        // The log carries the product id so a partial replication can be located.
                        _logger?.LogWarning(exRep, "[REPLICACION C P-API] error al replicar a sucursales para ProductoId {ProductoId}", productoIdGuardado);
                    }
                }

                // Guardar escalas de mayoreo para la sucursal operativa actual
                if (dto.EscalasMayoreo != null)
                {
                    // For the current branch an empty but non-null list is still saved, while null
                    // leaves any stored tiers untouched.
                    await _repositorioCatalogo.GuardarEscalasMayoreoAsync(productoIdGuardado!, sucursalId, dto.EscalasMayoreo);
                }

                // Invalidar caché del catálogo usando el método explícito del contrato
                if (esModoReplicacion)
                    InvalidarCacheCatalogo(); // Global para que las otras sucursales vean los cambios
                else
                    _cacheProductos.Clear();

                // The change is notified unless the caller applies one received from another station.
                if (notificarCambio)
                    _notificador?.NotificarCatalogoModificado();

                // By this point the cache has been cleared, globally in replication mode or only
                // the product cache otherwise. The change has been announced unless
                // notificarCambio is false. The message depends on whether the DTO had an id, so a
                // reactivated barcode match still reads as created.
                return ResultadoOperacion<string>.Exito(productoIdGuardado! , string.IsNullOrEmpty(dto.ProductoId) ? "Producto creado exitosamente." : "Producto actualizado exitosamente.");
            }
            catch (Exception ex)
            {
                // Exceptions from persistence, replication setup outside its own catch, or tier
                // saving are returned with their message and DatosInvalidos.
                return ResultadoOperacion<string>.Falla($"Error al guardar producto: {ex.Message}", CodigosError.DatosInvalidos);
            }
        }
    }
}
