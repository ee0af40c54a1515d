using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enums;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Servicios;
using GalneRen.Interfaz.ModelosVista.Comun;
using Serilog;

namespace GalneRen.Interfaz.ModelosVista.Cobro
{
    /// <summary>
    /// Estado y comandos del cobro.
    /// </summary>
    public partial class ModeloVistaCobro : ModeloVistaBase, IActivableVista, IDisposable
    {
        /// <summary>
        /// Agrega el producto seleccionado del dropdown al carrito.
        /// Si es granel, solicita captura manual de peso.
        /// </summary>
        [RelayCommand]
        public async Task SeleccionarSugerenciaAsync(DtoProductoCatalogo producto)
        {
            if (producto is null) return;

            // Cancels any suggestion search still running so a late result cannot reopen the
            // dropdown after the product has been chosen.
            _ctsSugerencias?.Cancel();
            MostrarSugerencias = false;
            SinResultados = false;
            SugerenciasBusqueda.Clear();
            // TieneSugerencias is computed from the collection and the flags, so it has to be
            // raised by hand after they change.
            OnPropertyChanged(nameof(TieneSugerencias));

            decimal cantidad = 1m;
            var textoBruto = CodigoOTexto?.Trim() ?? string.Empty;
            var cantidadInline = false;

            // Text like "3*coca" carries an inline quantity before the asterisk. Only the part
            // before the first asterisk is read, so "2*3*x" gives 2.
            if (textoBruto.Contains('*'))
            {
                var partesInline = textoBruto.Split('*', 2);
                var antes = partesInline[0].Trim();
                // Invariant culture is tried first so "1.5" always parses. Current culture is the
                // fallback, so "1,5" also works on a comma-decimal system.
                if (decimal.TryParse(antes, System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands,
                        System.Globalization.CultureInfo.InvariantCulture, out var qtyInline)
                    || decimal.TryParse(antes, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.CurrentCulture, out qtyInline))
                {
                    // A zero or negative inline quantity is ignored and the quantity stays at 1
                    // instead of being rejected.
                    if (qtyInline > 0)
                    {
                        cantidad = qtyInline;
                        cantidadInline = true;
                    }
                }
            }

            // For bulk products an inline quantity replaces the weighing step, so "0.75*manzana"
            // adds 0.75 without asking for a weight.
            if (producto.EsGranel && !cantidadInline)
            {
                // Capturing the weight through the view has priority over the live scale reading.
                // The current PesoBascula is passed as the suggested value.
                if (SolicitarPesajeBascula is not null)
                {
                    var pesoManual = await SolicitarPesajeBascula(producto, PesoBascula);
                    // A null, zero or negative weight from the capture counts as a cancellation,
                    // and nothing is added to the ticket.
                    if (pesoManual is > 0m)
                    {
                        cantidad = pesoManual.Value;
                    }
                    else
                    {
                        // Canceló el pesaje: limpia el buscador sin agregar
                        CodigoOTexto = string.Empty;
                        SolicitarEnfoqueBuscador?.Invoke();
                        return;
                    }
                }
                else if (PesoBascula > 0m)
                {
                    // With no capture delegate, a weight already shown on the scale is used as it
                    // is.
                    cantidad = PesoBascula;
                }
                else
                {
                    // If reading the scale fails or returns zero, the quantity stays at 1 and the
                    // product is still added.
                    var lectura = await _servicioBascula.LeerPesoAsync(null);
                    if (lectura.IsExito && lectura.Datos > 0m)
                        cantidad = lectura.Datos;
                }
            }

            // The search box is cleared before the item is added, so the inline "qty*" prefix is
            // not applied a second time.
            CodigoOTexto = string.Empty;
            await AgregarProductoAlTicketAsync(producto, cantidad);
            SolicitarEnfoqueBuscador?.Invoke();
        }

        /// <summary>
        /// Cierra el dropdown de sugerencias del buscador.
        /// </summary>
        [RelayCommand]
        public void CerrarSugerencias()
        {
            _ctsSugerencias?.Cancel();
            MostrarSugerencias = false;
            SinResultados = false;
            SugerenciasBusqueda.Clear();
            OnPropertyChanged(nameof(TieneSugerencias));
        }

        /// <summary>
        /// Reabre el dropdown de sugerencias si ya hay texto válido y resultados previos.
        /// </summary>
        [RelayCommand]
        public void ReabrirSugerencias()
        {
            // Reopening applies only to predictive search. The other modes do not use the
            // dropdown.
            if (Diseno.ModoBusqueda != ModoBusquedaCobro.Independiente)
            {
                return;
            }

            var texto = CodigoOTexto?.Trim();
            // The two-character minimum matches the threshold for showing suggestions, so one
            // typed letter never opens the dropdown.
            if (string.IsNullOrWhiteSpace(texto) || texto.Length < 2)
            {
                return;
            }

            // With an inline quantity, the two-character minimum applies to the search part after
            // the asterisk. "3*" or "3*a" does not reopen.
            if (texto.Contains('*'))
            {
                var partes = texto.Split('*', 2);
                var lado = partes.Length > 1 ? partes[1].Trim() : string.Empty;
                if (string.IsNullOrWhiteSpace(lado) || lado.Length < 2)
                {
                    return;
                }
            }

            // Results already cached are shown again without a new query.
            if (SugerenciasBusqueda.Count > 0)
            {
                SinResultados = false;
                MostrarSugerencias = true;
                OnPropertyChanged(nameof(TieneSugerencias));
                return;
            }

            // The previous source is cancelled and disposed before it is replaced, so only the
            // newest search can publish results.
            _ctsSugerencias?.Cancel();
            _ctsSugerencias?.Dispose();
            _ctsSugerencias = new CancellationTokenSource();
            _ = ActualizarSugerenciasAsync(texto, _ctsSugerencias.Token);
        }

        /// <summary>
        /// Carga las categorías desde el servicio de catálogo para popular las chips del POS.
        /// </summary>
        private async Task CargarCategoriasCobroAsync()
        {
            try
            {
                var result = await _servicioCatalogo.ListarCategoriasPosAsync();
                if (result.IsExito && result.Datos is not null)
                {
                    // The list is only rebuilt on success. A failed query keeps the chips that are
                    // already shown.
                    CategoriasCobro.Clear();
                    // Chip "Todos" siempre primero
                    CategoriasCobro.Add(new CategoriaFiltroCobro
                    {
                        CategoriaId = null,
                        Nombre = "Todos",
                        EsSeleccionada = string.IsNullOrEmpty(CategoriaSeleccionadaId)
                    });
                    // Each chip is marked selected by comparing IDs without regard to case, so the
                    // current filter survives a reload.
                    foreach (var cat in result.Datos)
                    {
                        CategoriasCobro.Add(new CategoriaFiltroCobro
                        {
                            CategoriaId = cat.CategoriaId,
                            Nombre = cat.Nombre,
                            EsSeleccionada = string.Equals(cat.CategoriaId, CategoriaSeleccionadaId, StringComparison.OrdinalIgnoreCase)
                        });
                    }
                }
            }
            catch
            {
                // No bloquear la apertura del cobro por fallo en categorías
            }
        }

        /// <summary>
        /// Filtra los productos frecuentes por la categoría seleccionada.
        /// </summary>
        [RelayCommand]
        public async Task SeleccionarCategoriaCobroAsync(string? categoriaId)
        {
            // Toggle: si ya está seleccionada, deseleccionar
            if (string.Equals(CategoriaSeleccionadaId, categoriaId, StringComparison.OrdinalIgnoreCase))
                CategoriaSeleccionadaId = null;
            else
                CategoriaSeleccionadaId = categoriaId;

            foreach (var cat in CategoriasCobro)
            {
                cat.EsSeleccionada = (cat.CategoriaId is null && string.IsNullOrEmpty(CategoriaSeleccionadaId))
                                     || string.Equals(cat.CategoriaId, CategoriaSeleccionadaId, StringComparison.OrdinalIgnoreCase);
            }

            // The collection is cleared and refilled so the chip view redraws. The items may not
            // raise change notifications for EsSeleccionada themselves.
            var catCopia = CategoriasCobro.ToList();
            CategoriasCobro.Clear();
            foreach (var c in catCopia)
                CategoriasCobro.Add(c);

            // The product grid is reloaded with the new category after the chips are updated.
            await CargarProductosRapidosAsync();
        }

        public List<DtoProductoCatalogo>? ObtenerCatalogoPosEnMemoria()
        {
            // An empty list counts the same as no catalog, so a failed or empty preload is
            // attempted again later.
            if (_catalogoPosMemoria != null && _catalogoPosMemoria.Count > 0)
                return _catalogoPosMemoria;

            // Reutiliza el catálogo completo ya cargado sin filtro de categoría
            if (Diseno.OrigenPanel == OrigenPanelCobro.CatalogoCompleto && string.IsNullOrEmpty(CategoriaSeleccionadaId) && _todosLosProductosBase.Count > 0)
            {
                // Only the full catalog with no category filter can serve as the in-memory
                // catalog. A filtered list would hide products from search.
                _catalogoPosMemoria = _todosLosProductosBase;
                return _catalogoPosMemoria;
            }
            return null;
        }

        public async Task PrecargarCatalogoPosEnMemoriaAsync()
        {
            try
            {
                // If a catalog is already loaded, the query is skipped. Repeated fire-and-forget
                // calls are therefore cheap.
                if (_catalogoPosMemoria != null && _catalogoPosMemoria.Count > 0) return;
                var res = await _servicioCatalogo.ListarProductosPosAsync(null);
                if (res.IsExito && res.Datos != null)
                {
                    _catalogoPosMemoria = res.Datos.ToList();
                }
            }
            catch { }
        }

        /// <summary>
        /// Carga productos rápidos para la pantalla de cobro.
        /// Con catálogo completo lista los productos del POS por categoría;
        /// en otro caso, los productos frecuentes hasta el tope configurado.
        /// </summary>
        private async Task CargarProductosRapidosAsync()
        {
            // Mostrar skeleton SOLO si el GridView está vacío:
            // al cambiar de categoría con grid lleno, mantenemos el catálogo visible
            // y la actualización es silenciosa (sin flicker).
            var mostrarSkeleton = ProductosRapidos.Count == 0;
            // The skeleton only replaces an empty grid. Switching category with a filled grid
            // updates it quietly.
            if (mostrarSkeleton) EsCargandoCatalogo = true;
            try
            {
                // Modo mixto: la rejilla de productos no se muestra, se vacía el catálogo.
                if (Diseno.ModoContenidoLateral == ModoContenidoLateral.PublicidadPromociones)
                {
                    // All three lists are emptied together so paging does not show stale counts.
                    ProductosRapidos.Clear();
                    _todosLosProductosBase.Clear();
                    _productosFiltradosCompletos.Clear();
                    NotificarPaginacionCatalogo();
                    return;
                }

                // A limit of zero or less falls back to 10 frequent products.
                var tope = Diseno.TopeAccesosRapidos > 0 ? Diseno.TopeAccesosRapidos : 10;

                if (Diseno.OrigenPanel == OrigenPanelCobro.CatalogoCompleto)
                {
                    var result = await _servicioCatalogo.ListarProductosPosAsync(CategoriaSeleccionadaId);
                    if (result.IsExito && result.Datos != null)
                    {
                        _todosLosProductosBase = result.Datos.ToList();
                        // Only the list without a category filter is kept as the in-memory
                        // catalog. A category list would be incomplete.
                        if (string.IsNullOrEmpty(CategoriaSeleccionadaId)) _catalogoPosMemoria = _todosLosProductosBase;
                        AplicarFiltroProductosEnPantalla();
                    }

                    // Preloading starts only if nothing is in memory yet. It is not awaited, so
                    // the grid shows first.
                    if (_catalogoPosMemoria == null) _ = PrecargarCatalogoPosEnMemoriaAsync();
                }
                else
                {
                    var result = await _servicioCatalogo.ObtenerProductosFrecuentesPosAsync(tope);
                    if (result.IsExito && result.Datos != null)
                    {
                        _todosLosProductosBase = result.Datos.ToList();
                        AplicarFiltroProductosEnPantalla(); 
                    }
                    // Frequent products cover only part of the catalog, so the full catalog is
                    // always preloaded for on-screen search.
                    _ = PrecargarCatalogoPosEnMemoriaAsync();
                }
            }
            catch
            {
                // No se propaga al usuario.
            }
            finally
            {
                // The flag is cleared only if this call set it. A silent reload must not hide a
                // skeleton that another load is showing.
                if (mostrarSkeleton) EsCargandoCatalogo = false;
            }
        }

        /// <summary>
        /// Filtra la colección completa de productos rápidos según el texto ingresado en el buscador/báscula.
        /// Esto permite "barrer" rápidamente por todo el catálogo en pantalla en modo completo.
        /// </summary>
        private void AplicarFiltroProductosEnPantalla()
        {
            // The on-screen filter searches the whole in-memory catalog. The base list could hold
            // only frequent products or one category.
            if (Diseno.ModoBusqueda == ModoBusquedaCobro.FiltrarCatalogo && !string.IsNullOrWhiteSpace(CodigoOTexto))
            {
                var memoria = ObtenerCatalogoPosEnMemoria();
                if (memoria != null && memoria.Count > 0)
                {
                    IEnumerable<DtoProductoCatalogo> source = memoria;
                    if (!string.IsNullOrWhiteSpace(CategoriaSeleccionadaId))
                    {
                        source = source.Where(p => string.Equals(p.CategoriaId, CategoriaSeleccionadaId, StringComparison.OrdinalIgnoreCase));
                    }

                    // The search engine returns at most 50 ranked results.
                    _productosFiltradosCompletos = MotorBusquedaProductos.BuscarYOrdenar(source, CodigoOTexto.Trim(), 50).ToList();

                    // With the full catalog only the first batch is shown; later pages come from
                    // _productosFiltradosCompletos.
                    var inmediatosMem = Diseno.OrigenPanel == OrigenPanelCobro.CatalogoCompleto 
                        ? _productosFiltradosCompletos.Take(TamanoLoteCatalogo).ToList() 
                        : _productosFiltradosCompletos;
                        
                    SincronizarProductosRapidos(inmediatosMem);
                    NotificarPaginacionCatalogo();
                }
                else
                {
                    // With no catalog in memory yet, the search goes to the service. Each
                    // keystroke cancels the previous query.
                    _ctsFiltroCatalogo?.Cancel();
                    _ctsFiltroCatalogo?.Dispose();
                    _ctsFiltroCatalogo = new CancellationTokenSource();
                    var token = _ctsFiltroCatalogo.Token;
                    _ = FiltrarCatalogoEnVivoAsync(CodigoOTexto, token);
                }
                return;
            }

            // With no text, or outside filter mode, the base list is shown, filtered only by
            // category.
            IEnumerable<DtoProductoCatalogo> result = _todosLosProductosBase;

            if (!string.IsNullOrWhiteSpace(CategoriaSeleccionadaId))
            {
                result = result.Where(p => string.Equals(p.CategoriaId, CategoriaSeleccionadaId, StringComparison.OrdinalIgnoreCase));
            }

            _productosFiltradosCompletos = result.ToList();

            var lote = Diseno.OrigenPanel == OrigenPanelCobro.CatalogoCompleto 
                ? _productosFiltradosCompletos.Take(TamanoLoteCatalogo).ToList() 
                : _productosFiltradosCompletos;

            SincronizarProductosRapidos(lote);
            NotificarPaginacionCatalogo();
        }

        private async Task FiltrarCatalogoEnVivoAsync(string? texto, CancellationToken cancellationToken)
        {
            var termino = texto?.Trim() ?? string.Empty;

            if (string.IsNullOrEmpty(termino))
            {
                AplicarFiltroProductosEnPantalla();
                return;
            }

            try
            {
                // A 120 ms pause groups fast keystrokes. Each new key cancels this wait, so only
                // the last text triggers a query.
                await Task.Delay(120, cancellationToken);

                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // The catalog may have loaded during the pause, so memory is checked again before
                // the service is called.
                var memoria = ObtenerCatalogoPosEnMemoria();
                if (memoria != null && memoria.Count > 0)
                {
                    IEnumerable<DtoProductoCatalogo> source = memoria;
                    if (!string.IsNullOrWhiteSpace(CategoriaSeleccionadaId))
                    {
                        source = source.Where(p => string.Equals(p.CategoriaId, CategoriaSeleccionadaId, StringComparison.OrdinalIgnoreCase));
                    }
                    _productosFiltradosCompletos = MotorBusquedaProductos.BuscarYOrdenar(source, termino, 50).ToList();
                }
                else
                {
                    // The service search returns up to 25 results, fewer than the 50 used for the
                    // local search.
                    var result = await _servicioCatalogo.BuscarProductosAsync(termino, CategoriaSeleccionadaId, null, true, 25);

                    // The service call does not take the token, so cancellation is checked once it
                    // returns.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    if (result.IsExito && result.Datos != null)
                    {
                        _productosFiltradosCompletos = result.Datos.ToList();
                    }
                    else
                    {
                        // A failed query shows an empty grid instead of leaving results for older
                        // text on screen.
                        _productosFiltradosCompletos = new List<DtoProductoCatalogo>();
                    }

                    // Preloading is started so the next keystrokes can filter locally.
                    _ = PrecargarCatalogoPosEnMemoriaAsync();
                }

                // Covers the local path too: a newer search may have started while this one was
                // filtering.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                var nuevos = Diseno.OrigenPanel == OrigenPanelCobro.CatalogoCompleto 
                    ? _productosFiltradosCompletos.Take(TamanoLoteCatalogo).ToList() 
                    : _productosFiltradosCompletos;

                SincronizarProductosRapidos(nuevos);
                NotificarPaginacionCatalogo();
            }
            catch (OperationCanceledException)
            {
                // Ignorado a propósito en teclados rápidos al barrer texto
            }
            catch
            {
                // Ignorar si el filtro falla en modo offline
            }
        }

        private void SincronizarProductosRapidos(List<DtoProductoCatalogo> nuevos)
        {
            // An empty list only calls Clear when there is something to remove, which avoids a
            // needless reset notification.
            if (nuevos.Count == 0)
            {
                if (ProductosRapidos.Count > 0)
                {
                    ProductosRapidos.Clear();
                }
                return;
            }

            // Si las listas son idénticas en contenido y orden,
            // omitimos cualquier cambio para no forzar re-layout visual del GridView.
            if (ProductosRapidos.Count == nuevos.Count)
            {
                bool idénticas = true;
                for (int i = 0; i < nuevos.Count; i++)
                {
                    // Equals is the item's own equality, so a product with the same ID but changed
                    // data counts as different.
                    if (!Equals(ProductosRapidos[i], nuevos[i]))
                    {
                        idénticas = false;
                        break;
                    }
                }
                if (idénticas)
                {
                    return;
                }
            }

            // Si el panel está vacío, o la cantidad cambia drásticamente, hacemos un reemplazo completo rápido.
            if (ProductosRapidos.Count == 0 || Math.Abs(ProductosRapidos.Count - nuevos.Count) > 15)
            {
                ProductosRapidos.ReemplazarTodo(nuevos);
                return;
            }

            // Algoritmo de reordenamiento y sustitución inteligente para evitar parpadeo de interfaz
            var nuevosIds = new HashSet<string>(nuevos.Select(x => x.ProductoId));

            // 1. Eliminar los productos que ya no están en los resultados visibles de atrás hacia adelante
            for (int i = ProductosRapidos.Count - 1; i >= 0; i--)
            {
                if (!nuevosIds.Contains(ProductosRapidos[i].ProductoId))
                {
                    ProductosRapidos.RemoveAt(i);
                }
            }

            // 2. Reordenar e insertar/actualizar los productos
            for (int i = 0; i < nuevos.Count; i++)
            {
                var prodNuevo = nuevos[i];
                if (i < ProductosRapidos.Count)
                {
                    if (ProductosRapidos[i].ProductoId != prodNuevo.ProductoId)
                    {
                        // El producto nuevo debería estar en esta posición, buscar dónde está actualmente para moverlo
                        int oldIndex = -1;
                        // The search starts after i because positions before i are already in
                        // their final order.
                        for (int k = i + 1; k < ProductosRapidos.Count; k++)
                        {
                            if (ProductosRapidos[k].ProductoId == prodNuevo.ProductoId)
                            {
                                oldIndex = k;
                                break;
                            }
                        }

                        if (oldIndex >= 0)
                        {
                            // Mover con ObservableCollection.Move es altamente optimizado y no recarga la tarjeta UI visualmente.
                            ProductosRapidos.Move(oldIndex, i);
                            
                            // Actualizar el contenido por si los precios o nombres cambiaron (esto reutiliza el visual de esa posición)
                            if (!Equals(ProductosRapidos[i], prodNuevo))
                            {
                                // The item is replaced only if its content changed, so the card is
                                // refreshed without leaving its slot.
                                ProductosRapidos[i] = prodNuevo;
                            }
                        }
                        else
                        {
                            // No existía, insertar en esta posición
                            ProductosRapidos.Insert(i, prodNuevo);
                        }
                    }
                    else
                    {
                        // Mismo ID en esta posición. Actualizar validando igualdad UI
                        if (!Equals(ProductosRapidos[i], prodNuevo))
                        {
                            ProductosRapidos[i] = prodNuevo;
                        }
                    }
                }
                else
                {
                    // Ya se acabaron los existentes, añadir los nuevos al final
                    ProductosRapidos.Add(prodNuevo);
                }
            }
        }

        /// <summary>
        /// Cierra el banner discreto de alerta fiscal/aduanal.
        /// </summary>
        [RelayCommand]
        public void CerrarAlerta()
        {
            // Cancels the pending auto-hide so it cannot close a later alert.
            _ctsAlerta?.Cancel();
            TieneAlerta = false;
            MensajeAlerta = string.Empty;
        }

        /// <summary>
        /// Cierra el resumen inmediato exitoso de cobro.
        /// </summary>
        [RelayCommand]
        public void CerrarResumenCobro()
        {
            MostrarResumenCobroExitoso = false;
        }

        /// <summary>
        /// Modo de impresión de ticket de venta configurado, expuesto para bindings.
        /// </summary>
        public ModoImpresionTicketVenta? ModoImpresionVentaConfigurado => _modoImpresionVentaCache;

        /// <summary>
        /// Modo de impresión de ticket de venta configurado (para uso interno y compatibilidad).
        /// </summary>
        public ModoImpresionTicketVenta ModoImpresion => _modoImpresionVentaCache ?? ModoImpresionTicketVenta.Automatico;

        /// <summary>
        /// Invalida el caché de impresión de ventas y fuerza la recarga en la próxima operación.
        /// </summary>
        public static void InvalidarCacheModoImpresion()
        {
            // Only the active instance is refreshed. With none, the next screen will load the mode
            // when it opens.
            if (_instanciaActiva != null)
            {
                _instanciaActiva._modoImpresionVentaCache = null;
                // The cache is emptied before the reload so a print in between reads the
                // configuration again instead of the old mode.
                _instanciaActiva._requiereRecargaPreferencias = true;
                _ = _instanciaActiva.CargarModoImpresionAsync();
            }
        }

        /// <summary>
        /// Indica si el ticket pendiente de impresión tiene cambio mayor a cero.
        /// </summary>
        public bool TieneCambioParaImpresion =>
            TicketParaImpresion is not null && TicketParaImpresion.Cambio > 0m;

        /// <summary>
        /// Comando de cobro que delega en el cobro en efectivo.
        /// </summary>
        [RelayCommand]
        public async Task IniciarCobroAsync()
        {
            await IniciarCobroEfectivoAsync();
        }

        /// <summary>
        /// Alias síncrono/toque para cobro de efectivo.
        /// </summary>
        public void IniciarCobro()
        {
            _ = IniciarCobroEfectivoAsync();
        }

        /// <summary>
        /// Comando de cobro por efectivo: valida permisos y turno, y abre el modal de cobro de efectivo.
        /// </summary>
        [RelayCommand]
        public async Task IniciarCobroEfectivoAsync()
        {
            var sw = Stopwatch.StartNew();
            Log.Information("[PERF] IniciarCobroEfectivoAsync iniciado");

            // The permission check runs only with an authenticated session. With no session or no
            // login, this check is skipped.
            if (_sesion != null && _sesion.EstaAutenticado && !_sesion.TienePermiso("ventas.cobrar"))
            {
                MostrarAlerta("[AVISO] Tu perfil no cuenta con permiso para procesar y cobrar ventas.", "error");
                return;
            }

            if (!TieneTurnoAbierto)
            {
                MostrarAlerta("[AVISO] No hay un turno abierto en esta caja. Debe abrir turno con su fondo inicial antes de cobrar.", "error");
                SolicitarAperturaTurno?.Invoke();
                return;
            }

            if (Partidas.Count == 0)
            {
                MostrarAlerta("Agrega al menos un producto antes de cobrar.", "error");
                return;
            }

            // Promotions must be evaluated before any payment dialog opens. A failed evaluation
            // stops the charge so the total is not taken from an unverified ticket.
            var evalResultado = await AsegurarPromocionesEvaluadasAsync();
            Log.Information("[PERF] AsegurarPromocionesEvaluadasAsync: {Ms} ms", sw.ElapsedMilliseconds);
            sw.Restart();

            if (!evalResultado.IsExito)
            {
                MostrarAlerta($"[AVISO] No fue posible verificar las promociones del carrito: {evalResultado.Mensaje}. Verifique la conexión o revise el ticket antes de cobrar.", "error");
                return;
            }

            SolicitarAperturaModalCobro?.Invoke(FormaPago.Efectivo);
            Log.Information("[PERF] SolicitarAperturaModalCobro?.Invoke completo: {Ms} ms", sw.ElapsedMilliseconds);
        }

        /// <summary>
        /// Comando de cobro por tarjeta: valida permisos y turno, y abre el modal de cobro de tarjeta.
        /// </summary>
        [RelayCommand]
        public async Task IniciarCobroTarjetaAsync()
        {
            if (_sesion != null && _sesion.EstaAutenticado && !_sesion.TienePermiso("ventas.cobrar"))
            {
                MostrarAlerta("[AVISO] Tu perfil no cuenta con permiso para procesar y cobrar ventas.", "error");
                return;
            }

            if (!TieneTurnoAbierto)
            {
                MostrarAlerta("[AVISO] No hay un turno abierto en esta caja. Debe abrir turno con su fondo inicial antes de cobrar.", "error");
                SolicitarAperturaTurno?.Invoke();
                return;
            }

            if (Partidas.Count == 0)
            {
                MostrarAlerta("Agrega al menos un producto antes de cobrar.", "error");
                return;
            }

            var evalResultado = await AsegurarPromocionesEvaluadasAsync();
            if (!evalResultado.IsExito)
            {
                MostrarAlerta($"[AVISO] No fue posible verificar las promociones del carrito: {evalResultado.Mensaje}. Verifique la conexión o revise el ticket antes de cobrar.", "error");
                return;
            }

            SolicitarAperturaModalCobro?.Invoke(FormaPago.Tarjeta);
        }

        /// <summary>
        /// Comando de cobro a crédito/por cobrar: valida permisos específicos (ventas.cobrar + clientes.otorgar_credito)
        /// y abre el modal de cobro a crédito.
        /// </summary>
        [RelayCommand]
        public async Task IniciarCobroCreditoAsync()
        {
            if (_sesion != null && _sesion.EstaAutenticado && !_sesion.TienePermiso("ventas.cobrar"))
            {
                MostrarAlerta("[AVISO] Tu perfil no cuenta con permiso para procesar y cobrar ventas.", "error");
                return;
            }

            // Credit needs the permission to charge plus its own permission, each with its own
            // message.
            if (_sesion != null && _sesion.EstaAutenticado && !_sesion.TienePermiso("clientes.otorgar_credito"))
            {
                MostrarAlerta("[AVISO] Tu perfil no cuenta con permiso para otorgar ventas a crédito.", "error");
                return;
            }

            if (!TieneTurnoAbierto)
            {
                MostrarAlerta("[AVISO] No hay un turno abierto en esta caja. Debe abrir turno con su fondo inicial antes de cobrar.", "error");
                SolicitarAperturaTurno?.Invoke();
                return;
            }

            if (Partidas.Count == 0)
            {
                MostrarAlerta("Agrega al menos un producto antes de cobrar.", "error");
                return;
            }

            var evalResultado = await AsegurarPromocionesEvaluadasAsync();
            if (!evalResultado.IsExito)
            {
                MostrarAlerta($"[AVISO] No fue posible verificar las promociones del carrito: {evalResultado.Mensaje}. Verifique la conexión o revise el ticket antes de cobrar.", "error");
                return;
            }

            SolicitarAperturaModalCobro?.Invoke(FormaPago.Credito);
        }

        /// <summary>
        /// Notifica que una venta se completó exitosamente desde el modal de cobro.
        /// </summary>
        public void NotificarVentaCompletada(DtoTicketCobrado ticket)
        {
            // The ticket is saved for the summary before LimpiarTicket empties the cart.
            UltimoTicketCobrado = ticket;
            MostrarResumenCobroExitoso = true;
            LimpiarTicket();
            CodigoOTexto = string.Empty;
            CategoriaSeleccionadaId = null;
            _ctsResumenCobro?.Cancel();
            _ctsResumenCobro?.Dispose();
            // The source is recreated so an earlier summary timer cannot close this summary.
            _ctsResumenCobro = new CancellationTokenSource();
            var token = _ctsResumenCobro.Token;

            // The grid is reloaded only if it ended up empty. A filled grid is left as it is.
            if (ProductosRapidos.Count == 0)
            {
                _ = CargarProductosRapidosAsync();
            }
        }

        public async Task CargarModoImpresionAsync()
        {
            // Without a business ID there is no configuration to ask for. The cache stays null and
            // AutoImprimir applies.
            if (_servicioConfiguracionPerifericos is not null && _sesion is not null && !string.IsNullOrEmpty(_sesion.NegocioId))
            {
                try
                {
                    var r = await _servicioConfiguracionPerifericos.ObtenerConfiguracionAsync(_sesion.NegocioId, _sesion.CajaId);
                    if (r.IsExito && r.Datos is not null)
                    {
                        _modoImpresionVentaCache = r.Datos.Impresora.ModoImpresionVenta;
                        OnPropertyChanged(nameof(ModoImpresion));
                        OnPropertyChanged(nameof(ModoImpresionVentaConfigurado));
                    }
                }
                catch { }
            }
        }

        private async Task EvaluarImpresionVentaAsync(DtoTicketCobrado ticket)
        {
            // With no configuration yet, the ticket is printed automatically.
            ModoImpresionTicketVenta modoImpresion = _modoImpresionVentaCache ?? ModoImpresionTicketVenta.Automatico;

            // The configuration is loaded here only if the cache is empty. Any failure falls back
            // to automatic printing.
            if (_modoImpresionVentaCache is null && _servicioConfiguracionPerifericos is not null && _sesion is not null)
            {
                try
                {
                    var r = await _servicioConfiguracionPerifericos.ObtenerConfiguracionAsync(_sesion.NegocioId, _sesion.CajaId);
                    if (r.IsExito && r.Datos is not null)
                    {
                        modoImpresion = r.Datos.Impresora.ModoImpresionVenta;
                        _modoImpresionVentaCache = modoImpresion;
                    }
                }
                catch { }
            }

            // Any other mode neither prints nor asks.
            if (modoImpresion == ModoImpresionTicketVenta.Automatico)
            {
                await ImprimirTicketEnSegundoPlanoAsync(ticket);
            }
            else if (modoImpresion == ModoImpresionTicketVenta.Preguntar)
            {
                var app = Application.Current;
                // This runs inside Task.Run, so the properties bound to the dialog are set through
                // the WPF dispatcher.
                if (app?.Dispatcher != null && !app.Dispatcher.CheckAccess())
                {
                    await app.Dispatcher.InvokeAsync(() =>
                    {
                        TicketParaImpresion = ticket;
                        ModalPreguntaImpresionVisible = true;
                    });
                }
                else
                {
                    TicketParaImpresion = ticket;
                    ModalPreguntaImpresionVisible = true;
                }
            }
        }
    }
}
