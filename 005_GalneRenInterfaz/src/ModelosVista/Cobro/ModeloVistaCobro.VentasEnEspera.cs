/*
 * Adds the parts of the checkout view model that pause the current ticket as a held sale, list
 * held sales in a modal, and restore or delete them. Pausing copies each line of `Partidas` into
 * new item objects, puts the held sale at the top of `VentasEnEspera` and saves it through
 * `_repositorioVentaEnEspera`. Restoring first pauses any ticket in progress. It then refreshes
 * each line's stock against inventory, trimming or flagging quantities, and loads the lines back
 * into `Partidas`. Each change to `VentasEnEspera` is followed by `NotificarCambiosVentasEnEspera`
 * so the count and flag bound to the view update. Repository failures are only logged, so the
 * in-memory list and the database can drift apart.
 */
using Bitmap = System.Drawing.Bitmap;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Perifericos.Bascula;
using Serilog;
using WpfApplication = System.Windows.Application;

namespace GalneRen.Interfaz.ModelosVista.Cobro;

public partial class ModeloVistaCobro : ModeloVistaBase, IActivableVista, IDisposable
{
    /// <summary>
    /// El permiso <c>ventas.ventas_espera</c> también autoriza consultar o recuperar
    /// ventas pausadas; un permiso limitado solo a cobro no debe habilitar esos endpoints.
    /// </summary>
    public bool PuedeUsarVentasEnEspera =>
        _sesion == null
        || !_sesion.EstaAutenticado
        || _sesion.TienePermiso("ventas.ventas_espera");
    // ── Ventas en Espera (Pausar) ──

    [RelayCommand]
    public async Task PonerVentaEnEsperaAsync()
    {
        // Same gate as the property above: it passes when there is no session or the user is not
        // authenticated, and otherwise requires `ventas.ventas_espera`.
        if (!PuedeUsarVentasEnEspera)
        {
            MostrarAlerta("[AVISO] Tu perfil no cuenta con permiso para pausar o recuperar ventas en espera.", "error");
            return;
        }

        // With an empty ticket there is nothing to pause, so the command shows the existing held
        // sales instead, or warns and returns focus to the search box.
        if (Partidas.Count == 0)
        {
            if (TieneVentasEnEspera)
            {
                ModalVentasEnEsperaVisible = true;
            }
            else
            {
                MostrarAlerta("No hay artículos en el ticket actual para poner en espera.", "error");
                SolicitarEnfoqueBuscador?.Invoke();
            }
            return;
        }

        // The counter is bumped before anything else, so a number is used up even if saving fails
        // later; for example, with `_contadorEspera` at 4 this sale becomes "Espera #5".
        var numero = ++_contadorEspera;
        // Builds new item objects instead of holding the live ones, because `LimpiarTicket` below
        // clears `Partidas`. Reference-typed fields such as `EscalasMayoreo` are assigned as they
        // are, not deep-copied.
        var partidasClon = Partidas.Select(p => new DtoItemTicket
        {
            ProductoId = p.ProductoId,
            CategoriaId = p.CategoriaId,
            MarcaId = p.MarcaId,
            Nombre = p.Nombre,
            CodigoBarras = p.CodigoBarras,
            Cantidad = p.Cantidad,
            PrecioMenudeo = p.PrecioMenudeo,
            PrecioMayoreo = p.PrecioMayoreo,
            MinimoMayoreo = p.MinimoMayoreo,
            PrecioOferta = p.PrecioOferta,
            OfertaDesde = p.OfertaDesde,
            OfertaHasta = p.OfertaHasta,
            PrecioUnitario = p.PrecioUnitario,
            Descuento = p.Descuento,
            EsGranel = p.EsGranel,
            EsServicio = p.EsServicio,
            EsComun = p.EsComun,
            PoliticaStock = p.PoliticaStock,
            StockDisponible = p.StockDisponible,
            Unidad = p.Unidad,
            CostoUnitario = p.CostoUnitario,
            EscalasMayoreo = p.EscalasMayoreo
        }).ToList();

        // The list is non-empty here, so the fallback text only appears when the first item's name
        // is null.
        var notaPrimerItem = partidasClon.FirstOrDefault()?.Nombre ?? "Productos varios";

        var espera = new DtoVentaEnEspera
        {
            Numero = numero,
            Referencia = $"Espera #{numero}",
            Nota = notaPrimerItem,
            FechaHora = DateTime.Now,
            DescuentoGlobal = DescuentoGlobal,
            Partidas = partidasClon
        };

        // Subscribing before inserting lets the held sale report its own changes while it sits in
        // the list.
        SuscribirVentaEnEspera(espera);
        // Inserting at index 0 keeps the newest held sale first in the modal.
        VentasEnEspera.Insert(0, espera);
        NotificarCambiosVentasEnEspera();

        // A failed save is only logged: the sale stays in memory for this session, but it would
        // not survive a restart.
        try
        {
            await _repositorioVentaEnEspera.GuardarAsync(espera);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al guardar venta en espera en la base de datos.");
        }

        ModalVentasEnEsperaVisible = false;
        // The ticket is cleared only after the held copy exists, so the cashier can start the next
        // customer straight away.
        LimpiarTicket();
        MostrarAlerta($"[OK] Venta #{numero} pausada en espera ({espera.TotalArticulos} arts · {espera.TotalFormato}). Pantalla lista para el siguiente cliente.", "error");
        
        SolicitarEnfoqueBuscador?.Invoke();
    }

    [RelayCommand]
    public async Task AccionVentaEnEsperaAsync()
    {
        // Dispatcher for a single pause/recover action: it pauses directly only when the ticket
        // has items and nothing is held yet.
        if (!PuedeUsarVentasEnEspera)
        {
            MostrarAlerta("[AVISO] Tu perfil no cuenta con permiso para pausar o recuperar ventas en espera.", "error");
            return;
        }

        if (Partidas.Count == 0)
        {
            if (TieneVentasEnEspera)
            {
                AbrirModalVentasEnEspera();
            }
            else
            {
                MostrarAlerta("No hay artículos en el ticket actual para poner en espera.", "error");
                SolicitarEnfoqueBuscador?.Invoke();
            }
            return;
        }

        // When the ticket has items and held sales already exist, the modal opens instead of
        // pausing. From the modal, `RecuperarVentaEnEsperaAsync` pauses the current ticket
        // automatically.
        if (TieneVentasEnEspera)
        {
            AbrirModalVentasEnEspera();
            return;
        }

        await PonerVentaEnEsperaAsync();
    }

    // ── Modal de Ventas en Espera ──

    [RelayCommand]
    public void AbrirModalVentasEnEspera()
    {
        if (!PuedeUsarVentasEnEspera)
        {
            MostrarAlerta("[AVISO] Tu perfil no cuenta con permiso para consultar ventas en espera.", "error");
            return;
        }

        // Refuses to open an empty modal; the alert explains why nothing appeared.
        if (VentasEnEspera.Count == 0)
        {
            MostrarAlerta("No hay ventas pausadas en espera.", "error");
            SolicitarEnfoqueBuscador?.Invoke();
            return;
        }
        ModalVentasEnEsperaVisible = true;
    }

    [RelayCommand]
    public void CerrarModalVentasEnEspera()
    {
        ModalVentasEnEsperaVisible = false;
        SolicitarEnfoqueBuscador?.Invoke();
    }

    [RelayCommand]
    public async Task RecuperarVentaEnEsperaAsync(DtoVentaEnEspera venta)
    {
        // A null argument returns silently, before the permission check, so it gives no alert.
        if (venta is null) return;
        if (!PuedeUsarVentasEnEspera)
        {
            MostrarAlerta("[AVISO] Tu perfil no cuenta con permiso para recuperar ventas en espera.", "error");
            return;
        }

        // Si hay partidas en el ticket actual, las guardamos primero en espera
        if (Partidas.Count > 0)
        {
            // Pauses the ticket in progress the same way as `PonerVentaEnEsperaAsync`, so
            // restoring a sale never discards the lines currently on screen. The change
            // notification for this insert comes later, after the restored sale is removed.
            var numero = ++_contadorEspera;
            var partidasGuardadas = Partidas.Select(p => new DtoItemTicket
            {
                ProductoId = p.ProductoId,
                CategoriaId = p.CategoriaId,
                MarcaId = p.MarcaId,
                Nombre = p.Nombre,
                CodigoBarras = p.CodigoBarras,
                Cantidad = p.Cantidad,
                PrecioMenudeo = p.PrecioMenudeo,
                PrecioMayoreo = p.PrecioMayoreo,
                MinimoMayoreo = p.MinimoMayoreo,
                PrecioOferta = p.PrecioOferta,
                OfertaDesde = p.OfertaDesde,
                OfertaHasta = p.OfertaHasta,
                PrecioUnitario = p.PrecioUnitario,
                Descuento = p.Descuento,
                EsGranel = p.EsGranel,
                EsServicio = p.EsServicio,
                EsComun = p.EsComun,
                PoliticaStock = p.PoliticaStock,
                StockDisponible = p.StockDisponible,
                Unidad = p.Unidad,
                CostoUnitario = p.CostoUnitario,
                EscalasMayoreo = p.EscalasMayoreo
            }).ToList();

            var espera = new DtoVentaEnEspera
            {
                Numero = numero,
                Referencia = $"Espera #{numero}",
                Nota = partidasGuardadas.FirstOrDefault()?.Nombre ?? "Productos varios",
                FechaHora = DateTime.Now,
                DescuentoGlobal = DescuentoGlobal,
                Partidas = partidasGuardadas
            };
            SuscribirVentaEnEspera(espera);
            VentasEnEspera.Insert(0, espera);

            try
            {
                await _repositorioVentaEnEspera.GuardarAsync(espera);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error al persistir ticket previo pausado.");
            }
        }

        var avisosAjuste = new List<string>();
        var avisosInsuficiente = new List<string>();

        // The stock refresh runs only when an inventory repository and a session with a branch are
        // present; otherwise the held quantities are restored unchanged.
        if (_repositorioInventario != null && _sesion != null && !string.IsNullOrEmpty(_sesion.SucursalId))
        {
            // Each line is checked against current stock. A lookup that returns null leaves the
            // line as it was, and a lookup that throws is logged without stopping the other lines.
            foreach (var p in venta.Partidas)
            {
                // Ignorar servicios en el refresco y recorte de existencias
                if (p.EsServicio)
                    continue;

                try
                {
                    var stockInfo = await _repositorioInventario.ObtenerStockProductoAsync(_sesion.SucursalId, p.ProductoId);
                    if (stockInfo is not null)
                    {
                        p.StockDisponible = stockInfo.StockActual;

                        // Stock policy 1 always blocks, and policy 0 blocks unless the general
                        // allow-without-stock setting is on. For example, with Cantidad 5, stock 3
                        // and policy 1, the quantity becomes 3 and an adjustment notice is
                        // recorded.
                        if (stockInfo.StockActual < p.Cantidad)
                        {
                            // Determinar si esta partida específica debe BLOQUEARSE por inventario
                            bool bloqueaPorInventario = p.PoliticaStock == 1 ||
                                                         (p.PoliticaStock == 0 && !PermitirVentaSinStockGeneral);

                            if (bloqueaPorInventario)
                            {
                                // BLOQUEADO: Ajuste/Recorte automático de unidades
                                if (stockInfo.StockActual > 0)
                                {
                                    var cantOriginal = p.Cantidad;
                                    p.Cantidad = stockInfo.StockActual;
                                    avisosAjuste.Add($"'{p.Nombre}' ajustado de {cantOriginal:N0} a {p.Cantidad:N0} {p.UnidadAbreviada}");
                                }
                                else
                                {
                                    // With zero or negative stock there is nothing to trim to, so
                                    // only an out-of-stock notice is added.
                                    avisosAjuste.Add($"'{p.Nombre}' está AGOTADO (0 {p.UnidadAbreviada})");
                                }
                            }
                            else
                            {
                                // Permitido en negativo (no bloqueado): Queda en saldo negativo y se acumula en aviso
                                avisosInsuficiente.Add($"'{p.Nombre}' (requiere {p.CantidadFormato}, hay {stockInfo.StockActual:N2})");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error al refrescar stock en venta en espera para producto {ProdId}", p.ProductoId);
                }
            }
        }

        // The held sale's own item objects, including any trimmed quantities, become the live
        // ticket lines.
        Partidas.Clear();
        foreach (var p in venta.Partidas)
            Partidas.Add(p);

        // The global discount is restored before `RefrescarTotales` so that the recalculated
        // totals include it.
        DescuentoGlobal = venta.DescuentoGlobal;
        RefrescarTotales();

        // Eliminar de la lista de pausadas
        VentasEnEspera.Remove(venta);
        // This single notification also covers the insert made when the previous ticket was paused
        // above.
        NotificarCambiosVentasEnEspera();

        try
        {
            // Deletes the held sale by `Id`; a failure is only logged, so the record may reappear
            // if the held list is loaded again from the database.
            await _repositorioVentaEnEspera.EliminarAsync(venta.Id);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al eliminar venta en espera recuperada {Id}.", venta.Id);
        }

        ModalVentasEnEsperaVisible = false;

        // Only one alert is shown: adjustment notices take priority, so insufficient-stock
        // warnings are hidden whenever any line was trimmed or out of stock.
        if (avisosAjuste.Count > 0)
        {
            MostrarAlerta($"[AVISO] Venta recuperada: {venta.Referencia}. Se ajustaron unidades por límite de stock disponible: {string.Join("; ", avisosAjuste)}.", "error");
        }
        else if (avisosInsuficiente.Count > 0)
        {
            MostrarAlerta($"[AVISO] Venta recuperada: {venta.Referencia}. Atención, existencias reducidas o en saldo negativo en: {string.Join("; ", avisosInsuficiente)}.", "error");
        }
        else
        {
            MostrarAlerta($"[OK] Venta recuperada: {venta.Referencia} ({venta.TotalArticulos} arts · {venta.TotalFormato}).", "error");
        }
        SolicitarEnfoqueBuscador?.Invoke();
    }

    [RelayCommand]
    public async Task EliminarVentaEnEsperaAsync(DtoVentaEnEspera venta)
    {
        if (venta is null) return;
        // Cancelar/eliminar venta en espera exige el permiso de cancelación,
        // igual que cancelar un ticket del corte actual.
        if (_sesion is not null
            && _sesion.EstaAutenticado
            && !_sesion.TienePermiso("ventas.cancelar_ticket"))
        {
            MostrarAlerta("[AVISO] Sin permiso: tu perfil no puede eliminar ventas en espera.", "error");
            return;
        }

        VentasEnEspera.Remove(venta);
        NotificarCambiosVentasEnEspera();

        try
        {
            await _repositorioVentaEnEspera.EliminarAsync(venta.Id);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al eliminar venta en espera {Id}.", venta.Id);
        }

        // The modal closes once the last held sale is gone so it is not left showing an empty
        // list.
        if (VentasEnEspera.Count == 0)
        {
            ModalVentasEnEsperaVisible = false;
        }
        SolicitarEnfoqueBuscador?.Invoke();
    }
    /// <summary>
    /// `TotalVentasEnEspera` and `TieneVentasEnEspera` are derived from `VentasEnEspera`, so
    /// editing the collection does not raise their change events on its own; every add or remove
    /// here calls this method afterwards.
    /// </summary>
    private void NotificarCambiosVentasEnEspera()
    {
        OnPropertyChanged(nameof(TotalVentasEnEspera));
        OnPropertyChanged(nameof(TieneVentasEnEspera));
    }
}
