/*
 * Uploads a store's local data to the GalneRen Cloud service in eleven fixed steps, from business
 * setup through catalog, customers, suppliers, shifts, sales, staff and inventory movements. A
 * single async command reads the local repositories, builds JSON payloads and posts each one to a
 * sync endpoint with a bearer token. As it goes, it updates the shared progress properties: the
 * percentage, the current step text and the PasosSubidaNube list. The steps run in order inside
 * one try block, so the first failed request stops every later step and marks the step in progress
 * as failed. The busy and progress flags are set before the try, and the busy flag is cleared in
 * finally.
 */
using System.Net;
using System.Net.Http.Json;

using CommunityToolkit.Mvvm.Input;

using GalneRen.Nucleo.Dominio.Constantes;
using GalneRen.Nucleo.Dominio.DTOs;

namespace GalneRen.Interfaz.ModelosVista.Configuracion;

public partial class ModeloVistaConfiguracion
{
    /// <summary>
    /// The RelayCommand attribute makes the CommunityToolkit source generator expose this method as
    /// a bindable async command. All of the upload logic lives in this method, so the command ends
    /// only when every step has finished or one has failed.
    /// </summary>
    [RelayCommand]
    public async Task SubirCatalogoNubeAsync()
    {
        // A session token is required before anything else. Returning here leaves the busy and
        // progress flags untouched, because they are set only after both guards pass.
        if (string.IsNullOrWhiteSpace(ApiToken))
        {
            MostrarMensaje("Primero inicia sesión en GalneRen Cloud para subir tus datos.", false);
            return;
        }

        // The catalog repository and the business id are the two prerequisites checked here.
        // NegocioId is passed to almost every repository call below.
        if (_repositorioCatalogo is null || string.IsNullOrWhiteSpace(_sesion.NegocioId))
        {
            MostrarMensaje("No se pudo acceder al catálogo local de la tienda.", false);
            return;
        }

        // These assignments switch the view into upload mode: they set the busy flag, hide any
        // earlier message, show the progress panel and start at 5 percent before any request is
        // made.
        EstaSubiendoCatalogo = true;
        TieneMensaje = false;
        MostrarProgresoSubidaNube = true;
        PorcentajeSubidaNube = 5;
        TextoPasoActualNube = "Preparando datos locales para subir a GalneRen Cloud...";

        // One progress item per step is created up front, so the UI can show all eleven steps in
        // their initial state before the first request. Each local variable is then updated in
        // place as its step runs.
        var pasoNegocio = new ItemProgresoSubidaNube { Nombre = "1. Negocio, sucursales y cajas" };
        var pasoUnidades = new ItemProgresoSubidaNube { Nombre = "2. Unidades de medida" };
        var pasoImpuestos = new ItemProgresoSubidaNube { Nombre = "3. Impuestos configurados" };
        var pasoCategorias = new ItemProgresoSubidaNube { Nombre = "4. Categorías" };
        var pasoProductos = new ItemProgresoSubidaNube { Nombre = "5. Productos y existencias" };
        var pasoFotos = new ItemProgresoSubidaNube { Nombre = "6. Fotos de productos" };
        var pasoClientes = new ItemProgresoSubidaNube { Nombre = "7. Clientes y cuentas por cobrar" };
        var pasoProveedores = new ItemProgresoSubidaNube { Nombre = "8. Proveedores y compras" };
        var pasoTurnos = new ItemProgresoSubidaNube { Nombre = "9. Turnos y cortes de caja" };
        var pasoVentas = new ItemProgresoSubidaNube { Nombre = "10. Ventas y detalles (30 días)" };
        var pasoEquipoKardex = new ItemProgresoSubidaNube { Nombre = "11. Colaboradores y Kardex" };

        // Clearing first makes a repeated upload replace the previous run's items instead of
        // appending a second list. The items are added in the same order the steps execute.
        PasosSubidaNube.Clear();
        PasosSubidaNube.Add(pasoNegocio);
        PasosSubidaNube.Add(pasoUnidades);
        PasosSubidaNube.Add(pasoImpuestos);
        PasosSubidaNube.Add(pasoCategorias);
        PasosSubidaNube.Add(pasoProductos);
        PasosSubidaNube.Add(pasoFotos);
        PasosSubidaNube.Add(pasoClientes);
        PasosSubidaNube.Add(pasoProveedores);
        PasosSubidaNube.Add(pasoTurnos);
        PasosSubidaNube.Add(pasoVentas);
        PasosSubidaNube.Add(pasoEquipoKardex);

        try
        {
            var urlBase = ConfiguracionNubeGalneRen.ResolverUrlApi(ApiUrl).TrimEnd('/');
            var negocioId = _sesion.NegocioId;
            // A missing branch in the session becomes an empty string. Products are still listed
            // with it, while the purchases, sales and inventory steps check for it and skip their
            // uploads when it is empty.
            var sucursalId = _sesion.SucursalId ?? string.Empty;

            // One client serves every request of this run and is disposed when the try block
            // exits. The 60-second timeout applies to each request separately, and a timeout
            // surfaces as an exception that the catch below reports.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            // The token is trimmed so that stray whitespace from input or storage does not end up
            // inside the Authorization header value.
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", ApiToken.Trim());

            // PASO 1: Negocio, Sucursales y Cajas
            pasoNegocio.EstadoTexto = "Subiendo...";
            pasoNegocio.Variante = "info";
            TextoPasoActualNube = "Paso 1 de 11: Subiendo datos del negocio, sucursales y cajas...";

            var negLocal = await _repositorioNegocio.ObtenerNegocioAsync(negocioId);
            var sucsLocales = (await _repositorioNegocio.ListarSucursalesAsync(negocioId)).ToList();
            // The branch id set uses a case-insensitive comparer, so a caja whose SucursalId
            // differs from a branch's id only in letter case still counts as belonging to this
            // business.
            var idsSucursalesLocales = new HashSet<string>(sucsLocales.Select(s => s.SucursalId), StringComparer.OrdinalIgnoreCase);
            // Cajas are listed with a null argument and then narrowed. Only cajas whose SucursalId
            // is among this business's branches are kept, and duplicates by CajaId, compared
            // ignoring case, collapse to the first one seen. This filtered list is reused in step
            // 9 to read cash cuts.
            var cajas = (await _repositorioNegocio.ListarCajasPorSucursalAsync(null))
                .Where(c => !string.IsNullOrWhiteSpace(c.SucursalId) && idsSucursalesLocales.Contains(c.SucursalId))
                .GroupBy(c => c.CajaId, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();
            // Each item is cast to object so that the list is List<object>. That type lets the
            // same variable be reassigned later to hold photo, payment, purchase and ticket
            // payloads of different anonymous shapes.
            var cajasLocales = cajas.Select(c => (object)new
            {
                // Blank names and prefixes get defaults, and prefixes are trimmed and upper-cased,
                // so " c02 " is sent as "C02" and a missing prefix as "C01".
                cajaId = ParsearGuidONuevo(c.CajaId),
                sucursalId = ParsearGuidONuevo(c.SucursalId),
                nombre = string.IsNullOrWhiteSpace(c.Nombre) ? "Caja 1" : c.Nombre.Trim(),
                prefijo = string.IsNullOrWhiteSpace(c.Prefijo) ? "C01" : c.Prefijo.Trim().ToUpperInvariant(),
                secuencial = c.Secuencial
            }).ToList();

            // The detail counts branches and cajas after filtering and de-duplication; for
            // example, 2 branches and 3 unique cajas show "2 suc. / 3 cajas".
            pasoNegocio.Detalle = $"{sucsLocales.Count} suc. / {cajasLocales.Count} cajas";

            // When the business record is missing, the payload stays null, the post below is
            // skipped and the step is still marked as uploaded. Otherwise blank text fields are
            // sent as null or replaced by defaults, and the currency is upper-cased. The branches
            // and the filtered cajas are nested in the same request.
            var negocioPayload = negLocal is null
                ? null
                : new
                {
                    negocioId = ParsearGuidONuevo(negLocal.NegocioId),
                    nombre = string.IsNullOrWhiteSpace(negLocal.Nombre) ? "Mi Negocio" : negLocal.Nombre.Trim(),
                    rfc = string.IsNullOrWhiteSpace(negLocal.Rfc) ? null : negLocal.Rfc.Trim(),
                    razonSocial = string.IsNullOrWhiteSpace(negLocal.RazonSocial) ? null : negLocal.RazonSocial.Trim(),
                    telefono = string.IsNullOrWhiteSpace(negLocal.Telefono) ? null : negLocal.Telefono.Trim(),
                    direccion = (string?)null,
                    moneda = string.IsNullOrWhiteSpace(negLocal.Moneda) ? "MXN" : negLocal.Moneda.Trim().ToUpperInvariant(),
                    zonaHoraria = string.IsNullOrWhiteSpace(negLocal.ZonaHoraria) ? "America/Mexico_City" : negLocal.ZonaHoraria.Trim(),
                    sucursales = sucsLocales.Select(s => new
                    {
                        sucursalId = ParsearGuidONuevo(s.SucursalId),
                        nombre = string.IsNullOrWhiteSpace(s.Nombre) ? "Sucursal" : s.Nombre.Trim(),
                        prefijo = string.IsNullOrWhiteSpace(s.Prefijo) ? "S01" : s.Prefijo.Trim().ToUpperInvariant(),
                        esPrincipal = s.EsPrincipal,
                        direccion = string.IsNullOrWhiteSpace(s.Direccion) ? null : s.Direccion.Trim(),
                        telefono = string.IsNullOrWhiteSpace(s.Telefono) ? null : s.Telefono.Trim()
                    }).ToList(),
                    cajas = cajasLocales
                };

            if (negocioPayload is not null)
            {
                // EnsureSuccessStatusCode throws on any non-success status, which jumps to the
                // catch and stops all later steps. The same pattern follows every post below.
                using var respNegocio = await http.PostAsJsonAsync(urlBase + "/api/v1/sync/onboarding/negocio", negocioPayload);
                respNegocio.EnsureSuccessStatusCode();
            }

            pasoNegocio.EstadoTexto = "Subido";
            pasoNegocio.Variante = "exito";
            // Progress values are fixed per step rather than computed from counts, so the bar
            // advances by set amounts however much data each step had.
            PorcentajeSubidaNube = 8;

            // PASO 2: Unidades de medida
            var totalUnidades = 0;
            pasoUnidades.EstadoTexto = "Subiendo...";
            pasoUnidades.Variante = "info";
            TextoPasoActualNube = "Paso 1 de 6: Subiendo unidades de medida...";

            // Units are optional. With no unit repository or no units, nothing is posted, the
            // count stays 0 and the step is still shown as uploaded with "0 registros".
            if (_repositorioUnidadMedida is not null)
            {
                var unidadesLocales = (await _repositorioUnidadMedida.ListarUnidadesAsync(negocioId)).ToList();
                if (unidadesLocales.Count > 0)
                {
                    // Missing values get defaults before sending. A null key becomes "pza", and
                    // keys are trimmed and lower-cased, so " KG " becomes "kg". A blank category
                    // becomes "conteo", a blank SAT key becomes "H87", and a factor of zero or
                    // less becomes 1.0.
                    var payloadUni = unidadesLocales.Select(u => new
                    {
                        unidadId = ParsearGuidONuevo(u.UnidadId),
                        clave = (u.Clave ?? "pza").Trim().ToLowerInvariant(),
                        nombre = u.Nombre,
                        categoria = string.IsNullOrWhiteSpace(u.Categoria) ? "conteo" : u.Categoria,
                        permiteDecimales = u.PermiteDecimales,
                        claveSat = string.IsNullOrWhiteSpace(u.ClaveSat) ? "H87" : u.ClaveSat,
                        esReferenciaBase = u.EsReferenciaBase,
                        factorConversion = u.FactorConversion > 0 ? u.FactorConversion : 1.0m
                    }).ToList();

                    using var respUni = await http.PostAsJsonAsync(urlBase + "/api/v1/sync/onboarding/unidades", payloadUni);
                    respUni.EnsureSuccessStatusCode();
                    // The count is taken from the payload only after the post succeeded, so the
                    // detail never reports units that were not accepted.
                    totalUnidades = payloadUni.Count;
                }
            }

            pasoUnidades.Detalle = $"{totalUnidades} registros";
            pasoUnidades.EstadoTexto = "Subido";
            pasoUnidades.Variante = "exito";
            PorcentajeSubidaNube = 12;

            // PASO 3: Impuestos configurados
            var totalImpuestos = 0;
            pasoImpuestos.EstadoTexto = "Subiendo...";
            pasoImpuestos.Variante = "info";
            TextoPasoActualNube = "Paso 2 de 8: Subiendo impuestos configurados...";

            // Taxes are posted only when at least one exists. With none, the step shows "Sin
            // registros" in the neutral variant instead of success.
            var impuestosLocales = (await _repositorioImpuesto.ListarPorNegocioAsync(negocioId)).ToList();
            if (impuestosLocales.Count > 0)
            {
                // Blank tax codes default to "IVA", while the percentage and the default and
                // active flags are sent as stored.
                var payloadImp = impuestosLocales.Select(imp => new
                {
                    impuestoId = ParsearGuidONuevo(imp.ImpuestoId),
                    nombre = imp.Nombre,
                    codigo = string.IsNullOrWhiteSpace(imp.Codigo) ? "IVA" : imp.Codigo.Trim(),
                    porcentaje = imp.Porcentaje,
                    esPredeterminado = imp.EsPredeterminado,
                    activo = imp.Activo
                }).ToList();

                using var respImp = await http.PostAsJsonAsync(urlBase + "/api/v1/sync/onboarding/impuestos", payloadImp);
                respImp.EnsureSuccessStatusCode();
                totalImpuestos = payloadImp.Count;
            }

            pasoImpuestos.Detalle = $"{totalImpuestos} tasas";
            pasoImpuestos.EstadoTexto = totalImpuestos > 0 ? "Subido" : "Sin registros";
            pasoImpuestos.Variante = totalImpuestos > 0 ? "exito" : "neutro";
            PorcentajeSubidaNube = 22;

            // PASO 4: Categorías
            pasoCategorias.EstadoTexto = "Subiendo...";
            pasoCategorias.Variante = "info";
            TextoPasoActualNube = "Paso 2 de 6: Subiendo categorías...";
            // Categories are posted only when the list is not empty, but the step is marked
            // uploaded either way, with the count in its detail.
            var categorias = (await _repositorioCatalogo.ListarCategoriasAsync(negocioId)).ToList();
            if (categorias.Count > 0)
            {
                // The description is always sent as null, and a blank color becomes "#ff6b00".
                var payloadCategorias = categorias.Select(c => new
                {
                    categoriaId = ParsearGuidONuevo(c.CategoriaId),
                    nombre = c.Nombre,
                    descripcion = (string?)null,
                    colorHex = string.IsNullOrWhiteSpace(c.ColorHex) ? "#ff6b00" : c.ColorHex,
                    orden = c.Orden
                }).ToList();
                using var respCat = await http.PostAsJsonAsync(urlBase + "/api/v1/sync/onboarding/categorias", payloadCategorias);
                respCat.EnsureSuccessStatusCode();
            }
            pasoCategorias.Detalle = $"{categorias.Count} registros";
            pasoCategorias.EstadoTexto = "Subido";
            pasoCategorias.Variante = "exito";
            PorcentajeSubidaNube = 30;

            // PASO 5: Productos
            pasoProductos.EstadoTexto = "Subiendo...";
            pasoProductos.Variante = "info";
            var todosProds = await _repositorioCatalogo.ListarProductosAsync(negocioId, sucursalId);
            // Products flagged EsArticuloComun and inactive products are left out. This filtered
            // list also drives the photo step, so excluded products never have their images sent.
            var productos = todosProds.Where(p => !p.EsArticuloComun && p.Activo).ToList();

            const int tamanoLote = 200;
            // The lot count is the ceiling of the product count over 200, with a minimum of 1. For
            // example, 450 products give ceil(2.25) = 3 lots of 200, 200 and 50. Zero products
            // give 1, although the loop below then runs zero times and nothing is posted.
            var totalLotes = Math.Max(1, (int)Math.Ceiling(productos.Count / (double)tamanoLote));
            var totalProductos = 0;

            for (int i = 0; i < productos.Count; i += tamanoLote)
            {
                // Lot numbers start at 1, so offsets 0, 200 and 400 map to lots 1, 2 and 3.
                var loteActual = (i / tamanoLote) + 1;
                TextoPasoActualNube = $"Paso 3 de 6: Subiendo productos (lote {loteActual}/{totalLotes}, {totalProductos} de {productos.Count})...";

                // Money is sent as integer cents rounded away from zero, so 12.345 becomes 1234.5
                // and then 1235. Services are sent with requiereInventario false, a null maximum
                // stock becomes 0 and a wholesale minimum of zero or less becomes null. Category
                // or unit ids that fail Guid parsing become null, while their names, or the
                // lower-cased unit key ("pza" when blank), still go with the product.
                var bloque = productos.Skip(i).Take(tamanoLote).Select(p => new
                {
                    productoId = ParsearGuidONuevo(p.ProductoId),
                    codigoBarras = string.IsNullOrWhiteSpace(p.CodigoBarras) ? null : p.CodigoBarras.Trim(),
                    nombre = p.Nombre,
                    precioCentavos = (int)Math.Round(p.PrecioVenta * 100, MidpointRounding.AwayFromZero),
                    costoCentavos = (int)Math.Round(p.PrecioCosto * 100, MidpointRounding.AwayFromZero),
                    mayoreoCentavos = p.PrecioMayoreo is null ? null : (int?)Math.Round(p.PrecioMayoreo.Value * 100, MidpointRounding.AwayFromZero),
                    minimoMayoreo = p.MinimoMayoreo > 0 ? (decimal?)p.MinimoMayoreo : null,
                    requiereInventario = !p.EsServicio,
                    stockMinimo = p.StockMinimo,
                    stockMaximo = p.StockMaximo ?? 0,
                    esGranel = p.EsGranel,
                    esFavorito = p.EsFavorito,
                    categoriaId = Guid.TryParse(p.CategoriaId, out var catG) ? (Guid?)catG : null,
                    categoriaNombre = p.CategoriaNombre,
                    unidadId = Guid.TryParse(p.UnidadId, out var medG) ? (Guid?)medG : null,
                    unidadClave = string.IsNullOrWhiteSpace(p.Unidad) ? "pza" : p.Unidad.Trim().ToLowerInvariant(),
                    stockInicial = p.StockActual
                }).ToList();

                // Each request carries its lot number and the total lot count alongside that lot's
                // products.
                var payload = new
                {
                    lote = loteActual,
                    totalLotes = totalLotes,
                    productos = bloque
                };

                using var resp = await http.PostAsJsonAsync(urlBase + "/api/v1/sync/onboarding/productos", payload);
                resp.EnsureSuccessStatusCode();

                // Within the product step, progress spans 25 points above 30. With 500 products,
                // the first lot of 200 gives 30 + 200/500 × 25 = 40, and the last lot reaches 55.
                // Math.Max guards the division.
                totalProductos += bloque.Count;
                pasoProductos.Detalle = $"{totalProductos}/{productos.Count}";
                PorcentajeSubidaNube = 30 + (totalProductos / (double)Math.Max(1, productos.Count)) * 25;
            }

            pasoProductos.Detalle = $"{totalProductos} productos";
            pasoProductos.EstadoTexto = "Subido";
            pasoProductos.Variante = "exito";
            PorcentajeSubidaNube = 45;

            // PASO 6: Fotos de Productos
            var totalFotos = 0;
            pasoFotos.EstadoTexto = "Subiendo...";
            pasoFotos.Variante = "info";
            TextoPasoActualNube = "Paso 5 de 9: Subiendo fotos de productos...";
            // The fallback folder for images is LocalApplicationData\GalneRen\Imagenes\Productos,
            // used when a stored image path does not exist as written.
            var carpetaLocalImgs = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalneRen", "Imagenes", "Productos");

            // Only products with a non-blank image path are considered. The shared list variable
            // is replaced with a fresh list that buffers the photos waiting to be posted.
            var conFoto = productos.Where(p => !string.IsNullOrWhiteSpace(p.ImagenPath)).ToList();
            cajasLocales = new List<object>();
            foreach (var p in conFoto)
            {
                string? rutaResolvida = null;
                // The path is resolved in two tries: first the stored path as written, then only
                // its file name inside the fallback folder. So "D:\old\ABC.png" is looked up as
                // ABC.png in that folder. Products whose image is found in neither place are
                // skipped without being counted.
                if (System.IO.File.Exists(p.ImagenPath))
                {
                    rutaResolvida = p.ImagenPath;
                }
                else
                {
                    var rutaEnCarpeta = System.IO.Path.Combine(carpetaLocalImgs, System.IO.Path.GetFileName(p.ImagenPath));
                    if (System.IO.File.Exists(rutaEnCarpeta))
                    {
                        rutaResolvida = rutaEnCarpeta;
                    }
                }

                if (rutaResolvida is not null)
                {
                    // Each photo is read and buffered inside its own try. An exception anywhere in
                    // this block is caught by the empty catch and the loop moves on to the next
                    // product, so one unreadable file does not stop the upload.
                    try
                    {
                        var bytes = await System.IO.File.ReadAllBytesAsync(rutaResolvida);
                        // Empty files and files over 3 × 1024 × 1024 = 3,145,728 bytes are
                        // skipped, and continue moves to the next product without adding anything.
                        if (bytes.Length == 0 || bytes.Length > 3 * 1024 * 1024) continue;

                        // The image is sent as Base64 text along with the product id (null if it
                        // is not a valid Guid), the barcode and the name.
                        cajasLocales.Add(new
                        {
                            productoId = Guid.TryParse(p.ProductoId, out var fotoG) ? (Guid?)fotoG : null,
                            codigoBarras = string.IsNullOrWhiteSpace(p.CodigoBarras) ? null : p.CodigoBarras.Trim(),
                            nombre = p.Nombre,
                            imagenBase64 = Convert.ToBase64String(bytes)
                        });

                        // Subir en cajas de 15 fotos para reducir un poco la carga en memoria y red
                        if (cajasLocales.Count >= 15)
                        {
                            // A full buffer of 15 is posted and added to the running total, which
                            // is shown as photos sent out of products with an image path. The
                            // buffer is then cleared so the next photos start a new batch.
                            using var respImg = await http.PostAsJsonAsync(urlBase + "/api/v1/sync/onboarding/imagenes-productos", cajasLocales);
                            respImg.EnsureSuccessStatusCode();
                            totalFotos += cajasLocales.Count;
                            pasoFotos.Detalle = $"{totalFotos}/{conFoto.Count} fotos";
                            cajasLocales.Clear();
                        }
                    }
                    catch { }
                }
            }

            // Subir las del final
            if (cajasLocales.Count > 0)
            {
                // The fewer than 15 photos left after the loop are posted in one last request;
                // with 32 photos that means batches of 15, 15 and then 2.
                using var respImgFinal = await http.PostAsJsonAsync(urlBase + "/api/v1/sync/onboarding/imagenes-productos", cajasLocales);
                respImgFinal.EnsureSuccessStatusCode();
                totalFotos += cajasLocales.Count;
            }

            pasoFotos.Detalle = $"{totalFotos} fotos";
            // A run with no photos shows "Sin fotos" in the neutral variant.
            pasoFotos.EstadoTexto = totalFotos > 0 ? "Subido" : "Sin fotos";
            pasoFotos.Variante = totalFotos > 0 ? "exito" : "neutro";
            PorcentajeSubidaNube = 56;

            // PASO 7: Clientes y Abonos (Cuentas por Cobrar)
            var totalClientes = 0;
            var totalAbonos = 0;
            pasoClientes.EstadoTexto = "Subiendo...";
            pasoClientes.Variante = "info";
            TextoPasoActualNube = "Paso 6 de 9: Subiendo clientes y abonos...";
            // The whole client step, payments included, is skipped when there is no client
            // repository or no clients.
            if (_repositorioCliente is not null)
            {
                var clientes = (await _repositorioCliente.ListarClientesAsync(negocioId)).ToList();
                if (clientes.Count > 0)
                {
                    // Clients are sent without a branch id. The credit limit and balance become
                    // long cents rounded away from zero, so a balance of 1500.50 is sent as
                    // 150050.
                    var payloadCli = clientes.Select(c => new
                    {
                        clienteId = ParsearGuidONuevo(c.ClienteId),
                        sucursalId = (string?)null,
                        rfc = string.IsNullOrWhiteSpace(c.Rfc) ? null : c.Rfc.Trim(),
                        nombre = c.Nombre,
                        telefono = string.IsNullOrWhiteSpace(c.Telefono) ? null : c.Telefono.Trim(),
                        email = string.IsNullOrWhiteSpace(c.Email) ? null : c.Email.Trim(),
                        limiteCreditoCentavos = (long)Math.Round(c.LimiteCredito * 100, MidpointRounding.AwayFromZero),
                        saldoActualCentavos = (long)Math.Round(c.SaldoActual * 100, MidpointRounding.AwayFromZero),
                        diasCredito = c.DiasCredito,
                        activo = c.Activo
                    }).ToList();

                    using var reqCli = await http.PostAsJsonAsync(urlBase + "/api/v1/sync/onboarding/clientes", payloadCli);
                    reqCli.EnsureSuccessStatusCode();
                    totalClientes = payloadCli.Count;

                    // Recolectar abonos de clientes con saldo
                    cajasLocales = new List<object>();
                    // Payment history is gathered only for clients with a positive balance, at
                    // most the first 100 of them, and ListarAbonosPorClienteAsync is called with
                    // 20 for each. Payments with zero or negative amounts are dropped, and the
                    // repository calls run one client after another.
                    var clientesConMov = clientes.Where(c => c.SaldoActual > 0).Take(100).ToList();
                    foreach (var cliConMov in clientesConMov)
                    {
                        var abonosLoc = (await _repositorioCliente.ListarAbonosPorClienteAsync(cliConMov.ClienteId, 20)).Where(a => a.MontoCentavos > 0).ToList();
                        foreach (var col in abonosLoc)
                        {
                            // A timestamp already marked UTC is kept. Any other Kind, Unspecified
                            // included, is treated as local time and converted, so 10:00 local in
                            // a UTC−6 zone is sent as 16:00 UTC. The same conversion is applied to
                            // purchase, shift, sale and movement dates below.
                            var utcAbono = col.CreadoEn.Kind == DateTimeKind.Utc ? col.CreadoEn : DateTime.SpecifyKind(col.CreadoEn, DateTimeKind.Local).ToUniversalTime();
                            // A blank payment method becomes "efectivo" and the others are
                            // lower-cased. The client id is null when it is not a valid Guid,
                            // while the client's name is always sent.
                            cajasLocales.Add(new
                            {
                                abonoId = ParsearGuidONuevo(col.AbonoId),
                                clienteId = Guid.TryParse(cliConMov.ClienteId, out var cliG) ? (Guid?)cliG : null,
                                nombreCliente = cliConMov.Nombre,
                                montoCentavos = col.MontoCentavos,
                                formaPago = string.IsNullOrWhiteSpace(col.FormaPago) ? "efectivo" : col.FormaPago.Trim().ToLowerInvariant(),
                                referencia = col.Referencia,
                                abonadoEn = utcAbono
                            });
                        }
                    }

                    // This post runs whenever clients were sent, even if no payments were
                    // gathered, in which case the body is an empty JSON array.
                    using var reqAbc = await http.PostAsJsonAsync(urlBase + "/api/v1/sync/onboarding/abonos-clientes", cajasLocales);
                    reqAbc.EnsureSuccessStatusCode();
                    totalAbonos = cajasLocales.Count;
                }
            }
            // The detail mentions payments only when some were sent, such as "12 cli · 5 abonos";
            // otherwise it reads "12 clientes".
            pasoClientes.Detalle = totalAbonos > 0 ? $"{totalClientes} cli · {totalAbonos} abonos" : $"{totalClientes} clientes";
            pasoClientes.EstadoTexto = totalClientes > 0 ? "Subido" : "Sin registros";
            pasoClientes.Variante = totalClientes > 0 ? "exito" : "neutro";
            PorcentajeSubidaNube = 68;

            // PASO 8: Proveedores y Compras
            var totalProveedores = 0;
            var totalCompras = 0;
            pasoProveedores.EstadoTexto = "Subiendo...";
            pasoProveedores.Variante = "info";
            TextoPasoActualNube = "Paso 7 de 9: Subiendo proveedores y órdenes de compra...";
            // Suppliers and purchases are separate sub-steps. Suppliers need only their
            // repository, while purchases also need a branch id.
            if (_repositorioProveedor is not null)
            {
                var provs = (await _repositorioProveedor.ListarProveedoresAsync(negocioId)).ToList();
                if (provs.Count > 0)
                {
                    // Blank supplier contact fields are sent as null, while razonSocial, credit
                    // days and the active flag are sent as stored.
                    var payloadProv = provs.Select(p => new
                    {
                        proveedorId = ParsearGuidONuevo(p.ProveedorId),
                        rfc = string.IsNullOrWhiteSpace(p.Rfc) ? null : p.Rfc.Trim(),
                        razonSocial = p.RazonSocial,
                        nombreContacto = string.IsNullOrWhiteSpace(p.NombreContacto) ? null : p.NombreContacto.Trim(),
                        telefono = string.IsNullOrWhiteSpace(p.Telefono) ? null : p.Telefono.Trim(),
                        email = string.IsNullOrWhiteSpace(p.Email) ? null : p.Email.Trim(),
                        diasCredito = p.DiasCredito,
                        activo = p.Activo
                    }).ToList();

                    using var reqProv = await http.PostAsJsonAsync(urlBase + "/api/v1/sync/onboarding/proveedores", payloadProv);
                    reqProv.EnsureSuccessStatusCode();
                    totalProveedores = payloadProv.Count;
                }
            }

            if (_repositorioCompras is not null && !string.IsNullOrWhiteSpace(sucursalId))
            {
                // The purchase history call receives the business, the branch and 50. Each order's
                // lines are then fetched one order at a time.
                var comprasHist = (await _repositorioCompras.ListarHistorialComprasAsync(negocioId, sucursalId, 50)).ToList();
                if (comprasHist.Count > 0)
                {
                    cajasLocales = new List<object>();
                    foreach (var comp in comprasHist)
                    {
                        var detalles = (await _repositorioCompras.ObtenerDetallesConProductoAsync(comp.OrdenId)).ToList();
                        // The purchase date gets the same UTC conversion as the payment dates
                        // above before it is sent as recibidaEn.
                        var utcComp = comp.FechaCompra.Kind == DateTimeKind.Utc ? comp.FechaCompra : DateTime.SpecifyKind(comp.FechaCompra, DateTimeKind.Local).ToUniversalTime();

                        // Order and line amounts become long cents. Lines with a quantity of zero
                        // or less are dropped, blank product names become "Artículo", and ids that
                        // are not valid Guids become null.
                        cajasLocales.Add(new
                        {
                            ordenId = ParsearGuidONuevo(comp.OrdenId),
                            folio = comp.Folio,
                            proveedorId = Guid.TryParse(comp.ProveedorId, out var pG) ? (Guid?)pG : null,
                            nombreProveedor = comp.ProveedorNombre,
                            totalCentavos = (long)Math.Round(comp.Total * 100, MidpointRounding.AwayFromZero),
                            estado = comp.Estado,
                            notas = comp.Notas,
                            recibidaEn = utcComp,
                            detalles = detalles.Where(d => d.Cantidad > 0).Select(d => new
                            {
                                productoId = Guid.TryParse(d.ProductoId, out var prodG) ? (Guid?)prodG : null,
                                codigoBarras = string.IsNullOrWhiteSpace(d.CodigoBarras) ? null : d.CodigoBarras.Trim(),
                                productoNombre = string.IsNullOrWhiteSpace(d.ProductoNombre) ? "Artículo" : d.ProductoNombre,
                                cantidad = d.Cantidad,
                                costoUnitarioCentavos = (long)Math.Round(d.CostoUnitario * 100, MidpointRounding.AwayFromZero),
                                subtotalCentavos = (long)Math.Round(d.Subtotal * 100, MidpointRounding.AwayFromZero)
                            }).ToList()
                        });
                    }

                    using var reqCompra = await http.PostAsJsonAsync(urlBase + "/api/v1/sync/onboarding/compras", cajasLocales);
                    reqCompra.EnsureSuccessStatusCode();
                    totalCompras = cajasLocales.Count;
                }
            }
            pasoProveedores.Detalle = totalCompras > 0 ? $"{totalProveedores} prov · {totalCompras} compras" : $"{totalProveedores} proveedores";
            // The step counts as uploaded if either suppliers or purchases were sent.
            pasoProveedores.EstadoTexto = (totalProveedores > 0 || totalCompras > 0) ? "Subido" : "Sin registros";
            pasoProveedores.Variante = (totalProveedores > 0 || totalCompras > 0) ? "exito" : "neutro";
            PorcentajeSubidaNube = 78;

            // PASO 9: Turnos y Cortes de Caja (IRepositorioCaja)
            var totalTurnos = 0;
            pasoTurnos.EstadoTexto = "Subiendo...";
            pasoTurnos.Variante = "info";
            TextoPasoActualNube = "Paso 7 de 8: Subiendo turnos y cortes de caja...";
            // Open shifts and closed cuts share one payload list. The open shift, if there is one,
            // goes first, followed by the closed cuts.
            if (_repositorioCaja is not null)
            {
                var cortesPayload = new List<object>();
                // Turno activo si existe
                if (!string.IsNullOrWhiteSpace(_sesion.CajaId))
                {
                    // The open shift is looked up only when the session has a caja. It is sent
                    // with state "abierto", all sales totals at zero, no declared cash, no close
                    // time, and expected cash equal to its opening float.
                    var activo = await _repositorioCaja.ObtenerTurnoActivoAsync(_sesion.CajaId);
                    if (activo is not null)
                    {
                        var utcAbierto = activo.AbiertoEn.Kind == DateTimeKind.Utc ? activo.AbiertoEn : DateTime.SpecifyKind(activo.AbiertoEn, DateTimeKind.Local).ToUniversalTime();
                        cortesPayload.Add(new
                        {
                            turnoId = ParsearGuidONuevo(activo.TurnoId),
                            fondoInicialCentavos = activo.FondoInicial,
                            totalVentasCentavos = 0L,
                            totalEfectivoCentavos = 0L,
                            totalTarjetaCentavos = 0L,
                            totalTransferenciaCentavos = 0L,
                            totalOtrosCentavos = 0L,
                            efectivoEsperadoCentavos = activo.FondoInicial,
                            efectivoDeclaradoCentavos = (long?)null,
                            diferenciaCentavos = 0L,
                            estado = "abierto",
                            abiertoEn = utcAbierto,
                            cerradoEn = (DateTime?)null,
                            observaciones = "Turno activo sincronizado desde Desktop"
                        });
                    }
                }

                // Cuts are read per caja of this business. The window runs from 30 days ago to one day
                // ahead, so records stamped later today are included, and the 50 latest are taken.
                var histCortes = new List<DtoHistorialCorte>();
                // The cajas list comes from step 1, so each caja of this business's branches is
                // queried exactly once.
                foreach (var cajaNegocio in cajas)
                {
                    histCortes.AddRange(await _repositorioCaja.ObtenerHistorialCortesAsync(cajaNegocio.CajaId, DateTime.UtcNow.AddDays(-30), DateTime.UtcNow.AddDays(1)));
                }
                // Sorting across all cajas before Take keeps the 50 most recently closed cuts
                // overall, not 50 per caja. With three cajas returning 30 cuts each, 90 are merged
                // and the 40 oldest by CerradoEn are dropped.
                histCortes = histCortes.OrderByDescending(c => c.CerradoEn).Take(50).ToList();
                foreach (var corte in histCortes)
                {
                    // Both the opening and the closing time get the UTC conversion used above.
                    var utcApertura = corte.IniciadoEn.Kind == DateTimeKind.Utc ? corte.IniciadoEn : DateTime.SpecifyKind(corte.IniciadoEn, DateTimeKind.Local).ToUniversalTime();
                    var utcCierre = corte.CerradoEn.Kind == DateTimeKind.Utc ? corte.CerradoEn : DateTime.SpecifyKind(corte.CerradoEn, DateTimeKind.Local).ToUniversalTime();

                    // Decimal totals are sent as long cents, totalOtros is always 0 and the state
                    // is "cerrado". The observation text is "Corte " plus the folio when the
                    // observations are blank; otherwise it is the folio, a colon and the text, as
                    // in "F-12: faltante".
                    cortesPayload.Add(new
                    {
                        turnoId = ParsearGuidONuevo(corte.CorteId),
                        fondoInicialCentavos = (long)Math.Round(corte.FondoInicial * 100, MidpointRounding.AwayFromZero),
                        totalVentasCentavos = (long)Math.Round(corte.TotalVentas * 100, MidpointRounding.AwayFromZero),
                        totalEfectivoCentavos = (long)Math.Round(corte.TotalEfectivo * 100, MidpointRounding.AwayFromZero),
                        totalTarjetaCentavos = (long)Math.Round(corte.TotalTarjeta * 100, MidpointRounding.AwayFromZero),
                        totalTransferenciaCentavos = (long)Math.Round(corte.TotalTransferencia * 100, MidpointRounding.AwayFromZero),
                        totalOtrosCentavos = 0L,
                        efectivoEsperadoCentavos = (long)Math.Round(corte.EfectivoEsperado * 100, MidpointRounding.AwayFromZero),
                        efectivoDeclaradoCentavos = (long?)Math.Round(corte.EfectivoDeclarado * 100, MidpointRounding.AwayFromZero),
                        diferenciaCentavos = (long)Math.Round(corte.Diferencia * 100, MidpointRounding.AwayFromZero),
                        estado = "cerrado",
                        abiertoEn = utcApertura,
                        cerradoEn = (DateTime?)utcCierre,
                        observaciones = string.IsNullOrWhiteSpace(corte.Observaciones) ? "Corte " + corte.Folio : corte.Folio + ": " + corte.Observaciones
                    });
                }

                // The request is sent only when at least one open shift or cut was collected.
                if (cortesPayload.Count > 0)
                {
                    using var reqTurnos = await http.PostAsJsonAsync(urlBase + "/api/v1/sync/onboarding/turnos", cortesPayload);
                    reqTurnos.EnsureSuccessStatusCode();
                    totalTurnos = cortesPayload.Count;
                }
            }
            pasoTurnos.Detalle = $"{totalTurnos} cortes/turnos";
            pasoTurnos.EstadoTexto = totalTurnos > 0 ? "Subido" : "Sin registros";
            pasoTurnos.Variante = totalTurnos > 0 ? "exito" : "neutro";
            PorcentajeSubidaNube = 88;

            // PASO 10: Ventas y Detalles (Últimos 30 días)
            var totalTickets = 0;
            pasoVentas.EstadoTexto = "Subiendo...";
            pasoVentas.Variante = "info";
            TextoPasoActualNube = "Paso 8 de 8: Subiendo ventas y detalles...";
            // Sales need both the repository and a branch id. The window runs from 30 days ago to
            // one day ahead, and ListarTicketsHistorialAsync receives 100 as its last argument.
            if (_repositorioVenta is not null && !string.IsNullOrWhiteSpace(sucursalId))
            {
                var fechaInicioUtc = DateTime.UtcNow.AddDays(-30);
                var fechaFinUtc = DateTime.UtcNow.AddDays(1);
                var ticketsLocales = (await _repositorioVenta.ListarTicketsHistorialAsync(sucursalId, fechaInicioUtc, fechaFinUtc, 100)).ToList();

                if (ticketsLocales.Count > 0)
                {
                    cajasLocales = new List<object>();
                    foreach (var tk in ticketsLocales)
                    {
                        // Lines and payments are read with two calls per ticket, one ticket after
                        // another.
                        var detalles = (await _repositorioVenta.ObtenerDetallesAsync(tk.TicketId)).ToList();
                        var pagos = (await _repositorioVenta.ObtenerPagosAsync(tk.TicketId)).ToList();

                        // Cancelled takes precedence over returned, so a ticket flagged both is
                        // sent as "cancelado", and one flagged neither is sent as "cobrado".
                        var estadoVenta = tk.EstaCancelado ? "cancelado" : tk.EstaDevuelto ? "devolucion" : "cobrado";
                        var utcFecha = tk.Fecha.Kind == DateTimeKind.Utc ? tk.Fecha : DateTime.SpecifyKind(tk.Fecha, DateTimeKind.Local).ToUniversalTime();

                        // Ticket totals are decimals converted to long cents. Line price and
                        // discount are sent as stored, with negative values raised to 0. Lines
                        // with a quantity of zero or less and payments with an amount of zero or
                        // less are left out. Blank names become "Artículo" and blank payment
                        // methods "efectivo". The received amount repeats the payment amount, and
                        // negative change becomes 0.
                        cajasLocales.Add(new
                        {
                            folioTicket = tk.Folio,
                            fechaVenta = utcFecha,
                            subtotalCentavos = (long)Math.Round(tk.Subtotal * 100, MidpointRounding.AwayFromZero),
                            impuestosCentavos = (long)Math.Round(tk.Impuestos * 100, MidpointRounding.AwayFromZero),
                            descuentoCentavos = (long)Math.Round(tk.Descuento * 100, MidpointRounding.AwayFromZero),
                            totalCentavos = (long)Math.Round(tk.Total * 100, MidpointRounding.AwayFromZero),
                            estado = estadoVenta,
                            detalles = detalles.Where(d => d.Cantidad > 0).Select(d => new
                            {
                                productoId = Guid.TryParse(d.ProductoId, out var prodG) ? (Guid?)prodG : null,
                                codigoBarras = string.IsNullOrWhiteSpace(d.CodigoBarras) ? null : d.CodigoBarras.Trim(),
                                productoNombre = string.IsNullOrWhiteSpace(d.NombreSnapshot) ? "Artículo" : d.NombreSnapshot,
                                cantidad = d.Cantidad,
                                precioUnitarioCentavos = Math.Max(0, d.PrecioUnitario),
                                descuentoCentavos = Math.Max(0, d.Descuento)
                            }).ToList(),
                            pagos = pagos.Where(p => p.Monto > 0).Select(p => new
                            {
                                metodoPago = string.IsNullOrWhiteSpace(p.FormaPago) ? "efectivo" : p.FormaPago.Trim().ToLowerInvariant(),
                                montoCentavos = p.Monto,
                                montoRecibidoCentavos = (int?)p.Monto,
                                cambioCentavos = Math.Max(0, p.Cambio),
                                referencia = p.Referencia
                            }).ToList()
                        });
                    }

                    // Unlike the onboarding steps, sales go to the tickets push endpoint. They are
                    // wrapped with the branch and caja ids, each null when not a valid Guid, and
                    // with soloResumen set to false.
                    var payloadVentas = new
                    {
                        sucursalId = Guid.TryParse(sucursalId, out var sucG) ? (Guid?)sucG : null,
                        cajaId = Guid.TryParse(_sesion.CajaId, out var cajaG) ? (Guid?)cajaG : null,
                        soloResumen = false,
                        tickets = cajasLocales
                    };

                    using var reqVentas = await http.PostAsJsonAsync(urlBase + "/api/v1/sync/tickets/push", payloadVentas);
                    reqVentas.EnsureSuccessStatusCode();
                    totalTickets = cajasLocales.Count;
                }
            }
            pasoVentas.Detalle = $"{totalTickets} tickets";
            pasoVentas.EstadoTexto = totalTickets > 0 ? "Subido" : "Sin registros";
            pasoVentas.Variante = totalTickets > 0 ? "exito" : "neutro";
            PorcentajeSubidaNube = 92;

            // PASO 11: Colaboradores y Movimientos de Inventario (Kardex)
            var totalUsuariosSync = 0;
            var totalMovsSync = 0;
            pasoEquipoKardex.EstadoTexto = "Subiendo...";
            pasoEquipoKardex.Variante = "info";
            TextoPasoActualNube = "Paso 10 de 10: Subiendo colaboradores y movimientos de inventario...";
            
            // Users are sent with only their id, name, username, active flag and lower-cased role,
            // which is "cajero" when blank.
            if (_repositorioUsuario is not null)
            {
                var usuariosLocales = (await _repositorioUsuario.ListarTodosLosUsuariosAsync(negocioId)).ToList();
                if (usuariosLocales.Count > 0)
                {
                    var payloadUsuarios = usuariosLocales.Select(u => new
                    {
                        usuarioId = ParsearGuidONuevo(u.UsuarioId),
                        nombre = u.Nombre,
                        username = u.Username,
                        rol = string.IsNullOrWhiteSpace(u.Rol) ? "cajero" : u.Rol.Trim().ToLowerInvariant(),
                        activo = u.Activo
                    }).ToList();

                    using var reqUsr = await http.PostAsJsonAsync(urlBase + "/api/v1/sync/onboarding/usuarios", payloadUsuarios);
                    reqUsr.EnsureSuccessStatusCode();
                    totalUsuariosSync = payloadUsuarios.Count;
                }
            }

            // Inventory movements need a branch id. The filter covers the last 30 days up to one
            // day ahead, with Limite set to 150.
            if (_repositorioInventario is not null && !string.IsNullOrWhiteSpace(sucursalId))
            {
                var movsGlobales = await _repositorioInventario.ObtenerMovimientosGlobalesAsync(new DtoFiltroMovimientosInventario
                {
                    SucursalId = sucursalId,
                    FechaInicioUtc = DateTime.UtcNow.AddDays(-30),
                    FechaFinUtc = DateTime.UtcNow.AddDays(1),
                    Limite = 150
                });

                if (movsGlobales.Count > 0)
                {
                    // A block lambda lets the UTC conversion be computed once per movement before
                    // its payload is built. Blank movement types become "ajuste", and the others
                    // are lower-cased.
                    var payloadMovs = movsGlobales.Select(m =>
                    {
                        var utcOcurrido = m.OcurridoEn.Kind == DateTimeKind.Utc ? m.OcurridoEn : DateTime.SpecifyKind(m.OcurridoEn, DateTimeKind.Local).ToUniversalTime();
                        return new
                        {
                            movimientoId = ParsearGuidONuevo(m.MovimientoId),
                            productoId = Guid.TryParse(m.ProductoId, out var prodG) ? (Guid?)prodG : null,
                            codigoBarras = string.IsNullOrWhiteSpace(m.CodigoBarras) ? null : m.CodigoBarras.Trim(),
                            productoNombre = m.ProductoNombre,
                            tipo = string.IsNullOrWhiteSpace(m.Tipo) ? "ajuste" : m.Tipo.Trim().ToLowerInvariant(),
                            cantidad = m.Cantidad,
                            cantidadAntes = m.CantidadAntes,
                            cantidadDespues = m.CantidadDespues,
                            nota = m.Nota,
                            referenciaId = m.ReferenciaId,
                            ocurridoEn = utcOcurrido
                        };
                    }).ToList();

                    using var reqMovs = await http.PostAsJsonAsync(urlBase + "/api/v1/sync/onboarding/movimientos", payloadMovs);
                    reqMovs.EnsureSuccessStatusCode();
                    totalMovsSync = payloadMovs.Count;
                }
            }

            pasoEquipoKardex.Detalle = $"{totalUsuariosSync} usuarios · {totalMovsSync} movs";
            pasoEquipoKardex.EstadoTexto = (totalUsuariosSync > 0 || totalMovsSync > 0) ? "Subido" : "Sin registros";
            pasoEquipoKardex.Variante = (totalUsuariosSync > 0 || totalMovsSync > 0) ? "exito" : "neutro";
            // These lines run only when no step threw, so 100 percent and the completion text mean
            // every request returned success.
            PorcentajeSubidaNube = 100;
            TextoPasoActualNube = "Sincronización completa finalizada correctamente.";

            // The last successful sync is recorded first, and the cloud account status is queried
            // after it. Both calls are still inside the try, so a failure in either is reported
            // like a failed upload step.
            await RegistrarUltimaSincronizacionExitosaAsync();
            await ConsultarEstadoCuentaCloudAsync();

            // The summary counts only products, clients, suppliers and sales; the other counts
            // stay visible in the step list.
            MostrarMensaje($"[OK] Datos subidos a GalneRen Cloud: {totalProductos} productos, {totalClientes} clientes, {totalProveedores} proveedores y {totalTickets} ventas.", true);
        }
        catch (Exception ex)
        {
            // At most one step is in the "Subiendo..." state at a time, because each step replaces
            // that text before the next begins, so this finds the step that failed. If the
            // exception came before the first step or after the last one, nothing matches and only
            // the overall text changes. Data posted by earlier steps is not undone here.
            var pasoActivo = PasosSubidaNube.FirstOrDefault(p => p.EstadoTexto == "Subiendo...");
            if (pasoActivo is not null)
            {
                pasoActivo.EstadoTexto = "Error";
                pasoActivo.Variante = "peligro";
                pasoActivo.Detalle = ex.Message;
            }
            // The exception message is shown both in the step detail and in the overall progress
            // text.
            TextoPasoActualNube = "Error durante la subida: " + ex.Message;

            // The full exception goes to the Serilog log, while the user sees only its message.
            Serilog.Log.Error(ex, "Error al subir datos a GalneRen Cloud.");
            MostrarMensaje("No se pudieron subir los datos a la nube: " + ex.Message, false);
        }
        finally
        {
            // The busy flag is cleared on every path out of the try. The progress panel flag is
            // left as it is, so the step list with its final or error states stays on screen.
            EstaSubiendoCatalogo = false;
        }
    }
}
