/*
 * Analyzes a delimited catalog file against the active business's existing products and classifies
 * each data row without writing anything. The first non-blank line is the header, and its
 * delimiter and column positions are reused for every later row. The product catalog and the unit
 * list are loaded once before the row loop. Each row is checked against earlier rows of the same
 * file by barcode, then against the catalog by internal code, barcode and normalized name, in that
 * order. A dictionary of barcodes already seen is the state that carries information from one row
 * to the next.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;
using Microsoft.Extensions.Logging;

namespace GalneRen.Nucleo.Servicios
{
    public partial class ServicioCatalogo : IServicioCatalogo
    {
        /// <summary>
        /// Builds an import preview without writing anything: each non-blank data row becomes an
        /// item carrying a match type and a suggested action. Fails on a missing file, a missing
        /// business, fewer than two lines, an all-blank file or no name column; any exception becomes a
        /// failure that includes its message.
        /// </summary>
        public async Task<ResultadoOperacion<DtoAnalisisImportacion>> AnalizarCatalogoCsvAsync(string rutaArchivo)
        {
            // The path is checked before the business context is read, so a missing file triggers
            // no repository call.
            if (!File.Exists(rutaArchivo)) return ResultadoOperacion<DtoAnalisisImportacion>.Falla(wc.ym.KU(), wc.ym.aj(), null, null);

            // Only usuarioId is checked for emptiness; sucursalId is passed unchanged to
            // ListarProductosAsync.
            var (usuarioId, sucursalId) = await ObtenerNegocioSucursalActivosAsync();
            if (string.IsNullOrEmpty(usuarioId)) return ResultadoOperacion<DtoAnalisisImportacion>.Falla(wc.ym.Ku(), wc.ym.IL(), null, null);

            var analisis = new DtoAnalisisImportacion();

            try
            {
                // The whole file is read into memory first; a read failure is caught by the
                // handler at the end and returned as a failure.
                var lineas = await LeerLineasArchivoAsync(rutaArchivo);
                // This counts raw lines, blank ones included, so a header followed by one blank
                // line passes and ends as a success with TotalFilas 0 and no items.
                if (lineas.Length < 2) return ResultadoOperacion<DtoAnalisisImportacion>.Falla(wc.ym.KV(), wc.ym.aj(), null, null);

                // Leading blank lines are skipped to find the header; for lines "", "  ",
                // "Nombre,Precio" the header index becomes 2.
                int idxInicioLibro = 0;
                while (idxInicioLibro < lineas.Length && string.IsNullOrWhiteSpace(lineas[idxInicioLibro])) idxInicioLibro++;
                if (idxInicioLibro >= lineas.Length) return ResultadoOperacion<DtoAnalisisImportacion>.Falla(wc.ym.Kv(), wc.ym.aj(), null, null);

                // The delimiter is detected from the header alone and applied to every data row,
                // so rows using a different separator split wrongly.
                char delimitador = DetectarDelimitador(lineas[idxInicioLibro]);
                // Header cells are trimmed so padded column names still match the alias lists
                // passed to BuscarIndiceColumna.
                var columnasCabecera = DividirLineaCsv(lineas[idxInicioLibro], delimitador).Select(c => c.Trim()).ToList();

                // Each BuscarIndiceColumna call searches the header for any of its aliases, and a
                // negative index means none matched.
                int colBar = BuscarIndiceColumna(columnasCabecera, wc.ym.KW(), wc.ym.Kw(), wc.ym.KX(), wc.ym.Kx(), wc.ym.KY(), wc.ym.Ky(), wc.ym.KZ(), wc.ym.Kz(), wc.ym.kA(), wc.ym.ka(), wc.ym.kB(), wc.ym.kb(), wc.ym.kC(), wc.ym.kc());
                int colInt = BuscarIndiceColumna(columnasCabecera, wc.ym.kD(), wc.ym.kd(), wc.ym.kE(), wc.ym.ke(), wc.ym.kF(), wc.ym.kf(), wc.ym.kG(), wc.ym.kg(), wc.ym.kH());
                int colNom = BuscarIndiceColumna(columnasCabecera, wc.ym.kh(), wc.ym.kI(), wc.ym.ki(), wc.ym.kJ(), wc.ym.kj(), wc.ym.kK());
                int colCat = BuscarIndiceColumna(columnasCabecera, wc.ym.kk(), wc.ym.kL(), wc.ym.kl(), wc.ym.kM(), wc.ym.km(), wc.ym.kN(), wc.ym.kn());
                int colMar = BuscarIndiceColumna(columnasCabecera, wc.ym.kO(), wc.ym.ko(), wc.ym.kP());
                int colUni = BuscarIndiceColumna(columnasCabecera, wc.ym.kp(), wc.ym.kQ(), wc.ym.kq(), wc.ym.kR(), wc.ym.kr());
                int colUbi = BuscarIndiceColumna(columnasCabecera, wc.ym.kS(), wc.ym.ks(), wc.ym.kT(), wc.ym.kt(), wc.ym.kU());
                int colCos = BuscarIndiceColumna(columnasCabecera, wc.ym.ku(), wc.ym.kV(), wc.ym.kv(), wc.ym.kW(), wc.ym.kw(), wc.ym.kX(), wc.ym.kx(), wc.ym.kY());
                int colVen = BuscarIndiceColumna(columnasCabecera, wc.ym.ky(), wc.ym.kZ(), wc.ym.kz(), wc.ym.LA(), wc.ym.La(), wc.ym.LB(), wc.ym.Lb(), wc.ym.LC(), wc.ym.Lc(), wc.ym.LD(), wc.ym.Ld());
                int colMay = BuscarIndiceColumna(columnasCabecera, wc.ym.LE(), wc.ym.Le(), wc.ym.LF(), wc.ym.Lf(), wc.ym.LG(), wc.ym.Lg());
                int colMin = BuscarIndiceColumna(columnasCabecera, wc.ym.LH(), wc.ym.Lh(), wc.ym.LI(), wc.ym.Li(), wc.ym.LJ(), wc.ym.Lj());
                int colSer = BuscarIndiceColumna(columnasCabecera, wc.ym.LK(), wc.ym.Lk(), wc.ym.LL(), wc.ym.Ll());

                // The name column is the only one whose absence stops the analysis.
                if (colNom < 0) return ResultadoOperacion<DtoAnalisisImportacion>.Falla(wc.ym.LM(), wc.ym.aj(), null, null);

                // The catalog is materialized once so the per-row lookups below scan memory; each
                // lookup is linear, costing about rows times products comparisons.
                var productosExistentes = await _repositorioCatalogo.ListarProductosAsync(usuarioId, sucursalId, null);
                var listaCatalogo = productosExistentes.ToList();

                // Maps a barcode, ignoring case, to the 1-based row and name of the first row that
                // recorded it; later rows with that code take the duplicate branch and never
                // overwrite the entry.
                var codigosBarrasProcesados = new Dictionary<string, (int Fila, string Nombre)>(StringComparer.OrdinalIgnoreCase);
                // Units are keyed by both Nombre and Clave, ignoring case; if one unit's Clave
                // equals another's Nombre, the later unit wins.
                var cacheUnidades = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                // Without a unit repository the cache stays empty, so only null unit ids can
                // result.
                if (_repositorioUnidadMedida != null)
                {
                    // A failure listing units is only logged as a warning; the analysis continues
                    // with whatever entries were cached before the failure.
                    try
                    {
                        var unidadesGlobales = await _repositorioUnidadMedida.ListarUnidadesAsync(usuarioId);
                        foreach (var u in unidadesGlobales)
                        {
                            if (!string.IsNullOrWhiteSpace(u.Nombre)) cacheUnidades[u.Nombre] = u.UnidadId;
                            if (!string.IsNullOrWhiteSpace(u.Clave)) cacheUnidades[u.Clave] = u.UnidadId;
                        }
                    }
                    catch (Exception ex) { _logger?.LogWarning(ex, wc.ym.Lm()); }
                }

                // Data starts after the header, and i + 1 is the 1-based file line, counting
                // skipped blanks; with the header at index 2, the first data row gets NumeroFila
                // 4.
                for (int i = idxInicioLibro + 1; i < lineas.Length; i++)
                {
                    string lin = lineas[i];
                    if (string.IsNullOrWhiteSpace(lin)) continue;

                    var cols = DividirLineaCsv(lin, delimitador);
                    // A line made only of delimiters, such as ",,,", is skipped without being
                    // counted.
                    if (cols.All(string.IsNullOrWhiteSpace)) continue;

                    // Counted before the name check, so rows later rejected for a missing name
                    // still add to TotalFilas, which can then exceed Items.Count.
                    analisis.TotalFilas++;

                    string nombre = ObtenerValorColumna(cols, colNom);
                    if (string.IsNullOrWhiteSpace(nombre))
                    {
                        // A nameless row yields only a format error that cites its 1-based line,
                        // not an item.
                        analisis.ErroresFormato.Add(wc.ym.LN() + (i + 1) + wc.ym.Ln());
                        continue;
                    }

                    string barras = NormalizarCodigo(ObtenerValorColumna(cols, colBar));
                    string interno = NormalizarCodigo(ObtenerValorColumna(cols, colInt));
                    string categoria = ObtenerValorColumna(cols, colCat);
                    string marca = ObtenerValorColumna(cols, colMar);
                    string unidadBruta = ObtenerValorColumna(cols, colUni);
                    string ubicacion = ObtenerValorColumna(cols, colUbi);
                    // Lowercased so the service flag below matches its four accepted values
                    // regardless of case.
                    string servicio = ObtenerValorColumna(cols, colSer).ToLowerInvariant();

                    decimal costo = ConvertirDecimal(ObtenerValorColumna(cols, colCos));
                    decimal venta = ConvertirDecimal(ObtenerValorColumna(cols, colVen));
                    // The wholesale price stays null when its column is absent or the cell is
                    // blank; the minimum falls back to 0 when absent or not an integer, so "10.5"
                    // gives 0.
                    decimal? mayoreo = colMay >= 0 && !string.IsNullOrWhiteSpace(ObtenerValorColumna(cols, colMay)) ? ConvertirDecimal(ObtenerValorColumna(cols, colMay)) : null;
                    int minMay = colMin >= 0 && int.TryParse(ObtenerValorColumna(cols, colMin), out int m) ? m : 0;

                    // A blank unit cell takes the same key used as the second lookup below; the
                    // cleaned text is stored in Unidad whether or not it resolves to an id.
                    string nombreUnidadLimpio = string.IsNullOrWhiteSpace(unidadBruta) ? wc.ym.Kq() : unidadBruta.Trim().ToLowerInvariant();

                    string? unidadIdResuelto = null;
                    // Resolution order is the cleaned unit text, then that default key, then one
                    // more fallback key, so an unknown unit still gets a fallback id when one is
                    // cached.
                    if (!string.IsNullOrWhiteSpace(nombreUnidadLimpio) && cacheUnidades.TryGetValue(nombreUnidadLimpio, out var uIdMapeado)) unidadIdResuelto = uIdMapeado;
                    else if (cacheUnidades.TryGetValue(wc.ym.Kq(), out var pzFallback)) unidadIdResuelto = pzFallback;
                    else if (cacheUnidades.TryGetValue(wc.ym.KQ(), out var uAltaFallback)) unidadIdResuelto = uAltaFallback;

                    var item = new DtoItemImportacionAnalizado
                    {
                        NumeroFila = i + 1,
                        Nombre = nombre.Trim(),
                        CodigoBarras = string.IsNullOrWhiteSpace(barras) ? null : barras.Trim(),
                        CodigoInterno = string.IsNullOrWhiteSpace(interno) ? null : interno.Trim(),
                        CategoriaNombre = string.IsNullOrWhiteSpace(categoria) ? null : categoria.Trim(),
                        MarcaNombre = string.IsNullOrWhiteSpace(marca) ? null : marca.Trim(),
                        UnidadId = unidadIdResuelto,
                        Unidad = nombreUnidadLimpio,
                        Ubicacion = string.IsNullOrWhiteSpace(ubicacion) ? null : ubicacion.Trim(),
                        PrecioCosto = costo,
                        PrecioVenta = venta,
                        PrecioMayoreo = mayoreo,
                        MinimoMayoreo = minMay,
                        EsServicio = servicio == wc.ym.LO() || servicio == wc.ym.Lo() || servicio == wc.ym.LP() || servicio == wc.ym.Lp()
                    };

                    // The normalized name drives every name comparison below; the in-file check
                    // adds OrdinalIgnoreCase, while the name-only catalog fallback uses plain
                    // equality.
                    string combinedNombre = NormalizarTexto(item.Nombre);

                    // In-file repeats are checked before the catalog, so a repeated barcode is
                    // always Omitir; with rows 3 and 9 both coded 750, a matching name on row 9 is
                    // Identico citing row 3, and a different name is VarianteMismoCodigo.
                    if (!string.IsNullOrWhiteSpace(item.CodigoBarras) && codigosBarrasProcesados.TryGetValue(item.CodigoBarras, out var filaPrev))
                    {
                        if (string.Equals(combinedNombre, NormalizarTexto(filaPrev.Nombre), StringComparison.OrdinalIgnoreCase))
                        {
                            item.TipoCoincidencia = TipoCoincidenciaImportacion.Identico;
                            item.RazonCoincidencia = wc.ym.LQ() + filaPrev.Fila + wc.ym.Lq();
                        }
                        else
                        {
                            item.TipoCoincidencia = TipoCoincidenciaImportacion.VarianteMismoCodigo;
                            item.RazonCoincidencia = wc.ym.LR() + item.CodigoBarras + wc.ym.Lr() + filaPrev.Fila + wc.ym.LS() + filaPrev.Nombre + wc.ym.Ls();
                        }
                        item.Accion = AccionImportacion.Omitir;
                        analisis.Items.Add(item);
                        continue;
                    }

                    // Catalog matching tries the internal code first, then the barcode, then the
                    // normalized name.
                    DtoProductoCatalogo? prodExistente = null;
                    if (!string.IsNullOrWhiteSpace(item.CodigoInterno))
                    {
                        // An internal code match takes the first such product regardless of its
                        // name or barcode.
                        prodExistente = listaCatalogo.FirstOrDefault(p => string.Equals(p.CodigoInterno, item.CodigoInterno, StringComparison.OrdinalIgnoreCase));
                    }
                    if (prodExistente == null && !string.IsNullOrWhiteSpace(item.CodigoBarras))
                    {
                        // Several catalog products may share a barcode, and the one with the same
                        // normalized name is preferred.
                        var coincidenciasPorCodigo = listaCatalogo.Where(p => string.Equals(p.CodigoBarras, item.CodigoBarras, StringComparison.OrdinalIgnoreCase)).ToList();
                        if (coincidenciasPorCodigo.Count > 0)
                        {
                            var existenteIdentico = coincidenciasPorCodigo.FirstOrDefault(p => string.Equals(NormalizarTexto(p.Nombre), combinedNombre, StringComparison.OrdinalIgnoreCase));

                            if (existenteIdentico != null) prodExistente = existenteIdentico;
                            else
                            {
                                // With no name match, the first product with that barcode becomes
                                // the base and the row is proposed as a new variant; its barcode
                                // is recorded so later rows with that code count as in-file
                                // duplicates.
                                var baseExistente = coincidenciasPorCodigo[0];
                                item.TipoCoincidencia = TipoCoincidenciaImportacion.VarianteMismoCodigo;
                                item.ProductoExistenteId = baseExistente.ProductoId;
                                item.ProductoExistenteNombre = baseExistente.Nombre;
                                item.ProductoExistenteCodigoBarras = baseExistente.CodigoBarras;
                                item.ProductoExistentePrecioVenta = baseExistente.PrecioVenta;
                                item.ProductoExistentePrecioCosto = baseExistente.PrecioCosto;
                                item.RazonCoincidencia = wc.ym.LR() + item.CodigoBarras + wc.ym.LT() + baseExistente.Nombre + wc.ym.Ls();
                                item.Accion = AccionImportacion.CrearComoNuevaVariante;
                                analisis.Items.Add(item);
                                if (!string.IsNullOrWhiteSpace(item.CodigoBarras)) codigosBarrasProcesados[item.CodigoBarras] = (i + 1, item.Nombre);
                                continue;
                            }
                        }
                    }

                    if (prodExistente == null)
                    {
                        // The name-only fallback uses == on normalized names rather than the
                        // case-insensitive comparison used in the barcode checks.
                        prodExistente = listaCatalogo.FirstOrDefault(p => NormalizarTexto(p.Nombre) == combinedNombre);
                    }

                    if (prodExistente != null)
                    {
                        item.ProductoExistenteId = prodExistente.ProductoId;
                        item.ProductoExistenteNombre = prodExistente.Nombre;
                        item.ProductoExistenteCodigoBarras = prodExistente.CodigoBarras;
                        item.ProductoExistentePrecioVenta = prodExistente.PrecioVenta;
                        item.ProductoExistentePrecioCosto = prodExistente.PrecioCosto;

                        // A difference of at least half a cent in either sale or cost price means
                        // a price update; existing 10.00 against 10.004 gives 0.004 and is
                        // Identico, while 10.005 triggers ActualizarExistente.
                        if (Math.Abs(prodExistente.PrecioVenta - item.PrecioVenta) >= 0.005m || Math.Abs(prodExistente.PrecioCosto - item.PrecioCosto) >= 0.005m)
                        {
                            item.TipoCoincidencia = TipoCoincidenciaImportacion.ActualizacionPrecio;
                            item.RazonCoincidencia = wc.ym.Lt() + prodExistente.PrecioVenta.ToString(wc.ym.gb()) + wc.ym.LU() + item.PrecioVenta.ToString(wc.ym.gb()) + wc.ym.Lu() + prodExistente.PrecioCosto.ToString(wc.ym.gb()) + wc.ym.LU() + item.PrecioCosto.ToString(wc.ym.gb());
                            item.Accion = AccionImportacion.ActualizarExistente;
                        }
                        else
                        {
                            item.TipoCoincidencia = TipoCoincidenciaImportacion.Identico;
                            item.RazonCoincidencia = wc.ym.LV() + prodExistente.Nombre + wc.ym.Lv();
                            item.Accion = AccionImportacion.Omitir;
                        }
                    }
                    else
                    {
                        // With no match by code, barcode or name, the row is proposed for
                        // insertion.
                        item.TipoCoincidencia = TipoCoincidenciaImportacion.Nuevo;
                        item.RazonCoincidencia = wc.ym.LW();
                        item.Accion = AccionImportacion.InsertarNuevo;
                    }

                    // Every non-duplicate path ends here, so a row's barcode is recorded only
                    // after its classification is decided.
                    if (!string.IsNullOrWhiteSpace(item.CodigoBarras)) codigosBarrasProcesados[item.CodigoBarras] = (i + 1, item.Nombre);
                    analisis.Items.Add(item);
                }

                // Success is returned even when no row produced an item, as long as the header
                // held a name column.
                return ResultadoOperacion<DtoAnalisisImportacion>.Exito(analisis, wc.ym.aR());
            }
            catch (Exception ex)
            {
                // Only exceptions reach here, and the exception message is appended to the failure
                // text; the validation failures inside the try return directly.
                return ResultadoOperacion<DtoAnalisisImportacion>.Falla(wc.ym.Lw() + ex.Message, wc.ym.dm(), null, null);
            }
        }
    }
}
