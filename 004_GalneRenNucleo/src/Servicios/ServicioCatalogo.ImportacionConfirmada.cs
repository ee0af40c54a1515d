/*
 * Applies an already analyzed and confirmed product import to the active business's catalog. It
 * first builds lookups for existing categories, a default price list and units of measure, then
 * walks the rows in order. Each row is skipped, or gets its category resolved or created, its unit
 * resolved and its product saved through GuardarProductoAsync, and, when there is a sale price,
 * gets that price on the default list. Row failures are collected as text instead of stopping the
 * import, and the catalog cache is invalidated once after all rows.
 */
namespace GalneRen.Nucleo.Servicios;

using System.Diagnostics.CodeAnalysis;


using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;
using Microsoft.Extensions.Logging;

public partial class ServicioCatalogo : IServicioCatalogo
{
    /// <summary>
    /// Returns a failure only when there is no active business; otherwise it returns success with
    /// counters and per-row error texts.
    /// </summary>
    public async Task<ResultadoOperacion<DtoResultadoImportacion>> AplicarImportacionConfirmadaAsync(
        List<DtoItemImportacionAnalizado> productosAnalizados)
    {
        // The check below runs before anything is read or written, so a missing business leaves
        // the catalog and the counters untouched.
        var (negocioId, usuarioId) = await ObtenerNegocioSucursalActivosAsync();
        if (string.IsNullOrEmpty(negocioId))
            return ResultadoOperacion<DtoResultadoImportacion>.Falla("No hay negocio activo", CodigosError.DatosInvalidos);

        var resultado = new DtoResultadoImportacion();

        // PASO 1: Cargar diccionario de categorías existentes (nombre → ID)
        var categorias = await _repositorioCatalogo.ListarCategoriasAsync(negocioId);
        // Grouping by the lowercased name keeps the first category of each name regardless of
        // case, so "Bebidas" and "bebidas" do not make ToDictionary throw on a duplicate key.
        var dictCategorias = categorias
            .GroupBy(c => c.Nombre.ToLowerInvariant())
            .ToDictionary(
                g => g.First().Nombre.ToLowerInvariant(),
                g => g.First().CategoriaId);

        // AUTO-PRECIO: Obtener lista predeterminada y su sucursal
        string? listaPrecioDefaultId = null;
        // Any error while finding the list is only logged, and listaPrecioDefaultId stays null,
        // which later skips price assignment for every row.
        if (_repositorioListas != null && !string.IsNullOrEmpty(negocioId))
        {
            try
            {
                if (_repositorioNegocio != null && !string.IsNullOrEmpty(usuarioId))
                {
                    // Obtener sucursal predeterminada para su lista de precios
                    var sucursales = await _repositorioNegocio.ListarSucursalesAsync(negocioId, false);
                    // The session's branch gives the list when it carries a default list.
                    var suc = sucursales.FirstOrDefault(s => s.SucursalId == usuarioId);
                    if (suc != null && !string.IsNullOrEmpty(suc.ListaPrecioDefaultId))
                        listaPrecioDefaultId = suc.ListaPrecioDefaultId;
                }
                
                // Fallback a la predeterminada global si no hay por sucursal
                if (string.IsNullOrEmpty(listaPrecioDefaultId))
                {
                    // This is also reached when the business repository is absent or the session's
                    // branch has no list of its own.
                    var predet = await _repositorioListas.ObtenerPredeterminadaAsync(negocioId);
                    listaPrecioDefaultId = predet?.ListaId;
                }
            }
            catch (Exception ex) {
                _logger?.LogWarning(ex, "Error al obtener lista de precios predeterminada en la importación");
            }
        }
        
        // A case-insensitive comparer lets "pza" in a row match a unit stored as "PZA".
        var dictUnidades = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (_repositorioUnidadMedida != null)
        {
            try
            {
                var unidades = await _repositorioUnidadMedida.ListarUnidadesAsync(negocioId);
                foreach (var u in unidades)
                {
                    // A unit with Nombre "Pieza" and Clave "PZA" yields two keys with the same id,
                    // and a later unit with the same key overwrites an earlier one.
                    if (!string.IsNullOrWhiteSpace(u.Nombre)) dictUnidades[u.Nombre] = u.UnidadId;
                    if (!string.IsNullOrWhiteSpace(u.Clave)) dictUnidades[u.Clave] = u.UnidadId;
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Error al cargar unidades de medida para la importación del negocio {NegocioId}", negocioId);
            }
        }

        // PASO 2: Procesar fila por fila
        foreach (var item in productosAnalizados)
        {
            // Each row adds to TotalRegistros exactly once, including omitted and failed rows.
            resultado.TotalRegistros++;
            if (item.Accion == AccionImportacion.Omitir)
            {
                resultado.Omitidos++;
                continue;
            }

            // An exception in one row is caught below and recorded, so later rows still run;
            // categories created earlier in the failed row are kept.
            try
            {
                // 1. Resolver categoría
                string? categoriaId = null;
                if (!string.IsNullOrWhiteSpace(item.CategoriaNombre))
                {
                    var catKey = item.CategoriaNombre.Trim().ToLowerInvariant();
                    // The key is the trimmed, lowercased row name, the same form as the dictionary
                    // keys, so " Bebidas " finds "bebidas".
                    if (dictCategorias.TryGetValue(catKey, out var catId))
                    {
                        categoriaId = catId;
                    }
                    else
                    {
                        // Crear categoría nueva según el flujo canónico
                        var nuevaCategoriaId = Guid.NewGuid().ToString();
                        await _repositorioCatalogo.GuardarCategoriaAsync(new Categoria
                        {
                            CategoriaId = nuevaCategoriaId,
                            NegocioId = negocioId,
                            Nombre = item.CategoriaNombre.Trim(),
                            ColorHex = "#808080",
                            Activo = true
                        });
                        
                        // Registering the new id means later rows with the same name, in any case,
                        // reuse it instead of creating another category.
                        dictCategorias[catKey] = nuevaCategoriaId;
                        categoriaId = nuevaCategoriaId;
                        resultado.CategoriasCreadas++;
                    }
                }

                // 2. Construir DtoGuardarProducto
                var productoExistenteId = item.Accion == AccionImportacion.ActualizarExistente 
                    ? item.ProductoExistenteId : null;

                // An explicit UnidadId wins; otherwise the trimmed unit text is looked up, then
                // "Pieza", then "PZA", and if none matches the blank value is passed on.
                var uId = item.UnidadId;
                if (string.IsNullOrWhiteSpace(uId))
                {
                    if (!string.IsNullOrWhiteSpace(item.Unidad) && dictUnidades.TryGetValue(item.Unidad.Trim(), out var uNombre))
                        uId = uNombre;
                    else if (dictUnidades.TryGetValue("Pieza", out var uPieza))
                        uId = uPieza;
                    else if (dictUnidades.TryGetValue("PZA", out var uPza))
                        uId = uPza;
                }

                // ProductoId is null for rows that are not updates, so the save treats them as new
                // products.
                var dto = new DtoGuardarProducto
                {
                    ProductoId = productoExistenteId,
                    Nombre = item.Nombre.Trim(),
                    CodigoBarras = item.CodigoBarras,
                    CodigoInterno = item.CodigoInterno,
                    CategoriaId = categoriaId,
                    UnidadId = uId,
                    Unidad = item.Unidad,
                    Ubicacion = item.Ubicacion,
                    PrecioCosto = item.PrecioCosto,
                    PrecioVenta = item.PrecioVenta,
                    PrecioMayoreo = item.PrecioMayoreo,
                    MinimoMayoreo = item.MinimoMayoreo,
                    EsServicio = item.EsServicio,
                    Activo = true
                };

                // 3. Guardar
                var res = await GuardarProductoAsync(dto, false);

                // res.Datos holds the id of the saved product, used to attach its list price.
                if (res.IsExito)
                {
                    var productoIdResultado = res.Datos;

                    // Asignar precio a la lista predeterminada activa
                    if (_repositorioListas != null && !string.IsNullOrEmpty(listaPrecioDefaultId) && !string.IsNullOrEmpty(productoIdResultado) && item.PrecioVenta > 0)
                    {
                        try
                        {
                            // The price becomes whole cents with Math.Round's default to-even
                            // rounding: 19.99 gives 1999, and 0.125 gives 12.5, which rounds to
                            // 12.
                            int precioEnCentavos = (int)Math.Round(item.PrecioVenta * 100);
                            await _repositorioListas.GuardarPreciosMultiplesAsync(productoIdResultado, new Dictionary<string, int>
                            {
                                { listaPrecioDefaultId, precioEnCentavos }
                            });
                        }
                        catch (Exception ex) {
                            // A price failure is only logged; the row still counts as inserted or
                            // updated below.
                            _logger?.LogWarning(ex, "Error al asignar precio de lista predeterminada al producto {ProductoId}", productoIdResultado);
                        }
                    }

                    // Only rows saved with success reach these counters.
                    if (item.Accion == AccionImportacion.ActualizarExistente)
                        resultado.Actualizados++;
                    else
                        resultado.NuevosInsertados++;
                }
                else
                {
                    // The error text reads like "Fila 7 (Cafe): message from the save", keeping
                    // the source row number for the user.
                    resultado.Errores.Add($"Fila {item.NumeroFila} ({item.Nombre}): {res.Mensaje}");
                }
            }
            catch (Exception ex)
            {
                // Exceptions from category creation or saving land here with the same row prefix.
                resultado.Errores.Add($"Fila {item.NumeroFila} ({item.Nombre}): Error inesperado - {ex.Message}");
            }
        }

        // PASO 3: Invalidar caché
        InvalidarCacheCatalogo();

        // The summary leaves out omitted-row details and error count; errors travel only in
        // resultado.Errores.
        resultado.Mensaje = $"{resultado.NuevosInsertados} insertados, " +
                            $"{resultado.Actualizados} actualizados, " +
                            $"{resultado.Omitidos} omitidos";

        // Success is returned even when every row failed, so callers must inspect Errores to
        // detect problems.
        return ResultadoOperacion<DtoResultadoImportacion>.Exito(resultado, resultado.Mensaje);
    }
}
