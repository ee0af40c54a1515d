/*
 * Checks a purchase order before it is registered, then either registers it at once or prepares a
 * price-adjustment review first. The checks run in a fixed order and stop at the first failure,
 * which shows a notice and returns. When any non-bonus line has a changed cost, one adjustment
 * item is built per such line, with affected tariffs fetched from the purchases service. The
 * branch list is then loaded and the adjustment modal is opened. Otherwise
 * EjecutarRegistroCompraAsync is called straight away with true.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Interfaz.ModelosVista.Compras;

/// <summary>
/// ViewModel principal para registrar una compra a proveedor.
/// Controla el flujo de la orden de compra y toda su logica de estado.
/// </summary>
public partial class ModeloVistaCompras : ModeloVistaBase, IActivableVista
{
    /// <summary>
    /// Valida la orden de compra. Si hay partidas con cambio de costo, prepara y muestra
    /// el ajuste de precios; de lo contrario registra la compra directamente.
    /// </summary>
    [RelayCommand]
    private async Task RegistrarCompraAsync()
    {
        if (ProveedorSeleccionado == null)
        {
            // Stays true until a later attempt gets past this check and clears it.
            ErrorProveedor = true;
            MostrarAviso("Debes seleccionar un proveedor antes de registrar la compra.", true);
            return;
        }

        // Resets the error mark left by an earlier failed attempt.
        ErrorProveedor = false;

        if (!Partidas.Any())
        {
            MostrarAviso("Agrega al menos un producto a la orden de compra.", true);
            return;
        }

        // Zero counts as invalid. Only the first failing line is named, so with two lines at
        // quantity 0 the message mentions the first one.
        var partidaSinCantidad = Partidas.FirstOrDefault(p => p.Cantidad <= 0m);
        if (partidaSinCantidad != null)
        {
            MostrarAviso($"La cantidad para '{partidaSinCantidad.ProductoNombre}' debe ser mayor a cero.", true);
            return;
        }

        // A cost of exactly zero passes; only negative costs are rejected.
        var partidaCostoNegativo = Partidas.FirstOrDefault(p => p.CostoUnitario < 0m);
        if (partidaCostoNegativo != null)
        {
            MostrarAviso($"El costo para '{partidaCostoNegativo.ProductoNombre}' no puede ser negativo.", true);
            return;
        }

        // Partidas cuyo costo cambió (las bonificaciones no afectan precios)
        var partidasConCambio = Partidas.Where(p => p.CambioDeCosto && !p.EsBonificacion).ToList();
        // Covers orders where no cost changed, or where only bonus lines changed. Those are
        // registered without opening the modal.
        if (!partidasConCambio.Any())
        {
            await EjecutarRegistroCompraAsync(true);
            return;
        }

        // Runs before the items are built, because every item and tariff copies
        // MetodoCalculoMargenActivo.
        await CargarMetodoCalculoMargenAsync();

        // Clears items from an earlier attempt so a repeated attempt does not duplicate them.
        PartidasAjustePrecios.Clear();
        // Numbers follow the order of partidasConCambio; three changed lines get 1, 2 and 3.
        int numeroItem = 1;
        foreach (var partida in partidasConCambio)
        {
            // The new prices start equal to the suggested prices, with AplicarCambio set to true,
            // so keeping the defaults accepts the suggestions.
            var ajuste = new ItemAjustePrecioCompra
            {
                NumeroItem = numeroItem++,
                ProductoId = partida.ProductoId,
                ProductoNombre = partida.ProductoNombre,
                CodigoBarras = partida.CodigoBarras,
                UnidadBase = partida.UnidadBase,
                MetodoMargen = MetodoCalculoMargenActivo,
                CostoAnterior = partida.CostoBaseAnteriorComparable,
                CostoNuevo = partida.CostoUnitarioAlmacen,
                PrecioVentaActual = partida.PrecioVentaActual,
                PrecioVentaSugerido = partida.PrecioVentaSugerido,
                NuevoPrecioVenta = partida.PrecioVentaSugerido,
                AplicarCambio = true,
                TieneVentaEmpaque = partida.TieneVentaEmpaque,
                EmpaqueNombre = partida.EmpaqueCompra,
                CantidadPorEmpaque = partida.CantidadPorEmpaque,
                CostoEmpaqueAnterior = partida.CostoEmpaqueAnterior,
                CostoEmpaqueNuevo = partida.CostoEmpaqueNuevo,
                PrecioEmpaqueActual = partida.PrecioVentaEmpaqueActual,
                PrecioEmpaqueSugerido = partida.PrecioVentaEmpaqueSugerido,
                NuevoPrecioEmpaque = partida.PrecioVentaEmpaqueSugerido
            };

            // Called once per line, one after another. It passes the new cost, the previous
            // comparable cost and the receiving branch id, or null if no branch is selected.
            var resultadoTarifas = await _servicioCompras.ObtenerTarifasAfectadasPorCostoAsync(
                partida.ProductoId,
                partida.CostoUnitarioAlmacen,
                partida.CostoBaseAnteriorComparable,
                SucursalReceptoraSeleccionada?.SucursalId);

            // On failure or null data, the item is still added, just with no tariffs.
            if (resultadoTarifas.IsExito && resultadoTarifas.Datos != null)
            {
                foreach (var tarifa in resultadoTarifas.Datos)
                {
                    ajuste.TarifasAfectadas.Add(new ItemTarifaAjusteCompra
                    {
                        TarifaId = tarifa.TarifaId,
                        Tipo = tarifa.Tipo,
                        NombreTarifa = tarifa.NombreTarifa,
                        SucursalId = tarifa.SucursalId,
                        CantidadMinima = tarifa.CantidadMinima,
                        MetodoMargen = MetodoCalculoMargenActivo,
                        CostoAnterior = tarifa.CostoAnterior,
                        PrecioActual = tarifa.PrecioActual,
                        NuevoCosto = tarifa.NuevoCosto,
                        MargenActual = tarifa.MargenActual,
                        PrecioSugerido = tarifa.PrecioSugerido,
                        NuevoPrecio = tarifa.NuevoPrecio,
                        NuevoMargen = tarifa.NuevoMargen,
                        QuedaBajoCosto = tarifa.QuedaBajoCosto,
                        AplicarCambio = tarifa.AplicarCambio
                    });
                }

                // Called after all tariffs have been added and before TieneTarifasBajoCosto is
                // read.
                ajuste.NotificarCambiosTarifas();
                if (ajuste.TieneTarifasBajoCosto)
                {
                    // Expands the tariff detail when at least one tariff would end up below cost.
                    ajuste.MostrarTarifasDetalle = true;
                }
            }

            PartidasAjustePrecios.Add(ajuste);
        }

        SucursalesAjuste.Clear();
        var resultadoSucursales = await _servicioCompras.ObtenerSucursalesAjustePrecioAsync();
        if (resultadoSucursales.IsExito && resultadoSucursales.Datos != null)
        {
            foreach (var sucursal in resultadoSucursales.Datos)
            {
                // Only the current branch starts out selected.
                SucursalesAjuste.Add(new ItemSucursalAjusteCompra
                {
                    SucursalId = sucursal.SucursalId,
                    Nombre = sucursal.Nombre,
                    EsSucursalActual = sucursal.EsSucursalActual,
                    Seleccionada = sucursal.EsSucursalActual
                });
            }
        }

        // Raised by name because SucursalesAjuste has just been refilled.
        OnPropertyChanged("TieneMultiplesSucursales");
        // Set last, so the modal only opens once the items and branches are fully loaded.
        MostrarModalAjustePrecios = true;
    }
}
