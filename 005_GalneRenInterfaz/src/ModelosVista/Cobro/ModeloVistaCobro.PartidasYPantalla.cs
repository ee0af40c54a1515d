/*
 * Holds the sale-ticket part of the checkout view model: quantity changes, line removal, ticket
 * cancellation, catalog paging and screen layout values. Every change to the lines ends in
 * RefrescarTotales, which raises the total notifications at once. It then starts a background
 * promotion evaluation, cancelling any earlier one. Layout properties are all computed on each
 * read from Diseno and MostrarPanelPublicidad. Returnable products and their guarantee deposit
 * lines are kept in step on every increment, decrement and removal. Parked sales are loaded from
 * the repository, and each note edit is saved back.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Dominio.Enums;
using GalneRen.Nucleo.Resultados;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GalneRen.Interfaz.ModelosVista.Cobro;

public partial class ModeloVistaCobro : ModeloVistaBase, IActivableVista, IDisposable
{
    /// <summary>
    /// Runs the promotion service on a worker thread and returns its result, or null when there is
    /// no service, no items, or the token was cancelled. On a failed result it strips promotion
    /// data from the items so totals never keep a discount from a stale evaluation.
    /// </summary>
    private async Task<ResultadoOperacion<List<DtoResultadoEvaluacionPromocion>>?> EjecutarEvaluacionPromocionesInternaAsync(List<DtoItemTicket> items, CancellationToken token, bool forzarRecarga = false)
    {
        // An empty ticket is never sent to the service, so null here means nothing was evaluated
        // and no notification is raised.
        if (_servicioPromociones == null || items.Count == 0)
        {
            return null;
        }

        // Missing session values become empty strings instead of null before they reach the
        // service.
        var negocioId = _sesion?.NegocioId ?? string.Empty;
        var sucursalId = _sesion?.SucursalId ?? string.Empty;

        // Task.Run with the token yields a cancelled task if the token is already cancelled before
        // the delegate starts, and awaiting it then throws instead of returning null; the inner
        // check covers cancellation between scheduling and execution.
        var resultado = await Task.Run(async () =>
        {
            if (token.IsCancellationRequested)
            {
                return null;
            }

            return await _servicioPromociones.EvaluarPromocionesTicketAsync(items, negocioId, sucursalId, forzarRecarga);
        }, token);

        // A newer RefrescarTotales call cancels this token, so a superseded evaluation returns
        // before touching items or raising notifications, and only the latest run updates the
        // screen.
        if (token.IsCancellationRequested)
        {
            return null;
        }

        // A null result skips this block; only an explicit failure resets discounts. Example: a
        // line with Descuento 5 from a promotion gets Descuento 0 and no promotion id, so Total
        // rises by 5 when the bindings re-read.
        if (resultado != null && !resultado.IsExito)
        {
            Serilog.Log.Warning("Fallo en la evaluación de promociones: {Mensaje}. Se limpian descuentos de promoción para salvaguardar coherencia de totales.", resultado.Mensaje);
            foreach (var p in items)
            {
                if (p.TienePromocionAplicada)
                {
                    p.Descuento = 0m;
                    p.InsigniaPromocion = null;
                    p.NombrePromocion = null;
                    p.PromocionId = null;
                }
            }
        }

        // Raised on both success and failure, since either path may have changed per-line
        // discounts.
        NotificarCambioTotales();
        return resultado;
    }

    /// <summary>
    /// Raises only the total properties that promotion discounts affect, leaving out item count and
    /// emptiness, and never calls RefrescarTotales, which would start another evaluation and loop.
    /// Called from promotion results that may finish off the UI thread.
    /// </summary>
    private void NotificarCambioTotales()
    {
        void Notificar()
        {
            OnPropertyChanged(nameof(Subtotal));
            OnPropertyChanged(nameof(DescuentoPromociones));
            OnPropertyChanged(nameof(TieneDescuentoPromociones));
            OnPropertyChanged(nameof(DescuentoPromocionesFormato));
            OnPropertyChanged(nameof(Total));
            OnPropertyChanged(nameof(SubtotalFormato));
            OnPropertyChanged(nameof(TotalFormato));
        }

        // Off the UI thread the notifications are sent through the dispatcher with Invoke, which
        // blocks until they run. With no Application or dispatcher they are raised directly on the
        // current thread.
        var app = Application.Current;
        if (app?.Dispatcher != null && !app.Dispatcher.CheckAccess())
        {
            app.Dispatcher.Invoke(Notificar);
        }
        else
        {
            Notificar();
        }
    }

    /// <summary>
    /// Returns the same ProductosRapidos instance, so additions made by paging show through this
    /// property without a separate notification.
    /// </summary>
    public ObservableCollection<DtoProductoCatalogo> ProductosEnPantalla => ProductosRapidos;

    public int ColumnasCatalogoEfectivas
    {
        get
        {
            // Zero or a negative configured column count means automatic, and falls back to
            // ColumnasAuto.
            if (Diseno.ColumnasCatalogo <= 0)
            {
                return ColumnasAuto;
            }

            return Diseno.ColumnasCatalogo;
        }
    }

    public double AltoImagenTarjeta
    {
        get
        {
            // Any size other than Compacto or Grande uses the middle height; with MostrarImagen
            // off the image area collapses to 0 for every size.
            return Diseno.TamanoTarjeta switch
            {
                TamanoTarjeta.Compacto => Diseno.MostrarImagen ? 120 : 0,
                TamanoTarjeta.Grande => Diseno.MostrarImagen ? 190 : 0,
                _ => Diseno.MostrarImagen ? 155 : 0 // Mediana default
            };
        }
    }

    /// <summary>
    /// Leaves room for the text below the image: with images, Compacto is 175 − 120 = 55, Grande
    /// 255 − 190 = 65 and the default 215 − 155 = 60; without images only that text height remains.
    /// </summary>
    public double AltoMinimoTarjeta
    {
        get
        {
            return Diseno.TamanoTarjeta switch
            {
                TamanoTarjeta.Compacto => Diseno.MostrarImagen ? 175 : 65,
                TamanoTarjeta.Grande => Diseno.MostrarImagen ? 255 : 90,
                _ => Diseno.MostrarImagen ? 215 : 75
            };
        }
    }

    /// <summary>
    /// Paired with AnchoTicketMaxWidth as a range per setting: Compacto 380–480, Amplio 580–720,
    /// anything else 480–620.
    /// </summary>
    public double AnchoTicketMinWidth
    {
        get
        {
            return Diseno.AnchoTicket switch
            {
                AnchoTicketCobro.Compacto => 380,
                AnchoTicketCobro.Amplio => 580,
                _ => 480
            };
        }
    }

    public double AnchoTicketMaxWidth
    {
        get
        {
            return Diseno.AnchoTicket switch
            {
                AnchoTicketCobro.Compacto => 480,
                AnchoTicketCobro.Amplio => 720,
                _ => 620
            };
        }
    }

    /// <summary>
    /// Star sizes are proportions: with the advertising panel 1.4 to 0.6 splits the free width 70%
    /// / 30%, without it 1.0 to 1.0 splits it in half.
    /// </summary>
    public GridLength AnchoColumnaIzquierda
    {
        get
        {
            if (!MostrarPanelPublicidad)
            {
                return new GridLength(1.0, GridUnitType.Star);
            }

            // Cuando hay publicidad, la columna izquierda recibe más espacio
            return new GridLength(1.4, GridUnitType.Star);
        }
    }

    public GridLength AnchoColumnaDerecha
    {
        get
        {
            if (!MostrarPanelPublicidad)
            {
                return new GridLength(1.0, GridUnitType.Star);
            }

            return new GridLength(0.6, GridUnitType.Star);
        }
    }

    public double MinAnchoColumnaIzquierda
    {
        get
        {
            return MostrarPanelPublicidad ? 460 : 360;
        }
    }

    /// <summary>
    /// Without the advertising panel the right column is bounded by the ticket width range; with
    /// it, a fixed 260–420 range applies instead.
    /// </summary>
    public double MinAnchoColumnaDerecha
    {
        get
        {
            if (!MostrarPanelPublicidad)
            {
                return AnchoTicketMinWidth;
            }

            return 260;
        }
    }

    public double MaxAnchoColumnaDerecha
    {
        get
        {
            if (!MostrarPanelPublicidad)
            {
                return AnchoTicketMaxWidth;
            }

            return 420;
        }
    }

    public bool EsLadoTicketDerecha => Diseno.LadoTicket == LadoTicketCobro.Derecha;

    public bool EsLadoTicketIzquierda => Diseno.LadoTicket == LadoTicketCobro.Izquierda;

    /// <summary>
    /// These two flags compare against different modes, so at most one is true, and both are false
    /// for any other mode.
    /// </summary>
    public bool MostrarPanelPublicidad => Diseno.ModoContenidoLateral == ModoContenidoLateral.PublicidadPromociones;

    public bool MostrarPanelCatalogo => Diseno.ModoContenidoLateral == ModoContenidoLateral.CatalogoProductos;

    public bool MostrarBarraCategorias => Diseno.MostrarBarraCategorias;

    public bool MostrarImagenTarjeta => Diseno.MostrarImagen;

    public bool MostrarExistenciasTarjeta => Diseno.MostrarExistencias;

    /// <summary>
    /// Inverts OcultarPrecios, so bindings can use a positive flag.
    /// </summary>
    public bool MostrarPreciosTarjeta => !Diseno.OcultarPrecios;

    public EstiloTarjeta EstiloTarjetaActivo => Diseno.EstiloTarjeta;

    public AjusteImagenCobro AjusteImagenTarjeta => Diseno.AjusteImagen;

    /// <summary>
    /// Cases are checked in order, and the first match wins: advertising mode, then a non-blank
    /// search when searching filters the catalog, then a selected category, then the full catalog
    /// origin, and otherwise quick access. With paging pending the title shows shown-of-total, e.g.
    /// 40 of 125 results gives "RESULTADOS DE BÚSQUEDA (40 de 125)".
    /// </summary>
    public string TituloCatalogoPantalla
    {
        get
        {
            // Títulos dinámicos según el modo de contenido lateral activo

            // CASO 1: Si en lugar del catálogo se muestra PUBLICIDAD
            if (Diseno.ModoContenidoLateral == ModoContenidoLateral.PublicidadPromociones)
            {
                return "PROMOCIONES Y AVISOS";
            }

            // CASO 2: Si hay búsqueda activa en el buscador inteligente
            if (Diseno.ModoBusqueda == ModoBusquedaCobro.FiltrarCatalogo &&
                !string.IsNullOrWhiteSpace(CodigoOTexto))
            {
                if (HayMasProductosPorMostrar)
                {
                    return $"RESULTADOS DE BÚSQUEDA ({ProductosRapidos.Count} de {_productosFiltradosCompletos.Count})";
                }

                return $"RESULTADOS DE BÚSQUEDA ({ProductosRapidos.Count})";
            }

            // CASO 3: Si hay una categoría (Departamento) seleccionada
            if (!string.IsNullOrWhiteSpace(CategoriaSeleccionadaId))
            {
                // An id not found in CategoriasCobro falls back to the generic label instead of
                // failing.
                var cat = CategoriasCobro.FirstOrDefault(c => c.CategoriaId == CategoriaSeleccionadaId)?.Nombre ?? "DEPARTAMENTO";
                if (HayMasProductosPorMostrar)
                {
                    return $"DEPARTAMENTO: {cat.ToUpperInvariant()} ({ProductosRapidos.Count} de {_productosFiltradosCompletos.Count})";
                }

                return $"DEPARTAMENTO: {cat.ToUpperInvariant()} ({ProductosRapidos.Count})";
            }

            // CASO 4: Catálogo modo visual completo o exploración general
            if (Diseno.OrigenPanel == OrigenPanelCobro.CatalogoCompleto)
            {
                if (HayMasProductosPorMostrar)
                {
                    return $"CATÁLOGO DE PRODUCTOS ({ProductosRapidos.Count} de {_productosFiltradosCompletos.Count})";
                }

                return $"CATÁLOGO DE PRODUCTOS ({ProductosRapidos.Count})";
            }

            return $"ACCESOS RÁPIDOS ({ProductosRapidos.Count})";
        }
    }

    /// <summary>
    /// Paging only applies in catalog mode; in other modes this is false even if fewer products are
    /// shown than filtered.
    /// </summary>
    public bool HayMasProductosPorMostrar => Diseno.ModoContenidoLateral == ModoContenidoLateral.CatalogoProductos && ProductosRapidos.Count < _productosFiltradosCompletos.Count;

    public string TextoBotonCargarMas
    {
        get
        {
            // Clamped at zero so the text never shows a negative count. Example with a lot size of
            // 50, 120 filtered and 100 shown: 20 remaining, next lot 20.
            var faltantes = Math.Max(0, _productosFiltradosCompletos.Count - ProductosRapidos.Count);
            var siguienteLote = Math.Min(TamanoLoteCatalogo, faltantes);
            return $"Mostrar {siguienteLote} productos más ({faltantes} restantes)";
        }
    }

    [RelayCommand]
    public void CargarMasProductos()
    {
        // Nothing is left to add once every filtered product is shown, so repeated clicks do
        // nothing.
        if (ProductosRapidos.Count >= _productosFiltradosCompletos.Count)
        {
            return;
        }

        var faltantes = _productosFiltradosCompletos.Count - ProductosRapidos.Count;
        var tamanoLote = Math.Min(TamanoLoteCatalogo, faltantes);

        // Skip by the shown count relies on ProductosRapidos always being a prefix of
        // _productosFiltradosCompletos in the same order; otherwise items would repeat or be
        // skipped.
        var siguienteLote = _productosFiltradosCompletos
            .Skip(ProductosRapidos.Count)
            .Take(tamanoLote)
            .ToList();

        ProductosRapidos.AgregarRango(siguienteLote);
        // The title, the load-more flag and the button text all depend on the shown count, so they
        // are refreshed together.
        NotificarPaginacionCatalogo();
    }

    private void NotificarPaginacionCatalogo()
    {
        OnPropertyChanged(nameof(TituloCatalogoPantalla));
        OnPropertyChanged(nameof(HayMasProductosPorMostrar));
        OnPropertyChanged(nameof(TextoBotonCargarMas));
    }

    /// <summary>
    /// Acts on the given line or, when null, on the selected one; bulk lines are not stepped but
    /// sent to weighing instead.
    /// </summary>
    [RelayCommand]
    public async Task IncrementarCantidadAsync(DtoItemTicket? item)
    {
        var target = item ?? PartidaSeleccionada;
        if (target != null)
        {
            if (target.EsGranel)
            {
                await PesarPartidaSeleccionadaAsync(target);
                return;
            }

            // Steps by the packaging factor when positive, so a line with factor 6 goes 6 → 12;
            // otherwise by one unit.
            var pasoCantidad = target.FactorEmpaque > 0m ? target.FactorEmpaque : 1m;

            if (!target.EsServicio)
            {
                // Services skip stock checks. A discontinued product is capped by stock whatever
                // its policy: with 9 of 10 in stock and step 2, 11 > 10 is refused.
                if (!target.Activo && target.Cantidad + pasoCantidad > target.StockDisponible)
                {
                    MostrarAlerta($"[AVISO] '{target.Nombre}' está descatalogado. No puedes vender más de las {target.StockDisponible:N0} {target.Unidad} disponibles.", "error");
                    return;
                }

                // Policy 1 always enforces stock, policy 0 enforces it only when general selling
                // without stock is off, and any other policy value allows exceeding stock.
                if ((target.PoliticaStock == 1 ||
                     (target.PoliticaStock == 0 && !PermitirVentaSinStockGeneral)) &&
                    target.Cantidad + pasoCantidad > target.StockDisponible)
                {
                    MostrarAlerta($"[AVISO] No puedes agregar más de {target.StockDisponible:N0} {target.Unidad} de '{target.Nombre}' (Control estricto de inventario).", "error");
                    return;
                }
            }

            // The deposit line mirrors the product quantity, found first by its origin product id
            // and otherwise by the container id stored as ProductoId.
            target.Cantidad += pasoCantidad;

            // Si el producto es retornable, sincronizar la cantidad del envase en el depósito
            if (target.EsRetornable && !string.IsNullOrEmpty(target.EnvaseProductoId))
            {
                var depositoRelacionado = !string.IsNullOrEmpty(target.ProductoId) 
                    ? Partidas.FirstOrDefault(p => p.EsDepositoGarantia && p.ProductoRetornableOrigenId == target.ProductoId) 
                    : null;

                if (depositoRelacionado == null)
                {
                    // Fallback por si el depósito usa el id del envase en ProductoId
                    depositoRelacionado = Partidas.FirstOrDefault(p => p.EsDepositoGarantia && p.ProductoId == target.EnvaseProductoId);
                }

                if (depositoRelacionado != null)
                {
                    depositoRelacionado.Cantidad = target.Cantidad;
                }
            }

            // Totals update and a promotion re-evaluation starts before focus returns to the
            // search box.
            RefrescarTotales();
            SolicitarEnfoqueBuscador?.Invoke();
        }
    }

    [RelayCommand]
    public async Task DecrementarCantidadAsync(DtoItemTicket? item)
    {
        var target = item ?? PartidaSeleccionada;
        if (target != null)
        {
            if (target.EsGranel)
            {
                await PesarPartidaSeleccionadaAsync(target);
                return;
            }

            var pasoCantidad = target.FactorEmpaque > 0m ? target.FactorEmpaque : 1m;
            // The removal permission is only required when this step would take the quantity to
            // zero or below, e.g. quantity 1 with step 1; smaller reductions need no permission.
            if (target.Cantidad - pasoCantidad <= 0 && _sesion is not null && !_sesion.TienePermiso("ventas.cancelar_partida"))
            {
                MostrarAlerta("[AVISO] Sin permiso: tu perfil no puede quitar productos del ticket en curso.", "error");
                return;
            }

            target.Cantidad -= pasoCantidad;

            // A fractional quantity below the step can go negative, e.g. 0.5 − 1, and is treated
            // as zero and removed.
            if (target.Cantidad <= 0)
            {
                // Removing a deposit line marks its origin product as having its container handed
                // in, found by origin id first and then by container id.
                if (target.EsDepositoGarantia)
                {
                    var origen = !string.IsNullOrEmpty(target.ProductoRetornableOrigenId) 
                        ? Partidas.FirstOrDefault(p => p.EsRetornable && p.ProductoId == target.ProductoRetornableOrigenId) 
                        : null;

                    if (origen == null)
                    {
                        origen = Partidas.FirstOrDefault(p => p.EsRetornable && p.EnvaseProductoId == target.ProductoId);
                    }

                    if (origen != null)
                    {
                        origen.TieneEnvaseEntregado = true;
                    }
                }

                // The target is removed before the deposit lookup, so the search runs only over
                // the remaining lines.
                Partidas.Remove(target);

                // Si era un producto retornable, quitar también su depósito de garantía
                if (target.EsRetornable && !string.IsNullOrEmpty(target.EnvaseProductoId))
                {
                    var depositoRelacionado = !string.IsNullOrEmpty(target.ProductoId) 
                        ? Partidas.FirstOrDefault(p => p.EsDepositoGarantia && p.ProductoRetornableOrigenId == target.ProductoId) 
                        : null;

                    if (depositoRelacionado == null)
                    {
                        depositoRelacionado = Partidas.FirstOrDefault(p => p.EsDepositoGarantia && p.ProductoId == target.EnvaseProductoId);
                    }

                    if (depositoRelacionado != null)
                    {
                        Partidas.Remove(depositoRelacionado);
                    }
                }

                // The service request is cleared when the removed line was a service ("SRV-"
                // prefix, any case) or when no service line remains.
                if ((target.ProductoId?.StartsWith("SRV-", StringComparison.OrdinalIgnoreCase) ?? false) ||
                    !Partidas.Any(p => p.ProductoId?.StartsWith("SRV-", StringComparison.OrdinalIgnoreCase) ?? false))
                {
                    SolicitudServicioActiva = null;
                }
            }
            else
            {
                // Si reduce la cantidad del producto retornable, sincronizar la del depósito
                if (target.EsRetornable && !string.IsNullOrEmpty(target.EnvaseProductoId))
                {
                    var depositoRelacionado = !string.IsNullOrEmpty(target.ProductoId) 
                        ? Partidas.FirstOrDefault(p => p.EsDepositoGarantia && p.ProductoRetornableOrigenId == target.ProductoId) 
                        : null;

                    if (depositoRelacionado == null)
                    {
                        depositoRelacionado = Partidas.FirstOrDefault(p => p.EsDepositoGarantia && p.ProductoId == target.EnvaseProductoId);
                    }

                    if (depositoRelacionado != null)
                    {
                        depositoRelacionado.Cantidad = target.Cantidad;
                    }
                }
            }

            RefrescarTotales();
            SolicitarEnfoqueBuscador?.Invoke();
        }
    }

    [RelayCommand]
    public void EliminarPartida(DtoItemTicket? item)
    {
        // Permission is checked before the target is resolved, so without permission nothing is
        // removed even for an explicit item.
        if (_sesion is not null && !_sesion.TienePermiso("ventas.cancelar_partida"))
        {
            MostrarAlerta("[AVISO] Sin permiso: tu perfil no puede quitar productos del ticket en curso.", "error");
            return;
        }

        // Falls back to the selected line, then to the last line added, so the command works with
        // no argument.
        var target = item ?? PartidaSeleccionada ?? Partidas.LastOrDefault();
        if (target != null)
        {
            if (target.EsDepositoGarantia)
            {
                var origen = !string.IsNullOrEmpty(target.ProductoRetornableOrigenId) 
                    ? Partidas.FirstOrDefault(p => p.EsRetornable && p.ProductoId == target.ProductoRetornableOrigenId) 
                    : null;

                if (origen == null)
                {
                    origen = Partidas.FirstOrDefault(p => p.EsRetornable && p.EnvaseProductoId == target.ProductoId);
                }

                if (origen != null)
                {
                    origen.TieneEnvaseEntregado = true;
                }
            }

            Partidas.Remove(target);

            // Si eliminó un producto retornable, eliminar el depósito de garantía vinculado
            if (target.EsRetornable && !string.IsNullOrEmpty(target.EnvaseProductoId))
            {
                var depositoRelacionado = !string.IsNullOrEmpty(target.ProductoId) 
                    ? Partidas.FirstOrDefault(p => p.EsDepositoGarantia && p.ProductoRetornableOrigenId == target.ProductoId) 
                    : null;

                if (depositoRelacionado == null)
                {
                    depositoRelacionado = Partidas.FirstOrDefault(p => p.EsDepositoGarantia && p.ProductoId == target.EnvaseProductoId);
                }

                if (depositoRelacionado != null)
                {
                    Partidas.Remove(depositoRelacionado);
                }
            }

            if ((target.ProductoId?.StartsWith("SRV-", StringComparison.OrdinalIgnoreCase) ?? false) ||
                !Partidas.Any(p => p.ProductoId?.StartsWith("SRV-", StringComparison.OrdinalIgnoreCase) ?? false))
            {
                SolicitudServicioActiva = null;
            }

            // Selection moves to the last remaining line, or null when the ticket is now empty.
            PartidaSeleccionada = Partidas.LastOrDefault();
            RefrescarTotales();
            SolicitarEnfoqueBuscador?.Invoke();
        }
    }

    [RelayCommand]
    public void CancelarTicket()
    {
        // An empty ticket returns before the permission check, so no alert is shown for it.
        if (Partidas.Count == 0)
        {
            return;
        }

        if (_sesion is not null && !_sesion.TienePermiso("ventas.cancelar_ticket"))
        {
            MostrarAlerta("[AVISO] Sin permiso: tu perfil no puede cancelar la venta en curso. Solicita autorización a un supervisor.", "error");
            return;
        }

        // The count shown is the number of ticket lines, not units sold; the last argument pair
        // labels confirm and keep-selling.
        var confirmado = Confirmar(
            "Cancelar Venta en Curso",
            $"¿Estás seguro de cancelar la venta actual?\n\n" +
            $"• Se quitarán los {Partidas.Count} productos del ticket.\n" +
            $"• Total actual: {Total:C2}\n\n" +
            $"Esta acción no se puede deshacer.",
            true,
            "Sí, Cancelar Venta",
            "Continuar Vendiendo");

        if (!confirmado)
        {
            return;
        }

        MostrarResumenCobroExitoso = false;
        LimpiarTicket();
        SolicitarEnfoqueBuscador?.Invoke();
    }

    /// <summary>
    /// Resets lines, global discount, alert and service request together. With no lines left,
    /// RefrescarTotales raises notifications but starts no promotion evaluation.
    /// </summary>
    public void LimpiarTicket()
    {
        Partidas.Clear();
        DescuentoGlobal = 0m;
        TieneAlerta = false;
        MensajeAlerta = string.Empty;
        SolicitudServicioActiva = null;

        RefrescarTotales();
    }

    /// <summary>
    /// Notifications come first, so the screen shows totals from the current lines right away;
    /// promotion discounts arrive later through NotificarCambioTotales.
    /// </summary>
    public void RefrescarTotales()
    {
        OnPropertyChanged(nameof(Subtotal));
        OnPropertyChanged(nameof(DescuentoPromociones));
        OnPropertyChanged(nameof(TieneDescuentoPromociones));
        OnPropertyChanged(nameof(DescuentoPromocionesFormato));
        OnPropertyChanged(nameof(Total));
        OnPropertyChanged(nameof(CantidadArticulos));
        OnPropertyChanged(nameof(TieneTicketVacio));
        OnPropertyChanged(nameof(SubtotalFormato));
        OnPropertyChanged(nameof(TotalFormato));

        // Disparar evaluación de promociones asíncrona en segundo plano si tenemos el motor inyectado
        if (_servicioPromociones != null && Partidas.Count > 0)
        {
            // Cancelar cualquier recálculo previo que siga en ejecución para evitar condiciones de carrera
            _ctsPromociones?.Cancel();
            // The previous source is cancelled before disposal, so a running evaluation sees its
            // token cancelled and exits without applying results.
            _ctsPromociones?.Dispose();
            _ctsPromociones = new CancellationTokenSource();
            var token = _ctsPromociones.Token;

            // The task is stored, not awaited, so this method returns at once and callers never
            // wait for promotions.
            _tareaEvaluacionPromociones = EvaluarPromocionesAsync(token);
        }
    }

    #region Ventas en Espera

    /// <summary>Cuenta de ventas pausadas activas.</summary>
    public int TotalVentasEnEspera => VentasEnEspera.Count;

    /// <summary>Indica si existen ventas pausadas activas.</summary>
    public bool TieneVentasEnEspera => VentasEnEspera.Count > 0;

    /// <summary>
    /// Recarga desde persistencia las ventas pausadas activas.
    /// </summary>
    [RelayCommand]
    public async Task CargarVentasEnEsperaAsync()
    {
        try
        {
            var registros = await _repositorioVentaEnEspera.ObtenerTodasAsync();
            // The list is cleared and rebuilt from storage, and each record is subscribed before
            // it is added so later note edits are saved.
            VentasEnEspera.Clear();
            foreach (var registro in registros)
            {
                SuscribirVentaEnEspera(registro);
                VentasEnEspera.Add(registro);
            }
            if (VentasEnEspera.Count > 0)
            {
                // The counter continues from the highest stored number, e.g. stored 3, 7 and 5 set
                // it to 7; with no records it keeps its current value.
                _contadorEspera = VentasEnEspera.Max(v => v.Numero);
            }
            NotificarCambiosVentasEnEspera();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error al cargar ventas en espera de la base de datos.");
        }
    }

    #endregion

    /// <summary>
    /// Saves each change of Nota to the repository as it happens. The handler is an async lambda on
    /// an event, so errors are caught and logged inside it rather than left to escape from the
    /// handler.
    /// </summary>
    private void SuscribirVentaEnEspera(DtoVentaEnEspera espera)
    {
        espera.PropertyChanged += async (_, args) =>
        {
            if (args.PropertyName == nameof(DtoVentaEnEspera.Nota))
            {
                try
                {
                    await _repositorioVentaEnEspera.ActualizarNotaAsync(espera.Id, espera.Nota);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "Error al actualizar nota de venta en espera {Id}.", espera.Id);
                }
            }
        };
    }
}
