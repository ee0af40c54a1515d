/*
 * Keeps the point-of-sale ticket and the quick-product catalog in step, and works out totals and
 * promotions for the sale in progress. Catalog items enter the ticket one unit at a time through
 * AgregarProductoAlTicket, or as closed packages through AgregarEmpaqueAlTicket, which falls back
 * to the first when a package holds one unit or less. Both check stock against the shared Partidas
 * list before adding, call RefrescarTotales, and then return focus to the search box. Returnable
 * items get a linked deposit line that AlternarEnvaseGarantia adds or removes. After a sale,
 * DescontarStockEnMemoria lowers the cached stock on the UI thread. Promotions are evaluated on a
 * snapshot of Partidas, either after an 80 ms pause or on demand before payment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;
using System.Threading;
using System.Globalization;
using Serilog;
using System.Threading.Tasks;
using GalneRen.Interfaz.ModelosVista.Comun;

namespace GalneRen.Interfaz.ModelosVista.Cobro;

public partial class ModeloVistaCobro : ModeloVistaBase, IActivableVista, IDisposable
{
    /// <summary>
    /// Rereads the branch's current stock for one product in the background and, if it differs from
    /// the value the caller passed in, writes it into the matching quick-product entry. The caller
    /// never waits for it, and any failure is swallowed, so the cached stock can stay stale with no
    /// error shown.
    /// </summary>
    private void SincronizarStockEnFondo(DtoProductoCatalogo producto)
    {
        // Services have no stock to sync, and without a repository or a branch id there is nothing
        // to query, so the method returns before starting any task.
        if (producto.EsServicio || _repositorioInventario == null || _sesion == null || string.IsNullOrEmpty(_sesion.SucursalId))
        {
            return;
        }

        // The task is discarded on purpose. Nothing awaits or observes it, which is why the whole
        // body sits inside a catch-all.
        _ = Task.Run(async () =>
        {
            try
            {
                var stockRealEnSucursal = await _repositorioInventario.ObtenerCantidadActualAsync(_sesion.SucursalId, producto.ProductoId);
                // The comparison uses the product snapshot that was passed in, not the list's
                // current entry, so a value that matches the stale copy causes no UI work at all.
                if (stockRealEnSucursal != producto.StockActual)
                {
                    var app = Application.Current;
                    if (app != null)
                    {
                        // ProductosRapidos is bound to the UI, so the replacement is marshalled
                        // through the dispatcher instead of being done on the thread-pool thread.
                        await app.Dispatcher.InvokeAsync(() =>
                        {
                            for (int i = 0; i < ProductosRapidos.Count; i++)
                            {
                                if (ProductosRapidos[i].ProductoId == producto.ProductoId)
                                {
                                    // The entry is replaced through a with copy rather than
                                    // changed in place, so the list sees a new item at that index
                                    // and bindings refresh.
                                    ProductosRapidos[i] = ProductosRapidos[i] with { StockActual = stockRealEnSucursal };
                                    break;
                                }
                            }
                        });
                    }
                }
            }
            catch { }
        });
    }

    /// <summary>
    /// Descuenta el stock en memoria del catálogo de productos rápidos
    /// para los productos y componentes vendidos en el ticket.
    /// </summary>
    public static void DescontarStockEnMemoria(IEnumerable<DtoItemTicket> partidas)
    {
        // The method is static so code that finishes a sale can call it without a view-model
        // reference. It works on the instance saved in _instanciaActiva and does nothing if there
        // is none or if no WPF Application is running.
        var instancia = _instanciaActiva;
        if (instancia == null) return;

        var app = Application.Current;
        if (app == null) return;

        // Recolectar los IDs y cantidades de productos vendidos en este ticket
        var vendidos = partidas
            .Where(p => !string.IsNullOrEmpty(p.ProductoId))
            .Select(p => (ProductoId: p.ProductoId!, Descuento: p.Cantidad))
            .ToList();

        // Agregar los componentes seleccionados de cada partida
        foreach (var partida in partidas.Where(p => !string.IsNullOrEmpty(p.ComponentesJson)))
        {
            try
            {
                // Each line may carry a JSON list of chosen components. A line whose JSON cannot
                // be parsed is skipped silently, and the other lines still count.
                var componentes = JsonSerializer.Deserialize<List<DtoComponenteSeleccionado>>(partida.ComponentesJson!);
                if (componentes != null)
                {
                    foreach (var c in componentes)
                    {
                        if (!string.IsNullOrEmpty(c.ProductoId) && c.Cantidad > 0)
                        {
                            // Component stock scales with the line quantity. A line of 2 with a
                            // component of quantity 3 removes 6 units of that component.
                            vendidos.Add((c.ProductoId!, c.Cantidad * partida.Cantidad));
                        }
                    }
                }
            }
            catch { }
        }

        // Sums every deduction per product id, so a product sold directly and also as a component
        // comes off once. For example, a sale of 1 plus a component use of 6 becomes a single
        // deduction of 7.
        var descuentos = vendidos
            .GroupBy(x => x.ProductoId)
            .Select(g => (ProductoId: g.Key, Total: g.Sum(x => x.Descuento)))
            .ToList();

        // With no product ids and no parseable components there is nothing to apply, so no
        // dispatcher work is queued.
        if (descuentos.Count == 0) return;

        // Actualizar el stock en la colección observable de forma segura en el hilo de la UI
        _ = app.Dispatcher.InvokeAsync(() =>
        {
            // Only the first quick-product entry with a matching id is changed for each product.
            // Products not in the quick list are ignored.
            foreach (var (productoId, totalDescuento) in descuentos)
            {
                for (int i = 0; i < instancia.ProductosRapidos.Count; i++)
                {
                    if (instancia.ProductosRapidos[i].ProductoId == productoId)
                    {
                        // Clamped at zero, so with 4 in stock and 7 sold the cached stock shows 0,
                        // not -3.
                        var nuevoStock = Math.Max(0, instancia.ProductosRapidos[i].StockActual - totalDescuento);
                        instancia.ProductosRapidos[i] = instancia.ProductosRapidos[i] with { StockActual = nuevoStock };
                        break;
                    }
                }
            }
        });
    }

    // --- GESTIÓN DEL TICKET (CARRITO) ---

    public void AgregarProductoAlTicket(DtoProductoCatalogo producto, decimal cantidad = 1m)
    {
        // Clears any earlier alert and the success summary from the last sale before the new scan
        // is checked.
        TieneAlerta = false;
        MostrarResumenCobroExitoso = false;

        // --- 0. MANEJO ESPECIAL DE ARTÍCULO COMÚN ---
        if (producto.ProductoId == "prod_comun")
        {
            // The common-article id opens a modal to enter the item by hand instead of adding a
            // catalog line. The returned task is not awaited.
            AbrirModalArticuloComunAsync();
            return;
        }

        // --- 1. AUTO-LECTURA Y VALIDACIÓN ---
        if (producto.EsGranel && cantidad == 1m)
        {
            // Only the default quantity of 1 triggers a scale read. A bulk item added with any
            // other quantity uses that quantity as given. With a 0.750 scale reading the line gets
            // 0.750.
            if (PesoBascula <= 0m)
            {
                MostrarAlerta($"El producto '{producto.Nombre}' se vende a granel. Colóquelo en la báscula o capture el peso manualmente.", "error");
                SolicitarEnfoqueBuscador?.Invoke();
                return;
            }
            cantidad = PesoBascula;
        }

        // ── Producto descatalogado ──
        if (!producto.Activo && !producto.EsServicio)
        {
            // An inactive, non-service product may only be sold from its remaining stock. At zero
            // or below it is refused outright.
            if (producto.StockActual <= 0m)
            {
                MostrarAlerta($"[AVISO] '{producto.Nombre}' está descatalogado y no tiene existencias disponibles para venta.", "error");
                SolicitarEnfoqueBuscador?.Invoke();
                return;
            }

            var partidaExistenteDesc = Partidas.FirstOrDefault(p => p.ProductoId == producto.ProductoId);
            // Adds the quantity already on the ticket. With 5 in stock, 4 already in the cart and
            // 2 requested, 6 exceeds 5, so the alert shows a remaining 1.00.
            if ((partidaExistenteDesc?.Cantidad ?? 0m) + cantidad > producto.StockActual)
            {
                var remanenteDisp = Math.Max(0m, producto.StockActual - (partidaExistenteDesc?.Cantidad ?? 0m));
                MostrarAlerta($"[AVISO] '{producto.Nombre}' está descatalogado. Solo puedes vender hasta el remanente disponible ({remanenteDisp:N2} {producto.Unidad}).", "error");
                SolicitarEnfoqueBuscador?.Invoke();
                return;
            }
        }

        // --- 2. VALIDACIÓN ESTRICTA DE STOCK AL AGREGAR POR ESCANER (PRE-VENTA) ---
        if (!producto.EsServicio)
        {
            // Package lines (FactorEmpaque above 1) are left out, so loose units are checked only
            // against loose units already in the cart.
            var partidaExistente = Partidas.FirstOrDefault(p => p.ProductoId == producto.ProductoId && !(p.FactorEmpaque > 1m));
            decimal cantidadSimulada = (partidaExistente?.Cantidad ?? 0m) + cantidad;

            // Policy 1 always enforces stock. Policy 0 enforces it unless the general
            // sell-without-stock setting is on. Any other case reaches the warning branch below.
            if (producto.PoliticaStock == 1 || (producto.PoliticaStock == 0 && !PermitirVentaSinStockGeneral))
            {
                if (producto.StockActual <= 0m)
                {
                    MostrarAlerta($"Producto agotado: '{producto.Nombre}' no tiene existencias disponibles para venta.", "error");
                    SolicitarEnfoqueBuscador?.Invoke();
                    return;
                }
                else if (cantidadSimulada > producto.StockActual)
                {
                    // The available amount shown is the stock minus what is already in the cart,
                    // never below zero. With 3 in stock and 3 in the cart it shows 0.00.
                    var remanenteDisponible = Math.Max(0m, producto.StockActual - (partidaExistente?.Cantidad ?? 0m));
                    MostrarAlerta($"[AVISO] Stock insuficiente para '{producto.Nombre}': disponible {remanenteDisponible:N2} {producto.Unidad}, solicitaste {cantidad:N2} (Control estricto).", "error");
                    SolicitarEnfoqueBuscador?.Invoke();
                    return;
                }
            }
            else if (cantidadSimulada > producto.StockActual && AlertaStockInsuficienteGeneral)
            {
                // This branch only warns. The item is still added, and the message shows the
                // projected negative balance, for example 2 - 5 = -3.00.
                var saldoProyectado = producto.StockActual - cantidadSimulada;
                MostrarAlerta($"[AVISO] '{producto.Nombre}' sin existencias suficientes: quedará en saldo negativo ({saldoProyectado:N2} {producto.Unidad}).", "error");
            }
        }

        // --- 3. AGREGAR AL TICKET ---
        var existente = Partidas.FirstOrDefault(p => p.ProductoId == producto.ProductoId && !(p.FactorEmpaque > 1m));
        // Scanning the same loose product again adds to its existing line instead of creating a
        // duplicate row.
        if (existente != null)
        {
            existente.Cantidad += cantidad;

            if (existente.EsRetornable && !string.IsNullOrEmpty(existente.EnvaseProductoId))
            {
                // Finds the deposit line first by its origin product id, then by the container's
                // product id. This matches the lookup in AlternarEnvaseGarantia.
                var depositoPartida = (!string.IsNullOrEmpty(existente.ProductoId)
                    ? Partidas.FirstOrDefault(p => p.EsDepositoGarantia && p.ProductoRetornableOrigenId == existente.ProductoId)
                    : null) ?? Partidas.FirstOrDefault(p => p.EsDepositoGarantia && p.ProductoId == existente.EnvaseProductoId);
                if (depositoPartida != null)
                {
                    // The deposit quantity is set equal to the product quantity, not added to it,
                    // so the two lines stay one-to-one.
                    depositoPartida.Cantidad = existente.Cantidad;
                }
            }

            PartidaSeleccionada = existente;
        }
        else
        {
            // Retail, branch-list and unit prices all start at PrecioVenta with no discount. The
            // tariff name falls back to the product's own list name only when that list is not the
            // default one.
            var nuevaPartida = new DtoItemTicket
            {
                ProductoId = producto.ProductoId,
                CategoriaId = producto.CategoriaId,
                MarcaId = producto.MarcaId,
                Nombre = producto.Nombre,
                CodigoBarras = producto.CodigoBarras,
                Cantidad = cantidad,
                PrecioMenudeo = producto.PrecioVenta,
                PrecioListaSucursal = producto.PrecioVenta,
                PrecioMayoreo = producto.PrecioMayoreo,
                MinimoMayoreo = producto.MinimoMayoreo,
                PrecioOferta = producto.PrecioOferta,
                OfertaDesde = producto.OfertaDesde,
                OfertaHasta = producto.OfertaHasta,
                PrecioUnitario = producto.PrecioVenta,
                Descuento = 0m,
                EsGranel = producto.EsGranel,
                EsServicio = producto.EsServicio,
                Activo = producto.Activo,
                PoliticaStock = producto.PoliticaStock,
                StockDisponible = producto.StockActual,
                Unidad = producto.Unidad,
                CostoUnitario = producto.PrecioCosto,
                EscalasMayoreo = producto.EscalasMayoreo,
                ListaPrecioId = TarifaSeleccionada?.ListaId,
                TarifaNombre = TarifaSeleccionada?.Nombre ?? (producto.EsListaPredeterminada == 0 ? producto.ListaPrecioNombre : null),
                EsRetornable = producto.EsRetornable,
                EnvaseProductoId = producto.EnvaseProductoId,
                EnvaseNombre = producto.EnvaseNombre,
                PrecioEnvaseGarantia = producto.PrecioEnvaseGarantia,
                EsEnvase = producto.EsEnvase
            };

            // Called after quantity and price fields are set and before the line enters Partidas,
            // so the line is added with its prices already worked out.
            nuevaPartida.EvaluarEscalaMayoreo();

            Partidas.Add(nuevaPartida);
            PartidaSeleccionada = nuevaPartida;

            // Lógica automática de envase retornable adelantada al intervalo del escaneo (Venta rápida y directa)
            if (nuevaPartida.EsRetornable && !string.IsNullOrEmpty(nuevaPartida.EnvaseProductoId))
            {
                // With automatic container charging on, the deposit line is inserted right after
                // the new line. Otherwise the container is marked as handed in and no deposit line
                // is added.
                if (CobroAutomaticoEnvase)
                {
                    // Si el switch automático está activo, inyectamos el depósito del envase de inmediato
                    AlternarEnvaseGarantia(nuevaPartida);
                }
                else
                {
                    // Si no, dejamos el checkbox desmarcado por defecto
                    nuevaPartida.TieneEnvaseEntregado = true;
                }
            }
        }

        // Totals are recomputed only after Partidas and the selected line are final. Every
        // rejection path returns before this point.
        RefrescarTotales();
        SolicitarEnfoqueBuscador?.Invoke();
        EmitirSonidoPistoleo();
    }

    public void AgregarEmpaqueAlTicket(DtoProductoCatalogo producto, decimal cantidadEmpaques = 1m)
    {
        // A product with no real package (one unit or less) is handled as a plain unit sale, with
        // the package count used as the unit quantity.
        if (producto.CantidadPorEmpaque <= 1m)
        {
            AgregarProductoAlTicket(producto, cantidadEmpaques);
            return;
        }

        // 1. Validar definición de venta cerrada
        if (!producto.PermiteVentaEmpaque)
        {
            MostrarAlerta($"[AVISO] El empaque cerrado de '{producto.Nombre}' no está habilitado para venta en mostrador. Solo se vende por {producto.Unidad}.", "error");
            SolicitarEnfoqueBuscador?.Invoke();
            return;
        }

        TieneAlerta = false;
        MostrarResumenCobroExitoso = false;

        // Package lines store Cantidad in base units. Two boxes of 12 become Cantidad 24, and that
        // is what stock is checked against.
        var unidadesADescontar = cantidadEmpaques * producto.CantidadPorEmpaque;
        var nombreCompleto = $"{producto.Nombre} ({producto.EmpaqueCompra} {producto.CantidadPorEmpaque:0.###} {producto.Unidad})";

        // 2. Validación estricta de stock disponible en almacén trasero
        if (!producto.EsServicio)
        {
            // Only lines with the same package factor count here. Loose units and other package
            // sizes of the same product are not included.
            var partidaExistente = Partidas.FirstOrDefault(p =>
                p.ProductoId == producto.ProductoId &&
                p.FactorEmpaque == producto.CantidadPorEmpaque);
            decimal cantidadSimulada = (partidaExistente?.Cantidad ?? 0m) + unidadesADescontar;

            if (producto.PoliticaStock == 1 || (producto.PoliticaStock == 0 && !PermitirVentaSinStockGeneral))
            {
                if (producto.StockActual <= 0m)
                {
                    MostrarAlerta($"Producto agotado: '{producto.Nombre}' no tiene existencias disponibles para venta.", "error");
                    SolicitarEnfoqueBuscador?.Invoke();
                    return;
                }
                else if (cantidadSimulada > producto.StockActual)
                {
                    var remanenteDisponible = Math.Max(0m, producto.StockActual - (partidaExistente?.Cantidad ?? 0m));
                    MostrarAlerta($"[AVISO] Stock insuficiente para '{producto.Nombre}': disponible {remanenteDisponible:N2} {producto.Unidad}, requiere {unidadesADescontar:N2} {producto.Unidad} ({cantidadEmpaques:0.###} {producto.EmpaqueCompra}).", "error");
                    SolicitarEnfoqueBuscador?.Invoke();
                    return;
                }
            }
            else if (cantidadSimulada > producto.StockActual && AlertaStockInsuficienteGeneral)
            {
                var saldoProyectado = producto.StockActual - cantidadSimulada;
                MostrarAlerta($"[AVISO] '{producto.Nombre}' sin existencias suficientes: quedará en saldo negativo ({saldoProyectado:N2} {producto.Unidad}).", "error");
            }
        }

        // 3. Determinar el PrecioUnitario redondeado a 2 decimales mercantiles
        decimal precioVentaEmpaque;
        if (producto.PrecioEmpaque.HasValue && producto.PrecioEmpaque.Value > 0)
        {
            precioVentaEmpaque = producto.PrecioEmpaque.Value;
        }
        else
        {
            // Calcular precio teórico redondeado a dos decimales
            precioVentaEmpaque = Math.Round((producto.PrecioVenta * producto.CantidadPorEmpaque), 2, MidpointRounding.AwayFromZero);
        }
        // When no package price is set, PrecioVenta times the factor is rounded to cents first.
        // For 10.333 × 12 = 123.996 the package price is 124.00, and the unit price stored is
        // 124.00 / 12 = 10.3333 at four decimals.
        var precioUnitarioEfectivo = Math.Round(precioVentaEmpaque / producto.CantidadPorEmpaque, 4, MidpointRounding.AwayFromZero);

        // 4. Buscar si ya existe una partida del mismo producto con el mismo FactorEmpaque
        var existente = Partidas.FirstOrDefault(p =>
            p.ProductoId == producto.ProductoId &&
            p.FactorEmpaque == producto.CantidadPorEmpaque);

        if (existente != null)
        {
            // Adds units, not packages, keeping Cantidad in base units like the new-line path.
            existente.Cantidad += unidadesADescontar;
            PartidaSeleccionada = existente;
        }
        else
        {
            // 5. Crear partida especializada en ticket
            var nuevaPartida = new DtoItemTicket
            {
                ProductoId = producto.ProductoId,
                CategoriaId = producto.CategoriaId,
                MarcaId = producto.MarcaId,
                Nombre = nombreCompleto,
                CodigoBarras = producto.CodigoBarrasEmpaque ?? producto.CodigoBarras,
                Cantidad = unidadesADescontar,
                FactorEmpaque = producto.CantidadPorEmpaque,
                PrecioMenudeo = precioUnitarioEfectivo,
                PrecioListaSucursal = precioUnitarioEfectivo,
                PrecioUnitario = precioUnitarioEfectivo,
                Descuento = 0m,
                EsGranel = producto.EsGranel,
                EsServicio = producto.EsServicio,
                Activo = producto.Activo,
                PoliticaStock = producto.PoliticaStock,
                StockDisponible = producto.StockActual,
                Unidad = producto.Unidad,
                CostoUnitario = producto.PrecioCosto,
                Nota = $"Empaque: {producto.EmpaqueCompra} cerrado ({producto.CantidadPorEmpaque:0.###} {producto.Unidad})"
            };

            Partidas.Add(nuevaPartida);
            PartidaSeleccionada = nuevaPartida;
        }

        RefrescarTotales();
        SolicitarEnfoqueBuscador?.Invoke();
        EmitirSonidoPistoleo();
    }

    [RelayCommand]
    public void AlternarEnvaseGarantia(DtoItemTicket? item)
    {
        // With no argument, the command acts on the selected row.
        var target = item ?? PartidaSeleccionada;

        // Si la partida clickeada es la fila del depósito en garantía, alternamos en bloque completo desde el artículo padre.
        if (target != null && target.EsDepositoGarantia)
        {
            // Clicking the deposit row acts on its parent returnable line. The parent is found by
            // origin id, or by the container id if that fails. If neither matches, target becomes
            // null and the method returns.
            var partidaPadre = (!string.IsNullOrEmpty(target.ProductoRetornableOrigenId)
                ? Partidas.FirstOrDefault(p => p.EsRetornable && p.ProductoId == target.ProductoRetornableOrigenId)
                : null)
                ?? Partidas.FirstOrDefault(p => p.EsRetornable && p.EnvaseProductoId == target.ProductoId);

            target = partidaPadre;
        }

        // Only returnable lines that name a container product can have a deposit.
        if (target == null || !target.EsRetornable || string.IsNullOrEmpty(target.EnvaseProductoId))
        {
            return;
        }

        // Whether a deposit line exists decides the direction. If it exists, it is removed. If
        // not, one is added.
        var partidaExistente = (!string.IsNullOrEmpty(target.ProductoId)
            ? Partidas.FirstOrDefault(p => p.EsDepositoGarantia && p.ProductoRetornableOrigenId == target.ProductoId)
            : null)
            ?? Partidas?.FirstOrDefault(p => p.EsDepositoGarantia && p.ProductoId == target.EnvaseProductoId);

        // Removing the deposit means the customer hands in an empty container, so no charge is
        // kept.
        if (partidaExistente != null)
        {
            // Retorno entregado: eliminar el ítem de cargo
            Partidas.Remove(partidaExistente);
            target.TieneEnvaseEntregado = true;
        }
        else
        {
            // Cargo retenido: inyectar ítem de depósito
            target.TieneEnvaseEntregado = false;

            // A missing guarantee price gives a zero-priced deposit line, and a blank container
            // name shows as the generic label.
            var precioEnvase = target.PrecioEnvaseGarantia ?? 0m;
            var nombreEnvase = !string.IsNullOrWhiteSpace(target.EnvaseNombre) ? target.EnvaseNombre : "Envase";

            // The deposit is marked as a service, so the stock checks above never apply to it. Its
            // quantity copies the parent's quantity at this moment.
            var partidaEnvase = new DtoItemTicket
            {
                ProductoId = target.EnvaseProductoId,
                Nombre = "[Depósito] " + nombreEnvase,
                Nota = "Depósito en garantía reembolsable con su Vale",
                Cantidad = target.Cantidad,
                PrecioMenudeo = precioEnvase,
                PrecioListaSucursal = precioEnvase,
                PrecioUnitario = precioEnvase,
                Descuento = 0m,
                EsGranel = false,
                EsServicio = true,
                EsDepositoGarantia = true,
                EsEnvase = true,
                ProductoRetornableOrigenId = target.ProductoId,
                Unidad = "pz"
            };

            // Inyectarlo justo después de la partida selecta en el ticket visual
            var idx = Partidas.IndexOf(target);
            // The deposit row goes directly below its parent. If the parent is not in Partidas, it
            // is appended at the end instead.
            if (idx >= 0 && idx < Partidas.Count)
            {
                Partidas.Insert(idx + 1, partidaEnvase);
            }
            else
            {
                Partidas.Add(partidaEnvase);
            }
        }

        // Totals are refreshed for both directions of the toggle.
        RefrescarTotales();
        SolicitarEnfoqueBuscador?.Invoke();
    }

    // --- FEEDBACK AUDIVO ---
    private void EmitirSonidoPistoleo()
    {
        // The beep runs on a worker thread so the scan path never waits for it, and both sound
        // attempts swallow errors.
        if (Diseno.SonidoAlEscanear)
        {
            Task.Run(() =>
            {
                // Console.Beep plays a 2200 Hz tone for 60 ms. On platforms where it throws, the
                // system beep is played instead.
                try { Console.Beep(2200, 60); }
                catch
                {
                    // Respaldo: Si la terminal no tiene bocina de hardware interna, disparar campana virtual de sistema
                    try { System.Media.SystemSounds.Beep.Play(); } catch { }
                }
            });
        }
    }

    public int TotalPromocionesActivas => PromocionesActivas.Count;
    public bool TienePromocionesActivas => PromocionesActivas.Count > 0;

    // --- CÁLCULOS Y TOTALES PROYECTADOS ---
    public decimal Subtotal => Math.Round(Partidas.Sum(p => p.Cantidad * p.PrecioUnitario), 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Promotion discounts are the sum of the per-line Descuento values, rounded half away from
    /// zero to cents.
    /// </summary>
    public decimal DescuentoPromociones => Math.Round(Partidas.Sum(p => p.Descuento), 2, MidpointRounding.AwayFromZero);
    public bool TieneDescuentoPromociones => DescuentoPromociones > 0m;
    /// <summary>
    /// Total subtracts line discounts and the global discount from the subtotal, and floors it at
    /// zero. A 50.00 subtotal with 60.00 of discounts gives 0.00.
    /// </summary>
    public decimal Total => Math.Max(0, Math.Round(Subtotal - DescuentoPromociones - DescuentoGlobal, 2, MidpointRounding.AwayFromZero));
    /// <summary>
    /// Quantities are summed and then truncated, so 1.5 kg plus 2 pieces counts as 3 items.
    /// </summary>
    public int CantidadArticulos => (int)Partidas.Sum(p => p.Cantidad);
    public bool TieneTicketVacio => Partidas.Count == 0;

    // Formatos de cadena nativos (es-MX) para bindings directos en el XAML
    public string SubtotalFormato => Subtotal.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
    /// <summary>
    /// Every formatted total uses the es-MX currency format regardless of the machine culture.
    /// </summary>
    public string DescuentoPromocionesFormato => DescuentoPromociones.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
    public string TotalFormato => Total.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    [RelayCommand]
    public async Task AbrirModalPromocionesAsync()
    {
        // Promotions are loaded and evaluated before the modal opens, so the modal never shows a
        // stale list.
        await CargarPromocionesActivasAsync();
        ModalPromocionesVisible = true;
    }

    [RelayCommand]
    public void CerrarModalPromociones()
    {
        ModalPromocionesVisible = false;
        SolicitarEnfoqueBuscador?.Invoke();
    }

    public async Task CargarPromocionesActivasAsync()
    {
        try
        {
            // Without a promotions service or branch, the list is emptied and the
            // promotion-related bindings are raised by hand, because nothing else will recalculate
            // them.
            if (_servicioPromociones == null || _sesion == null || string.IsNullOrWhiteSpace(_sesion.SucursalId))
            {
                PromocionesActivas.Clear();
                OnPropertyChanged(nameof(TieneDescuentoPromociones));
                OnPropertyChanged(nameof(DescuentoPromocionesFormato));
                OnPropertyChanged(nameof(TotalFormato));
                OnPropertyChanged(nameof(TotalPromocionesActivas));
                return;
            }

            // Loads the promotion definitions first, then applies them to the current cart.
            await CargarPromocionesAsync();

            // No cancellation token is passed, so this evaluation cannot be cancelled. It still
            // waits for the 80 ms pause inside EvaluarPromocionesAsync.
            await EvaluarPromocionesAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al cargar promociones activas en el modal.");
        }
    }

    /// <summary>
    /// Called before payment to make sure promotions reflect the cart. An empty cart or a missing
    /// service counts as success, and any exception turns into a failure result instead of being
    /// thrown.
    /// </summary>
    public async Task<ResultadoOperacion> AsegurarPromocionesEvaluadasAsync(CancellationToken cancellationToken = default)
    {
        if (_servicioPromociones == null || Partidas.Count == 0)
        {
            return ResultadoOperacion.Exito("");
        }

        try
        {
            // Si ya existe una tarea de evaluación que terminó con éxito y los precios ya están reflejados, no hay nada que hacer
            if (_tareaEvaluacionPromociones != null && _tareaEvaluacionPromociones.IsCompletedSuccessfully)
            {
                // A deferred evaluation that already completed successfully is accepted as
                // current, and nothing is evaluated again.
                return ResultadoOperacion.Exito("");
            }

            // Cancelar evaluación diferida en curso para evitar colisiones
            _ctsPromociones?.Cancel();
            // The pending deferred evaluation is cancelled, and then awaited with its errors
            // ignored, so two evaluations never write to the cart at once.
            if (_tareaEvaluacionPromociones != null)
            {
                try { await _tareaEvaluacionPromociones; } catch { }
            }

            // Evaluation runs on a copy of the list, so changes to Partidas made while it is
            // awaited do not alter what is being evaluated.
            var partidasSnapshot = Partidas.ToList();
            var resultado = await EjecutarEvaluacionPromocionesInternaAsync(partidasSnapshot, cancellationToken, false);

            // A null result is treated as success. Only an explicit failure result is passed back,
            // with default text and code when those are missing.
            if (resultado != null && !resultado.IsExito)
            {
                return ResultadoOperacion.Falla(
                    resultado.Mensaje ?? "No fue posible verificar las promociones del carrito.",
                    resultado.CodigoError ?? "ERROR_INTERNO");
            }

            return ResultadoOperacion.Exito("");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al sincronizar evaluación de promociones previo al cobro.");
            return ResultadoOperacion.Falla($"Error técnico al sincronizar promociones del ticket: {ex.Message}", "ERROR_INTERNO");
        }
    }

    /// <summary>
    /// Deferred evaluation meant to follow quick edits. Each new call can cancel the previous one
    /// through its token while it waits out the pause.
    /// </summary>
    private async Task EvaluarPromocionesAsync(CancellationToken token)
    {
        if (_servicioPromociones == null) return;

        try
        {
            // Pequeño debounce para no saturar la BD en cambios rápidos de cantidades
            await Task.Delay(80, token);
            // Checked again after the pause, in case cancellation came in just as the delay
            // finished.
            if (token.IsCancellationRequested) return;

            // An empty cart needs no evaluation, but totals are still notified so the display goes
            // back to zero.
            if (Partidas.Count == 0)
            {
                NotificarCambioTotales();
                return;
            }

            // Works on a snapshot of the list, as the pre-payment path does. Cancellation shows up
            // as OperationCanceledException and is swallowed.
            var partidasSnapshot = Partidas.ToList();
            await EjecutarEvaluacionPromocionesInternaAsync(partidasSnapshot, token, false);
        }
        catch (OperationCanceledException) { /* Evaluación cancelada silenciosamente */ }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al evaluar promociones en el ticket.");
        }
    }
}
