/*
 * Part of the checkout view model: it covers the cash-shift status, loading the screen layout, the
 * business header values, short-lived alerts, and the path that turns typed text or a scanned code
 * into ticket lines. ProcesarEntradaAsync reads an optional "quantity*term" prefix and tries a
 * barcode lookup before a name search. It settles ties through view-supplied callbacks, asks for a
 * weight on bulk items, and then hands the product to AgregarEmpaqueAlTicket or
 * AgregarProductoAlTicketAsync. The view talks back through delegate members such as
 * SolicitarEnfoqueBuscador, SolicitarSeleccionVariante and SolicitarPesajeBascula, and every call
 * site null-checks them and has a fallback. All alerts share one cancellation source, so each new
 * alert restarts the hide delay.
 */
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Servicios;
using GalneRen.Nucleo.Utilidades;
using Serilog;

namespace GalneRen.Interfaz.ModelosVista.Cobro;

public partial class ModeloVistaCobro
{
    /// <summary>
    /// Chooses among four outcomes. A success with a shift marks it open. A failure while a shift
    /// was already open keeps it open with an offline note. A success with no data marks it closed.
    /// A failure while no shift was open shows it as closed. A thrown exception follows the same
    /// two failure outcomes, so a network error never closes a shift that was known to be open.
    /// </summary>
    [RelayCommand]
    public async Task VerificarEstadoTurnoAsync()
    {
        try
        {
            var resultado = await _servicioCaja.ObtenerTurnoActivoAsync();
            if (resultado is { IsExito: true, Datos: not null })
            {
                TieneTurnoAbierto = true;
                // FondoInicial is divided by 100m, so it is held as whole cents: 150000 shows as
                // 1500.00 in the current culture's currency format.
                InfoTurnoCaja = $"Turno Abierto · Fondo: {resultado.Datos.FondoInicial / 100m:C2}";
            }
            else if (!resultado.IsExito && TieneTurnoAbierto)
            {
                // Error de red pero el turno ya estaba abierto localmente: mantener estado y mostrar advertencia
                InfoTurnoCaja = "Turno Abierto (Trabajando sin red)";
            }
            else if (resultado is { IsExito: true, Datos: null })
            {
                // Respuesta exitosa confirmando que NO hay turno abierto
                TieneTurnoAbierto = false;
                InfoTurnoCaja = "Caja Cerrada (Sin Turno)";
            }
            else if (!TieneTurnoAbierto)
            {
                // Error de red, pero no había turno abierto previamente
                TieneTurnoAbierto = false;
                InfoTurnoCaja = "Caja Cerrada";
            }
        }
        catch
        {
            // Same rule as the failure branches above: the earlier open or closed state decides
            // the text, and the exception is swallowed so the command never faults.
            if (!TieneTurnoAbierto)
            {
                TieneTurnoAbierto = false;
                InfoTurnoCaja = "Caja Cerrada";
            }
            else
            {
                InfoTurnoCaja = "Turno Abierto (Trabajando sin red)";
            }
        }
    }

    /// <summary>
    /// Opening the shift is left entirely to the view's callback; with no callback attached, the
    /// command does nothing.
    /// </summary>
    [RelayCommand]
    public void AbrirTurno() => SolicitarAperturaTurno?.Invoke();

    /// <summary>
    /// Without the layout service, this returns before anything is assigned or notified, so the
    /// previous Diseno and its bound values stay as they were.
    /// </summary>
    public async Task CargarDisenoAsync()
    {
        if (_servicioDisenoCobro is null) return;

        // MVVM puro: resuelve el negocio desde la sesión sin depender de la vista
        var sucursalId = _sesion?.NegocioId ?? string.Empty;
        // An empty string is sent when there is no session, so the service is asked for
        // preferences with an empty identifier.
        Diseno = await _servicioDisenoCobro.ObtenerPreferenciaActualAsync(sucursalId);

        // Notifica a la vista que debe reconstruir la geometria del POS (XAML)
        NotificarCambiosDiseno();
    }

    /// <summary>Invocado por la vista cuando el AutoGrid detecta el cambio de columnas (MVVM puro).</summary>
    public void ActualizarColumnasAuto(int columnas)
    {
        // Skipping equal values avoids pointless re-layout when the grid reports the same column
        // count again; only the effective column count is re-announced.
        if (ColumnasAuto != columnas)
        {
            ColumnasAuto = columnas;
            OnPropertyChanged(nameof(ColumnasCatalogoEfectivas));
        }
    }

    /// <summary>
    /// Every property the POS layout binds to must be listed here, or the view will not refresh it
    /// after CargarDisenoAsync swaps Diseno.
    /// </summary>
    private void NotificarCambiosDiseno()
    {
        OnPropertyChanged(nameof(EsLadoTicketDerecha));
        OnPropertyChanged(nameof(EsLadoTicketIzquierda));
        OnPropertyChanged(nameof(MostrarPanelPublicidad));
        OnPropertyChanged(nameof(MostrarPanelCatalogo));
        OnPropertyChanged(nameof(MostrarBarraCategorias));
        OnPropertyChanged(nameof(MostrarImagenTarjeta));
        OnPropertyChanged(nameof(MostrarExistenciasTarjeta));
        OnPropertyChanged(nameof(MostrarPreciosTarjeta));
        OnPropertyChanged(nameof(AjusteImagenTarjeta));
        OnPropertyChanged(nameof(EstiloTarjetaActivo));
        OnPropertyChanged(nameof(TituloCatalogoPantalla));
        OnPropertyChanged(nameof(ColumnasCatalogoEfectivas));
        OnPropertyChanged(nameof(AltoImagenTarjeta));
        OnPropertyChanged(nameof(AltoMinimoTarjeta));
        OnPropertyChanged(nameof(AnchoTicketMinWidth));
        OnPropertyChanged(nameof(AnchoTicketMaxWidth));
        OnPropertyChanged(nameof(AnchoColumnaIzquierda));
        OnPropertyChanged(nameof(AnchoColumnaDerecha));
        OnPropertyChanged(nameof(MinAnchoColumnaIzquierda));
        OnPropertyChanged(nameof(MinAnchoColumnaDerecha));
        OnPropertyChanged(nameof(MaxAnchoColumnaDerecha));
    }

    /// <summary>
    /// Fallback chain: the cached business name, then the session name, then the literal
    /// "GalneRen"; a whitespace-only value counts as missing.
    /// </summary>
    public string NombreNegocio => !string.IsNullOrWhiteSpace(_negocioCache?.Nombre) ? _negocioCache.Nombre : (!string.IsNullOrWhiteSpace(_sesion?.NegocioNombre) ? _sesion.NegocioNombre : "GalneRen");
    public string LogoNegocioPath => GalneRen.Nucleo.Utilidades.ManejadorImagenesGalneRen.ObtenerRutaLogoEfectiva(_negocioCache?.LogoPath);
    /// <summary>
    /// The file is checked on disk on every read, so LogoNegocioPath can hold a path while the logo
    /// stays hidden because the file is gone.
    /// </summary>
    public bool TieneLogoNegocio => !string.IsNullOrWhiteSpace(LogoNegocioPath) && File.Exists(LogoNegocioPath);
    /// <summary>
    /// Same chain as NombreNegocio but for the branch, ending in "Sucursal Principal".
    /// </summary>
    public string NombreSucursal => !string.IsNullOrWhiteSpace(_sucursalCache?.Nombre) ? _sucursalCache.Nombre : (!string.IsNullOrWhiteSpace(_sesion?.SucursalNombre) ? _sesion.SucursalNombre : "Sucursal Principal");
    public string DireccionSucursal => !string.IsNullOrWhiteSpace(_sucursalCache?.Direccion) ? _sucursalCache.Direccion : string.Empty;
    /// <summary>
    /// Prefers the business phone, then the branch phone, and gives an empty string when neither is
    /// set.
    /// </summary>
    public string TelefonoNegocio => !string.IsNullOrWhiteSpace(_negocioCache?.Telefono) ? _negocioCache.Telefono : (!string.IsNullOrWhiteSpace(_sucursalCache?.Telefono) ? _sucursalCache.Telefono : string.Empty);


    /// <summary>
    /// A message prefix overrides the variant the caller passed: "[AVISO] Sin red" is shown as "Sin
    /// red" with variant "advertencia". Prefixes are matched case-insensitively, and they are
    /// checked in order, before the keyword rule.
    /// </summary>
    public void MostrarAlerta(string mensaje, string variante = "error")
    {
        // 1. Detectar variante por prefijos estandarizados
        if (mensaje.StartsWith("[OK]", StringComparison.OrdinalIgnoreCase)) 
        { 
            variante = "exito"; 
            mensaje = mensaje.Replace("[OK] ", "").Replace("[OK]", "").Trim(); 
        }
        else if (mensaje.StartsWith("[AVISO]", StringComparison.OrdinalIgnoreCase)) 
        { 
            variante = "advertencia"; 
            mensaje = mensaje.Replace("[AVISO] ", "").Replace("[AVISO]", "").Trim(); 
        }
        else if (mensaje.StartsWith("[ERROR]", StringComparison.OrdinalIgnoreCase)) 
        { 
            variante = "error"; 
            mensaje = mensaje.Replace("[ERROR] ", "").Replace("[ERROR]", "").Trim(); 
        }
        // 2. Detección por palabras clave comunes
        else if (mensaje.Contains("agotado", StringComparison.OrdinalIgnoreCase) || 
                 mensaje.Contains("no tiene existencias", StringComparison.OrdinalIgnoreCase) ||
                 mensaje.Contains("insuficiente", StringComparison.OrdinalIgnoreCase))
        {
            // The stock keywords force "error" only when no prefix matched; any other message
            // keeps the caller's variant.
            variante = "error";
        }

        MensajeAlerta = mensaje;
        VarianteAlerta = variante;
        TieneAlerta = true;

        ReproducirSonidoAlerta(variante);

        // The previous hide delay is cancelled before it is replaced, so an older alert's
        // four-second timer cannot hide this newer alert early.
        _ctsAlerta?.Cancel();
        _ctsAlerta?.Dispose();
        _ctsAlerta = new CancellationTokenSource();
        var token = _ctsAlerta.Token;

        _ = Task.Run(async () =>
        {
            // When a newer alert cancels the token, the delay ends by cancellation inside this
            // discarded task, and the line that hides the alert is never reached.
            await Task.Delay(4000, token);
            if (token.IsCancellationRequested) return;
            TieneAlerta = false;
        }, token);
    }

    /// <summary>
    /// Runs on the thread pool so playback never holds up the caller. "exito" plays Asterisk, and
    /// every other variant, including "advertencia", plays Exclamation.
    /// </summary>
    private static void ReproducirSonidoAlerta(string variante)
    {
        _ = Task.Run(() =>
        {
            try
            {
                if (variante == "exito")
                {
                    System.Media.SystemSounds.Asterisk.Play();
                }
                else
                {
                    System.Media.SystemSounds.Exclamation.Play();
                }
            }
            catch
            {
                // Ignorar errores de audio para no afectar el POS
            }
        });
    }

    /// <summary>
    /// The pulse timer is set to null after disposal, so a second Dispose call skips it. The three
    /// other cancellation sources are disposed without being cancelled first.
    /// </summary>
    public void Dispose()
    {
        // Detener y liberar el timer de pulso de tarjeta de inventario
        _timerPulsoInventario?.Dispose();
        _timerPulsoInventario = null;

        _ctsSugerencias?.Dispose();
        _ctsFiltroCatalogo?.Dispose();
        _ctsPromociones?.Dispose();
    }



    /// <summary>
    /// Main entry handler. It validates and parses the input, tries barcode candidates and then
    /// name search, resolves ambiguity, obtains a weight for bulk items, and adds the product as a
    /// package or as a normal line. Every exit path clears or refocuses the search box.
    /// </summary>
    [RelayCommand]
    public async Task ProcesarEntradaAsync()
    {
        // Cancelling pending suggestion work first keeps late suggestion results from reopening
        // the list over the ticket.
        _ctsSugerencias?.Cancel();
        MostrarSugerencias = false;
        SugerenciasBusqueda.Clear();
        OnPropertyChanged(nameof(TieneSugerencias));

        string? entrada = CodigoOTexto?.Trim();
        if (string.IsNullOrWhiteSpace(entrada))
        {
            MostrarAlerta("Escribe el nombre o código de un producto para buscar.", "error");
            SolicitarEnfoqueBuscador?.Invoke();
            return;
        }

        // The previous alert is cleared only once the input is known to be non-empty.
        TieneAlerta = false;
        MensajeAlerta = string.Empty;

        decimal cantidad = 1m;
        string termino = entrada;

        // Split with a count of 2 keeps later asterisks in the term: "2*3*x" gives quantity "2"
        // and term "3*x".
        if (entrada.Contains('*'))
        {
            string[] partes = entrada.Split('*', 2);
            string strCantidad = partes[0].Trim();
            string strProducto = partes[1].Trim();

            // Compatibilidad dual de parseo: siempre aceptamos decimal estándar con punto (.) para compatibilidad con escáneres,
            // y también la coma (,) de la configuración de Windows (para uso manual rápido del usuario).
            if (decimal.TryParse(strCantidad, System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out cantidad) ||
                decimal.TryParse(strCantidad, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out cantidad))
            {
                // "0*coca" and negative quantities are rejected here, before any lookup takes
                // place.
                if (cantidad <= 0)
                {
                    MostrarAlerta("La cantidad multiplicadora debe ser mayor a 0.", "error");
                    SolicitarEnfoqueBuscador?.Invoke();
                    return;
                }

                // "2*" parses a quantity but has no product, so the alert echoes the quantity as
                // an example.
                if (string.IsNullOrWhiteSpace(strProducto))
                {
                    MostrarAlerta($"Escribe el código o nombre del producto a multiplicar por {cantidad:0.###} (ej: {cantidad:0.###}*coca).", "error");
                    SolicitarEnfoqueBuscador?.Invoke();
                    return;
                }

                termino = strProducto;
            }
            else
            {
                MostrarAlerta($"Formato de multiplicador inválido. Usa [cantidad]*[producto], por ejemplo: 3*coca", "error");
                SolicitarEnfoqueBuscador?.Invoke();
                return;
            }
        }

        // The lowercase form is used only to spot these keywords; the lookups below use the
        // trimmed term as typed. A keyword opens the generic-item modal and discards any quantity.
        string terminoNormalizado = termino.ToLowerInvariant();

        if (terminoNormalizado == "ins" || terminoNormalizado == "insert" ||
            terminoNormalizado == "comun" || terminoNormalizado == "común" ||
            terminoNormalizado == "articulo comun" || terminoNormalizado == "artículo común")
        {
            CodigoOTexto = string.Empty;
            await AbrirModalArticuloComunAsync();
            return;
        }

        // The barcode lookup comes first because one code can return several variants that share
        // it.
        ResultadoOperacion<IEnumerable<DtoProductoCatalogo>> resPorCodigo =
            await _servicioCatalogo.ObtenerProductosPorCodigoBarrasAsync(termino);

        if (resPorCodigo.IsExito && resPorCodigo.Datos is not null && resPorCodigo.Datos.Any())
        {
            var candidatosExactos = resPorCodigo.Datos.ToList();
            DtoProductoCatalogo productoElegido;

            if (candidatosExactos.Count == 1)
            {
                productoElegido = candidatosExactos[0];
            }
            else
            {
                // With no picker attached, the first candidate is used. Cancelling the picker
                // clears the input and abandons the entry.
                if (SolicitarSeleccionVariante is not null)
                {
                    var varianteElegida = await SolicitarSeleccionVariante(candidatosExactos);
                    if (varianteElegida is null)
                    {
                        CodigoOTexto = string.Empty;
                        SolicitarEnfoqueBuscador?.Invoke();
                        return;
                    }
                    productoElegido = varianteElegida;
                }
                else
                {
                    productoElegido = candidatosExactos[0];
                }
            }

            // This fixed identifier marks the generic item, which always goes through its own
            // modal instead of being added directly.
            if (productoElegido.ProductoId == "prod_comun")
            {
                CodigoOTexto = string.Empty;
                await AbrirModalArticuloComunAsync();
                return;
            }

            // A weight is asked for only when no explicit multiplier was typed, so "0.75*" on a
            // bulk item bypasses the scale. The order is: the view's dialog, seeded with the live
            // reading; otherwise the live PesoBascula if positive; otherwise one service read. If
            // that read fails, the quantity stays at 1.
            if (productoElegido.EsGranel && !entrada.Contains('*'))
            {
                if (SolicitarPesajeBascula is not null)
                {
                    decimal? pesoElegido = await SolicitarPesajeBascula(productoElegido, PesoBascula);
                    if (pesoElegido.HasValue && pesoElegido.Value > 0)
                        cantidad = pesoElegido.Value;
                    else
                    {
                        // Cancelling the weight dialog, or confirming zero, drops the entry
                        // without refocusing the search box.
                        CodigoOTexto = string.Empty;
                        return;
                    }
                }
                else if (PesoBascula > 0)
                {
                    cantidad = PesoBascula;
                }
                else
                {
                    var pesoRes = await _servicioBascula.LeerPesoAsync();
                    if (pesoRes.IsExito && pesoRes.Datos > 0)
                        cantidad = pesoRes.Datos;
                }
            }

            // A closed-package sale requires the typed term to equal the package barcode (trimmed,
            // case-insensitive) and more than one unit per package. Scanning the single-unit
            // barcode of the same product takes the normal path.
            bool esCodigoCajaCerrada =
                !string.IsNullOrWhiteSpace(productoElegido.CodigoBarrasEmpaque) &&
                string.Equals(
                    termino,
                    productoElegido.CodigoBarrasEmpaque.Trim(),
                    StringComparison.OrdinalIgnoreCase) &&
                productoElegido.CantidadPorEmpaque > 1m;

            // The suggestions and input are reset before adding, so the box is cleared even when
            // the package sale is refused below.
            MostrarSugerencias = false;
            SinResultados = false;
            SugerenciasBusqueda.Clear();
            OnPropertyChanged(nameof(TieneSugerencias));
            CodigoOTexto = string.Empty;

            if (esCodigoCajaCerrada)
            {
                if (!productoElegido.PermiteVentaEmpaque)
                {
                    // Because the text begins with "[AVISO]", MostrarAlerta shows it as a warning
                    // even though "error" is passed.
                    MostrarAlerta($"[AVISO] El empaque cerrado de '{productoElegido.Nombre}' no está habilitado para venta en mostrador. Solo se vende por {productoElegido.Unidad}.", "error");
                    SolicitarEnfoqueBuscador?.Invoke();
                    return;
                }
                AgregarEmpaqueAlTicket(productoElegido, cantidad);
            }
            else
            {
                await AgregarProductoAlTicketAsync(productoElegido, cantidad, yaSeleccionoVariante: true);
            }
            SolicitarEnfoqueBuscador?.Invoke();
            return;
        }

        // The name search runs only when the barcode lookup failed or returned nothing. It is
        // limited to 25 products that are available for sale.
        ResultadoOperacion<IEnumerable<DtoProductoCatalogo>> resPorNombre =
            await _servicioCatalogo.BuscarProductosAsync(termino, soloDisponiblesParaVenta: true, limite: 25);

        if (resPorNombre.IsExito && resPorNombre.Datos is not null && resPorNombre.Datos.Any())
        {
            var todosCoincidentes = resPorNombre.Datos.ToList();

            DtoProductoCatalogo productoElegido;

            if (todosCoincidentes.Count == 1)
            {
                productoElegido = todosCoincidentes[0];
            }
            else
            {
                // Among the search hits, an exact barcode or internal-code match is preferred over
                // a partial name match.
                var coincidenciasExactas = todosCoincidentes.Where(p =>
                    string.Equals(p.CodigoBarras?.Trim(), termino, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(p.CodigoInterno?.Trim(), termino, StringComparison.OrdinalIgnoreCase)).ToList();

                // Several exact code matches are treated like barcode variants: the picker is used
                // if present, otherwise the first match.
                if (coincidenciasExactas.Count > 1)
                {
                    if (SolicitarSeleccionVariante is not null)
                    {
                        var varianteElegida = await SolicitarSeleccionVariante(coincidenciasExactas);
                        if (varianteElegida is null)
                        {
                            CodigoOTexto = string.Empty;
                            SolicitarEnfoqueBuscador?.Invoke();
                            return;
                        }
                        productoElegido = varianteElegida;
                    }
                    else
                    {
                        productoElegido = coincidenciasExactas[0];
                    }
                }
                else
                {
                    // One exact code match wins. Otherwise the first hit whose name, internal code
                    // or barcode equals the term is taken. For example, "coca" returning "Coca
                    // 600" and "Coca 2L" has no exact hit, so the picker opens over all results.
                    var productoPorNombreExacto = (coincidenciasExactas.Count == 1 ? coincidenciasExactas[0] : null) ??
                        todosCoincidentes.FirstOrDefault(p =>
                            string.Equals(p.Nombre?.Trim(), termino, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(p.CodigoInterno?.Trim(), termino, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(p.CodigoBarras?.Trim(), termino, StringComparison.OrdinalIgnoreCase));

                    if (productoPorNombreExacto is not null)
                    {
                        productoElegido = productoPorNombreExacto;
                    }
                    else
                    {
                        if (SolicitarSeleccionVariante is not null)
                        {
                            var varianteElegida = await SolicitarSeleccionVariante(todosCoincidentes);
                            if (varianteElegida is null)
                            {
                                CodigoOTexto = string.Empty;
                                SolicitarEnfoqueBuscador?.Invoke();
                                return;
                            }
                            productoElegido = varianteElegida;
                        }
                        else
                        {
                            // With no picker attached, an ambiguous name search takes the first
                            // hit in service order.
                            productoElegido = todosCoincidentes[0];
                        }
                    }
                }
            }

            // This duplicates the bulk-weight and package logic of the barcode branch, so any
            // change there must be repeated here to keep both entry paths consistent.
            if (productoElegido.EsGranel && !entrada.Contains('*'))
            {
                if (SolicitarPesajeBascula is not null)
                {
                    decimal? pesoElegido = await SolicitarPesajeBascula(productoElegido, PesoBascula);
                    if (pesoElegido.HasValue && pesoElegido.Value > 0)
                        cantidad = pesoElegido.Value;
                    else
                    {
                        CodigoOTexto = string.Empty;
                        return;
                    }
                }
                else if (PesoBascula > 0)
                {
                    cantidad = PesoBascula;
                }
                else
                {
                    var pesoRes = await _servicioBascula.LeerPesoAsync();
                    if (pesoRes.IsExito && pesoRes.Datos > 0)
                        cantidad = pesoRes.Datos;
                }
            }

            bool esCodigoCajaCerrada =
                !string.IsNullOrWhiteSpace(productoElegido.CodigoBarrasEmpaque) &&
                string.Equals(
                    termino,
                    productoElegido.CodigoBarrasEmpaque.Trim(),
                    StringComparison.OrdinalIgnoreCase) &&
                productoElegido.CantidadPorEmpaque > 1m;

            MostrarSugerencias = false;
            SinResultados = false;
            SugerenciasBusqueda.Clear();
            OnPropertyChanged(nameof(TieneSugerencias));
            CodigoOTexto = string.Empty;

            if (esCodigoCajaCerrada)
            {
                if (!productoElegido.PermiteVentaEmpaque)
                {
                    MostrarAlerta($"[AVISO] El empaque cerrado de '{productoElegido.Nombre}' no está habilitado para venta en mostrador. Solo se vende por {productoElegido.Unidad}.", "error");
                    SolicitarEnfoqueBuscador?.Invoke();
                    return;
                }
                AgregarEmpaqueAlTicket(productoElegido, cantidad);
            }
            else
            {
                await AgregarProductoAlTicketAsync(productoElegido, cantidad, yaSeleccionoVariante: true);
            }
            SolicitarEnfoqueBuscador?.Invoke();
            return;
        }

        // Reached only when neither lookup produced a product; a failed service call and an empty
        // result give the same alert.
        MostrarAlerta($"No se encontró producto con código o nombre: '{termino}'", "error");
        CodigoOTexto = string.Empty;
        SolicitarEnfoqueBuscador?.Invoke();
    }

    /// <summary>
    /// Tile-click path. A bulk product is weighed on the thread pool and then added on the WPF
    /// dispatcher. If the dialog is absent and no positive reading is available, it falls back to
    /// quantity 1 rather than aborting. When no Application exists, the product is never added.
    /// </summary>
    [RelayCommand]
    private void AgregarProductoRapido(DtoProductoCatalogo producto)
    {
        if (producto is null) return;

        decimal cantidad = 1m;
        if (producto.EsGranel)
        {
            // Capturamos lectura de báscula y mostramos modal de confirmación en un hilo en segundo plano
            // para no bloquear el hilo de UI al consultar la báscula.
            _ = Task.Run(async () =>
            {
                decimal cantFinal = 1m;
                if (SolicitarPesajeBascula is not null)
                {
                    decimal? peso = await SolicitarPesajeBascula(producto, PesoBascula);
                    if (peso.HasValue && peso.Value > 0)
                    {
                        cantFinal = peso.Value;
                    }
                    else
                    {
                        // El usuario canceló el pesaje modal, abortamos la operación
                        return;
                    }
                }
                else
                {
                    decimal pesoActual = PesoBascula;
                    if (pesoActual <= 0)
                    {
                        var pesoRes = await _servicioBascula.LeerPesoAsync();
                        cantFinal = (pesoRes.IsExito && pesoRes.Datos > 0) ? pesoRes.Datos : 1m;
                    }
                    else
                    {
                        cantFinal = pesoActual;
                    }
                }

                // Regresar al hilo de UI/WPF
                var app = System.Windows.Application.Current;
                // The ticket update is marshalled back to the dispatcher because the ticket
                // collection and totals are bound to the view.
                if (app != null)
                {
                    await app.Dispatcher.InvokeAsync(async () =>
                    {
                        await AgregarProductoAlTicketAsync(producto, cantFinal, yaSeleccionoVariante: true);
                    });
                }
            });
        }
        else
        {
            // Non-bulk tiles are added with quantity 1 as a fire-and-forget call. Passing
            // yaSeleccionoVariante: true skips the variant picker for a tile the user chose
            // directly.
            _ = AgregarProductoAlTicketAsync(producto, cantidad, yaSeleccionoVariante: true);
        }
    }

    /// <summary>
    /// Steps run in a fixed order: the generic-item check, the variant picker, the stock refresh,
    /// the composite expansion, and finally the plain add. Each step may replace the product or
    /// return early.
    /// </summary>
    public async Task AgregarProductoAlTicketAsync(DtoProductoCatalogo producto, decimal cantidad = 1m, bool yaSeleccionoVariante = false)
    {
        TieneAlerta = false;
        MostrarResumenCobroExitoso = false;

        // 1. Intercepción artículo común
        if (producto.ProductoId == "prod_comun")
        {
            await AbrirModalArticuloComunAsync();
            return;
        }

        // 2. Intercepción de selección de variante (Color/Marca) si trae código de barras
        if (!yaSeleccionoVariante && !string.IsNullOrWhiteSpace(producto.CodigoBarras) && SolicitarSeleccionVariante is not null)
        {
            var resVariantes = await _servicioCatalogo.ObtenerProductosPorCodigoBarrasAsync(producto.CodigoBarras);
            if (resVariantes.IsExito && resVariantes.Datos is not null)
            {
                var candidatos = resVariantes.Datos.ToList();
                if (candidatos.Count > 1)
                {
                    var productoElegido = await SolicitarSeleccionVariante(candidatos);
                    if (productoElegido is null)
                    {
                        SolicitarEnfoqueBuscador?.Invoke();
                        return;
                    }
                    producto = productoElegido;
                }
            }
        }

        // Si no es servicio ni compuesto y la política de stock bloquea la venta sin existencias,
        // verificamos el stock directamente en el inventario local.
        if (!producto.EsServicio && !producto.EsCompuesto && _repositorioInventario is not null && _sesion is not null && !string.IsNullOrEmpty(_sesion.SucursalId))
        {
            // The condition is policy 1, or policy 0 while PermitirVentaSinStockGeneral is false.
            // That case waits for the local stock count before adding; every other policy value
            // refreshes in the background and adds at once.
            if (producto.PoliticaStock == 1 || (producto.PoliticaStock == 0 && !PermitirVentaSinStockGeneral))
            {
                try
                {
                    // Consulta directa del inventario local por SucursalId + ProductoId
                    decimal stockLocal = await _repositorioInventario.ObtenerCantidadActualAsync(_sesion.SucursalId, producto.ProductoId);

                    // Proteger DTO inmutable usando "with" si detectamos discrepancia
                    if (stockLocal != producto.StockActual)
                    {
                        // The cached catalog entry is updated, and the line gets a copy made with
                        // "with", so the passed DTO itself is never changed.
                        ActualizarStockProductoEnMemoria(producto.ProductoId, stockLocal);
                        producto = producto with { StockActual = stockLocal };
                    }
                }
                catch (Exception ex)
                {
                    // A failed stock read is only logged, and the sale continues with the stock
                    // value the product already carried.
                    Log.Warning(ex, "[POS] No se pudo verificar stock en vivo para producto {ProductoId}. Se usara cache local.", producto.ProductoId);
                    // Si falla la consulta local, se usa el stock que ya trae el producto
                }
            }
            else
            {
                // Para las advertencias, lanzamos la consulta en segundo plano sin bloquear la UI
                SincronizarStockEnFondo(producto);
            }
        }

        // 3. Intercepción de compuestos / combos
        if (producto.EsCompuesto && _servicioCompuesto is not null)
        {
            try
            {
                var resEstructura = await _servicioCompuesto.ObtenerEstructuraCompuestoAsync(producto.ProductoId);
                if (resEstructura.IsExito && resEstructura.Datos is not null)
                {
                    var estructura = resEstructura.Datos;

                    foreach (var insumo in estructura.InsumosFijos)
                    {
                        // Every fixed input uses the same blocking rule as the product itself,
                        // scaled by the quantity being sold. For example, 0.2 kg per unit × 3 =
                        // 0.6 kg needed; with 0.5 kg in stock, the whole composite is refused.
                        bool estaBloqueado = insumo.PoliticaStock == 1 || (insumo.PoliticaStock == 0 && !PermitirVentaSinStockGeneral);

                        decimal cantidadRequerida = insumo.Cantidad * cantidad;
                        if (estaBloqueado && insumo.StockActual < cantidadRequerida)
                        {
                            MostrarAlerta($"Insumo agotado: No se puede preparar '{producto.Nombre}' porque '{insumo.Nombre}' no tiene existencias suficientes (Disponible: {insumo.StockActual:N2} {insumo.Unidad}, requiere {cantidadRequerida:N2}).", "error");
                            SolicitarEnfoqueBuscador?.Invoke();
                            return;
                        }
                    }

                    List<DtoComponenteSeleccionado>? seleccionados = null;

                    // When a selection is required but the view has no picker, seleccionados stays
                    // null, no composite line is built, and control falls through to the plain add
                    // at the end. A picker that returns null or an empty list aborts instead.
                    if (estructura.RequiereSeleccion)
                    {
                        if (SolicitarSeleccionCompuesto is not null)
                        {
                            seleccionados = await SolicitarSeleccionCompuesto(estructura);
                            if (seleccionados is null || seleccionados.Count == 0)
                            {
                                SolicitarEnfoqueBuscador?.Invoke();
                                return;
                            }
                        }
                    }
                    else
                    {
                        // Fixed inputs become components with no extra charge, carrying their
                        // stock data into the serialized list.
                        seleccionados = estructura.InsumosFijos.Select(i => new DtoComponenteSeleccionado
                        {
                            ProductoId = i.ProductoInsumoId,
                            Nombre = i.Nombre,
                            Cantidad = i.Cantidad,
                            Unidad = i.Unidad,
                            PrecioExtraCentavos = 0,
                            PoliticaStock = i.PoliticaStock,
                            StockDisponible = i.StockActual
                        }).ToList();
                    }

                    if (seleccionados is not null && seleccionados.Count > 0)
                    {
                        // Component extras are folded into all three price fields: a base of 80
                        // with extras of 10 and 5 gives 95 per unit.
                        decimal extraTotal = seleccionados.Sum(s => s.PrecioExtraDecimal);
                        string componentesJson = System.Text.Json.JsonSerializer.Serialize(seleccionados);

                        var itemCompuesto = new DtoItemTicket
                        {
                            ProductoId = producto.ProductoId,
                            CategoriaId = producto.CategoriaId,
                            MarcaId = producto.MarcaId,
                            Nombre = producto.Nombre,
                            CodigoBarras = producto.CodigoBarras,
                            Cantidad = cantidad,
                            PrecioMenudeo = producto.PrecioVenta + extraTotal,
                            PrecioListaSucursal = producto.PrecioVenta + extraTotal,
                            PrecioUnitario = producto.PrecioVenta + extraTotal,
                            Descuento = 0m,
                            EsGranel = false,
                            EsServicio = false,
                            PoliticaStock = producto.PoliticaStock,
                            StockDisponible = producto.StockActual,
                            Unidad = producto.Unidad,
                            CostoUnitario = producto.PrecioCosto,
                            ComponentesJson = componentesJson,
                            Nota = string.IsNullOrWhiteSpace(string.Join(", ", seleccionados.Where(s => s.PrecioExtraCentavos > 0 || estructura.RequiereSeleccion).Select(s => s.Nombre))) ? null : $"Incluye: {string.Join(", ", seleccionados.Where(s => s.PrecioExtraCentavos > 0 || estructura.RequiereSeleccion).Select(s => s.Nombre))}"
                        };

                        // The composite line is always appended as a new line and selected, and
                        // the totals are recomputed here, because this path returns before the
                        // plain add.
                        Partidas.Add(itemCompuesto);
                        PartidaSeleccionada = itemCompuesto;
                        RefrescarTotales();
                        SolicitarEnfoqueBuscador?.Invoke();
                        EmitirSonidoPistoleo();
                        return;
                    }
                }
                else
                {
                    // A failed structure lookup, like an exception in this block, falls through to
                    // the plain add, so the composite is still sold as one ordinary line.
                    Log.Warning("[PRODUCTO_COMPUESTO] No se pudo obtener la estructura de '{Nombre}': {Mensaje}", producto.Nombre, resEstructura?.Mensaje ?? "Resultado nulo");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[PRODUCTO_COMPUESTO] Error al procesar producto compuesto '{Nombre}' ({Id})", producto.Nombre, producto.ProductoId);
            }
        }

        // This is the shared final path for non-composite products and for every composite case
        // where no component line was built.
        AgregarProductoAlTicket(producto, cantidad);
    }
}
