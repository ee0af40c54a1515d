using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Interfaz.ModelosVista.Comun;

namespace GalneRen.Interfaz.ModelosVista.Catalogo;

public partial class ModeloVistaCatalogo : ModeloVistaBase, IActivableVista
{
    #region Alta rapida de producto

    /// <summary>
    /// Guarda un producto nuevo usando unicamente los datos capturados en el
    /// formulario de Alta rapida de producto. No invoca ningun dialogo ni
    /// navega a ninguna otra ventana.
    /// </summary>
    [RelayCommand]
    private async Task AltaRapidaAsync()
    {
        // 1) Limpiar estado previo de error/exito.
        AltaRapidaTieneError = false;
        AltaRapidaMensajeError = string.Empty;
        // NO limpiamos AltaRapidaTieneExito aqui: si veniamos de un alta previa
        // en moda rafaga, queremos mostrar "ultimo articulo guardado" hasta que
        // se guarde uno nuevo (el timer lo limpiara solo). Si no es rafaga
        // vamos a cerrar la ventana al instante, asi que da igual.
        // AltaRapidaMensajeExito se configura conforme el modo.

        // 2) Validaciones escalonadas (primero lo que sea inviable, despues dudable).
        if (string.IsNullOrWhiteSpace(AltaRapidaNombre))
        {
            AltaRapidaTieneError = true;
            AltaRapidaMensajeError = "Indica el nombre del articulo.";
            return;
        }

        // A price of zero passes this check; it is asked about below instead of being rejected.
        if (!AltaRapidaPrecioVenta.HasValue || AltaRapidaPrecioVenta.Value < 0)
        {
            AltaRapidaTieneError = true;
            AltaRapidaMensajeError = "Indica un precio de venta valido.";
            return;
        }

        // Confirmación: precio en 0. Es válido para obsequios/cortesías
        // (flores, empaques, muestras), pero suele ser un olvido accidental en captura,
        // así que se pide confirmación.
        if (AltaRapidaPrecioVenta.Value == 0
            && !Confirmar(
                    "¿Guardar con precio en $0.00?",
                    $"El producto '{AltaRapidaNombre}' se guardará con precio en $0.00.\n\n"
                    + "Si es una muestra, obsequio o cortesía está muy bien.\n\n"
                    + "¿Deseas guardarlo así o prefieres ponerle un precio?",
                    textoConfirmar: "Sí, guardar en $0.00", textoCancelar: "Poner precio")) return;

        // Advertencia: margen negativo (precio de venta menor al costo). Es un caso
        // legítimo (se liquida para mover mercancía) pero casi siempre fue un error
        // de captura, así que se avisa.
        if (AltaRapidaPrecioCosto.HasValue && AltaRapidaPrecioCosto.Value > 0
            && AltaRapidaPrecioVenta.HasValue && AltaRapidaPrecioVenta.Value > 0
            && AltaRapidaPrecioVenta.Value < AltaRapidaPrecioCosto.Value)
        {
            decimal perdida = AltaRapidaPrecioCosto.Value - AltaRapidaPrecioVenta.Value;
            // This is reached only when both prices are above zero. For example, a cost of 50 and
            // a price of 40 shows a loss of 10.
            if (!Confirmar(
                    "Revisión de precio",
                    $"El precio de venta ({AltaRapidaPrecioVenta.Value:C2}) es menor que su costo ({AltaRapidaPrecioCosto.Value:C2}).\n\n"
                    + $"Estarías cobrando {perdida:C2} por debajo de lo que te cuesta (útil para ofertas o liquidaciones).\n\n"
                    + "¿Deseas guardarlo con este precio o prefieres revisarlo?",
                    textoConfirmar: "Guardar con este precio", textoCancelar: "Revisar precio")) return;
        }

        // Stock is checked only for products, because a service's stock is ignored. An empty stock
        // field is allowed and simply records no initial stock.
        if (!AltaRapidaEsServicio && AltaRapidaStockInicial.HasValue && AltaRapidaStockInicial.Value < 0)
        {
            AltaRapidaTieneError = true;
            AltaRapidaMensajeError = "El stock inicial no puede ser menor a cero.";
            return;
        }

        // 3) Resolver unidad y impuestos por defecto si la app no los cargo todavia.
        var unidad = AltaRapidaUnidadSeleccionada
                     ?? UnidadesMedida.FirstOrDefault(u => string.Equals(u.Clave, "pza", StringComparison.OrdinalIgnoreCase))
                     ?? UnidadesMedida.FirstOrDefault();

        // The unit text uses the unit's Clave, or its Nombre when Clave is blank, or "pza" when no
        // unit exists at all.
        string unidadTexto = unidad != null
            ? (!string.IsNullOrWhiteSpace(unidad.Clave) ? unidad.Clave! : unidad.Nombre)
            : "pza";

        // Claves SAT por tipo de articulo: gen\u00E9rica para producto f\u00EDsico, de servicio
        // para un servicio (evita que un servicio quede identificado como producto material).
        // Para un producto, la clave de unidad SAT sale de la unidad elegida si la tiene.
        string claveSat = AltaRapidaEsServicio ? "80141600" : "01010101";
        // A service always takes "E48". A product takes the SAT key of its unit, falling back to
        // "H87" when that key is blank or no unit exists.
        string claveUnidadSat = AltaRapidaEsServicio
            ? "E48"
            : (!string.IsNullOrWhiteSpace(unidad?.ClaveSat) ? unidad!.ClaveSat! : "H87");

        // The default tax wins, or else the first one available. If no taxes are loaded the id
        // stays null, and the same id is used for both sale and purchase.
        string? impuestoId = ImpuestosDisponibles.FirstOrDefault(i => i.EsPredeterminado)?.ImpuestoId
                             ?? ImpuestosDisponibles.FirstOrDefault()?.ImpuestoId;

        // 4) Armar el DTO de guardado.
        var dto = new DtoGuardarProducto
        {
            ProductoId = null, // manda a crear, no actualizar
            CategoriaId = AltaRapidaCategoriaSeleccionada?.CategoriaId,
            Nombre = AltaRapidaNombre.Trim(),
            CodigoBarras = string.IsNullOrWhiteSpace(AltaRapidaCodigoBarras) ? null : AltaRapidaCodigoBarras.Trim(),
            PrecioVenta = AltaRapidaPrecioVenta!.Value,
            PrecioCosto = AltaRapidaEsServicio ? 0m : (AltaRapidaPrecioCosto ?? 0m),
            UnidadId = unidad?.UnidadId,
            Unidad = unidadTexto,
            EsGranel = (unidad?.PermiteDecimales == true),
            EsServicio = AltaRapidaEsServicio,
            ImpuestoVentaId = impuestoId,
            ImpuestoCompraId = impuestoId,
            ClaveProdServSat = claveSat,
            ObjetoImpuestoSat = "02",
            ClaveUnidadSat = claveUnidadSat,
            PermiteVentaEmpaque = false,
            Activo = true,
            DisponibleParaVenta = true,
            ImagenPath = string.IsNullOrWhiteSpace(AltaRapidaImagenPath) ? null : AltaRapidaImagenPath,
            SucursalId = SucursalSeleccionada?.SucursalId ?? _sesion?.SucursalId,
            PoliticaStock = 0 // General: se apega a la regla global de la tienda
        };

        // Every step after the product save runs inside its own try. A failure in the image,
        // price-list or stock step is logged and does not undo the product or stop the later
        // steps.
        try
        {
            // 5) Guardar el producto (creación) reutilizando el servicio del catálogo.
            var resultado = await _servicioCatalogo.GuardarProductoAsync(dto, true);

            if (resultado.IsExito)
            {
                // Si tenemos imagen capturada, la respaldamos en la BD local.
                var prodId = !string.IsNullOrEmpty(dto.ProductoId) ? dto.ProductoId : resultado.Datos;
                // The image is backed up only when its bytes were captured; a path with no bytes
                // skips this step. A failure here is only logged, so the product stays saved
                // without a stored image.
                if (!string.IsNullOrEmpty(prodId) && !string.IsNullOrWhiteSpace(AltaRapidaImagenPath) && _altaRapidaImagenBytesParaGuardar != null)
                {
                    try
                    {
                        var archivo = Path.GetFileName(AltaRapidaImagenPath);
                        await _servicioCatalogo.GuardarImagenProductoAsync(prodId, archivo, _altaRapidaImagenBytesParaGuardar);
                    }
                    catch (Exception exImgCopia)
                    {
                        Serilog.Log.Warning(exImgCopia, "[ALTA RAPIDA] No se pudo respaldar la imagen en BD local para {ProdId}", prodId);
                    }
                }

                // Sincronizamos la tarifa exacta en la lista de precios objetivo.
                if (_repositorioListas != null && !string.IsNullOrEmpty(prodId) && _sesion != null)
                {
                    try
                    {
                        // Inactive lists are included, so a branch's default list is still found
                        // and priced even when that list is inactive.
                        var listas = await _repositorioListas.ListarPorNegocioAsync(_sesion.NegocioId, soloActivas: false);
                        var preciosMultiples = new Dictionary<string, int>();

                        // 1) Averiguamos cuál es la lista predeterminada general del negocio
                        var listaMatrizMaestra = listas.FirstOrDefault(l => l.EsPredeterminada) 
                                                ?? listas.FirstOrDefault(l => l.Orden == 1);

                        // 2) Leemos la lista predeterminada asignada exclusivamente a este local/sucursal
                        string? listaSucursalId = SucursalSeleccionada?.ListaPrecioDefaultId;

                        // 3) Resolvemos nuestra lista objetivo: si el local tiene asignada una, se usa; si no, cae a la matriz general
                        var listaObjetivo = string.IsNullOrEmpty(listaSucursalId)
                            ? listaMatrizMaestra
                            : (listas.FirstOrDefault(l => l.ListaId == listaSucursalId) ?? listaMatrizMaestra);

                        // Si hay lista objetivo y tenemos un precio válido, le asignamos la tarifa exacta
                        if (listaObjetivo != null && dto.PrecioVenta > 0)
                        {
                            // The rate is stored as an integer count of cents, so 12.345 becomes
                            // 1235 (Math.Round on decimal rounds halves to even, so 12.125 gives
                            // 1212). A zero price never gets a rate, because the guard above skips
                            // it.
                            preciosMultiples[listaObjetivo.ListaId] = (int)Math.Round(dto.PrecioVenta * 100m);
                        }
                        // The dictionary holds at most one entry. Calling the save only when it
                        // has that entry avoids writing an empty set of prices.
                        if (preciosMultiples.Count > 0)
                        {
                            await _repositorioListas.GuardarPreciosMultiplesAsync(prodId, preciosMultiples);
                        }
                    }
                    catch (Exception exLista)
                    {
                        Serilog.Log.Warning(exLista, "[ALTA RAPIDA] Error al sincronizar tarifa de lista de precio para {ProdId}", prodId);
                    }
                }

                // Stock inicial: si se capturó un stock > 0 y el producto se guardó,
                // registramos un ajuste de inventario (Inicial) en la sucursal activa.
                if (!dto.EsServicio
                    && AltaRapidaStockInicial.HasValue
                    && AltaRapidaStockInicial.Value > 0
                    && _servicioInventario != null
                    && !string.IsNullOrEmpty(prodId))
                {
                    try
                    {
                        var ajuste = new DtoAjusteStock
                        {
                            ProductoId = prodId,
                            SucursalId = dto.SucursalId,
                            UsuarioId = _sesion?.UsuarioId,
                            Tipo = TipoMovimientoInventario.Entrada,
                            Cantidad = AltaRapidaStockInicial.Value,
                            Nota = "Inventario inicial al dar de alta el producto"
                        };

                        // A failed adjustment is logged as a warning, not shown to the user. The
                        // success message below still mentions the initial stock.
                        var resultadoAjuste = await _servicioInventario.RegistrarAjusteAsync(ajuste);
                        if (!resultadoAjuste.IsExito)
                        {
                            Serilog.Log.Warning(
                                "[ALTA RAPIDA] No se pudo registrar el stock inicial para {ProdId}: {Mensaje}",
                                prodId, resultadoAjuste.Mensaje);
                        }
                    }
                    catch (Exception exStock)
                    {
                        Serilog.Log.Error(exStock,
                            "[ALTA RAPIDA] Error inesperado al registrar stock inicial para {ProdId}", prodId);
                    }
                }

                // Recargar la lista del catalogo para que el nuevo producto aparezca
                // sin tener que reabrir la ventana.
                await CargarProductosAsync();

                // Calculamos si el producto llevó stock inicial para poner de manera apendix "Con Stock Inicial: X"
                string labelStockInicial = string.Empty;
                // This repeats the stock condition above but without the inventory-service check,
                // so the label appears even if no adjustment was attempted.
                if (!dto.EsServicio && AltaRapidaStockInicial.HasValue && AltaRapidaStockInicial.Value > 0)
                {
                    labelStockInicial = $" (Stock inicial: {AltaRapidaStockInicial.Value:N2})";
                }

                string notifTexto = $"[OK] Articulo '{dto.Nombre}' registrado exitosamente{labelStockInicial}";
                MostrarNotificacion(notifTexto, esError: false);

                if (AltaRapidaModoRafaga)
                {
                    // Encendido afirmativo con sonido de éxito y guardado en buffer.
                    // NO cerramos: solo limpiamos y refocamos para capturar nuevos productos a alta velocidad.
                    string msjExito = $"[OK] ¡Articulo '{dto.Nombre}' guardado correctamente (${dto.PrecioVenta:N2}){labelStockInicial}!";
                    // In burst mode the success message stays for 5000 ms. The error flag cleared
                    // at the start was never set again, so only the success message shows.
                    MostrarExitoAltaRapida(msjExito, duracionMs: 5000);

                    try
                    {
                        System.Media.SystemSounds.Asterisk.Play();
                    }
                    catch (Exception exSound)
                    {
                        // El ding es solo decorativo — no debe romper el flujo
                        // y va a log en vez de tragarse en silencio.
                        Serilog.Log.Debug(exSound, "No se pudo reproducir el sonido de confirmación del alta rápida.");
                    }

                    // Fields are cleared before focus is requested, so the next entry starts on an
                    // empty form.
                    LimpiarCamposAltaRapida();
                    SolicitarEnfoqueAltaRapida?.Invoke();
                }
                else
                {
                    // Cerramos la ventana de Alta rapida
                    _ctsAltaRapidaExito?.Cancel();
                    // Success is cleared along with its pending timer before the form is hidden,
                    // so the message does not reappear when the form is reopened.
                    AltaRapidaTieneExito = false;
                    AltaRapidaMensajeExito = string.Empty;
                    LimpiarCamposAltaRapida();
                    MostrarAltaRapida = false;
                }
            }
            else
            {
                // Error de negocio (validacion, codigo de barras duplicado, etc.)
                _ctsAltaRapidaExito?.Cancel();
                // Stopping the success timer and clearing the flag makes sure an earlier
                // burst-mode success message never shows together with this error.
                AltaRapidaTieneExito = false;
                AltaRapidaTieneError = true;
                AltaRapidaMensajeError = resultado.Mensaje;
            }
        }
        catch (Exception ex)
        {
            // Exceptions thrown here come from the product save itself, from the catalog reload,
            // or from the notification and clean-up code. The catch does not log them; it only
            // shows their message on the form.
            _ctsAltaRapidaExito?.Cancel();
            AltaRapidaTieneExito = false;
            AltaRapidaTieneError = true;
            AltaRapidaMensajeError = $"Error inesperado: {ex.Message}";
        }
    }
    #endregion
}

#region DTOs

/// <summary>
/// Un insumo de la receta del producto en edición, con el nombre y código
/// del insumo y el costo de su línea (cantidad × costo del insumo).
/// </summary>
public class DtoInsumoRecetaItem
{
    public string ProductoId { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Codigo { get; set; } = string.Empty;
    /// <summary>Cantidad del insumo usada en la receta.</summary>
    public decimal Cantidad { get; set; } = 1m;
    /// <summary>Unidad capturada en la receta (ej. 'kg').</summary>
    public string Unidad { get; set; } = string.Empty;
    /// <summary>Costo unitario del insumo.</summary>
    public decimal PrecioCosto { get; set; }
    /// <summary>ID de la unidad de medida del producto.</summary>
    public string? UnidadId { get; set; }
    /// <summary>Política de stock del insumo (0 general, 1 no vender sin stock, 2 vender sin stock).</summary>
    public int PoliticaStock { get; set; }
    /// <summary>Nombre legible de la política de stock en texto para el datagrid.</summary>
    public string PoliticaStockTexto => PoliticaStock switch
    {
        1 => "No vender s/stock",
        2 => "Vender s/stock",
        _ => "General"
    };

    /// <summary>Color representativo visual (badge) del tipo de control de stock.</summary>
    public string PoliticaStockColor => PoliticaStock switch
    {
        1 => "#EF4444", // Rojo brillante (advertencia/crítico)
        2 => "#10B981", // Verde esmeralda (permisivo/libre)
        _ => "#6B7280"  // Gris elegante (regla de sistema general)
    };

    /// <summary>Tooltip claro descriptivo de la regla del sistema.</summary>
    public string PoliticaStockTooltip => PoliticaStock switch
    {
        1 => "No permitir venta sin existencias: Requiere stock obligatorio para poder venderse.",
        2 => "Permitir venta sin existencias: Permite vender aunque no haya existencias en inventario.",
        _ => "Según configuración general: Se apega a la regla global de la tienda."
    };

    /// <summary>Costo de la línea = costo del insumo × cantidad usada.</summary>
    public decimal CostoLinea
    {
        // The line cost is computed on every read, so it always follows the current quantity and
        // cost. The setter does nothing, which means any value assigned to it is discarded.
        get => PrecioCosto * Cantidad;
        private set { }
    }
}
#endregion
