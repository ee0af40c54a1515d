/*
 * Backs the purchases screen with commands that edit a price-adjustment modal and then register
 * the purchase. The branch and price selection commands only toggle flags on the SucursalesAjuste
 * and PartidasAjustePrecios items bound to that modal. Both registration commands first hide the
 * modal, then rewrite the price-change fields of every cart line in Partidas, and only then call
 * EjecutarRegistroCompraAsync with confirmation turned off. What gets registered therefore depends
 * on those cart fields being written just before the call.
 */
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Interfaz.Servicios;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using Wpf.Ui.Controls;

using MessageBox = Wpf.Ui.Controls.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace GalneRen.Interfaz.ModelosVista.Compras
{
    public partial class ModeloVistaCompras : ModeloVistaBase, IActivableVista
    {
        private readonly IServicioCompras _servicioCompras;
        private readonly IServicioProveedor _servicioProveedor;
        private readonly IServicioCatalogo _servicioCatalogo;
        private readonly IServicioExportacion _servicioExportacion;
        private readonly IServicioMarca _servicioMarca;
        private readonly IServicioEstadoConexion _servicioEstado;
        private readonly IServicioNotificacionCambios _notificador;
        private readonly IAppSesion _appSesion;
        private bool _requiereRecarga;

        /// <summary>
        /// True only with two or more adjustment branches, so a single branch or an empty list
        /// gives false.
        /// </summary>
        public bool TieneMultiplesSucursales => SucursalesAjuste.Count > 1;

        [RelayCommand]
        public void MarcarTodasSucursales()
        {
            foreach (var suc in SucursalesAjuste)
                suc.Seleccionada = true;
        }

        [RelayCommand]
        public void SoloSucursalActual()
        {
            // Leaves selected only the entries flagged as the current branch and unselects every
            // other one.
            foreach (var suc in SucursalesAjuste)
                suc.Seleccionada = suc.EsSucursalActual;
        }

        [RelayCommand]
        public void CerrarModalAjustePrecios()
        {
            MostrarModalAjustePrecios = false;
        }

        [RelayCommand]
        public void MarcarTodosAjustePrecios(object? param)
        {
            // Marking is the default when the parameter is null or of another type; a string is
            // parsed, so "False" unmarks while "abc" still marks.
            bool valor = true;
            if (param is bool paramBool) valor = paramBool;
            else if (param is string paramStr && bool.TryParse(paramStr, out bool boolVal)) valor = boolVal;

            // The product flag, each affected rate and the all-rates flag are set to the same
            // value, so they agree once the command ends.
            foreach (var partida in PartidasAjustePrecios)
            {
                partida.AplicarCambio = valor;
                foreach (var tarifa in partida.TarifasAfectadas)
                {
                    tarifa.AplicarCambio = valor;
                }
                partida.TodasTarifasMarcadas = valor;
            }
        }

        [ObservableProperty]
        private bool _cargandoDetalle;

        private CancellationTokenSource? _ctsFiltroHistorial;
        private bool _datosCargados;
        private CancellationTokenSource? _ctsBusquedaProducto;

        [ObservableProperty]
        private bool _mostrarColumnaNotas;

        [ObservableProperty]
        private int _totalComprasHistorico;

        [ObservableProperty]
        private decimal _totalMontoHistorico;

        [ObservableProperty]
        private decimal _promedioPorCompra;

        [ObservableProperty]
        private bool _mostrarModalCorregirCostos;

        [ObservableProperty]
        private decimal _totalCorregidoCostos;

        [ObservableProperty]
        private bool _mostrarColumnaStock;

        [ObservableProperty]
        private bool _mostrarColumnaCostoAnterior;

        [ObservableProperty]
        private bool _mostrarColumnaVariacion;

        [ObservableProperty]
        private bool _mostrarColumnaBaseFiscal;

        [ObservableProperty]
        private bool _mostrarColumnaIva;

        [ObservableProperty]
        private bool _mostrarColumnaIeps;

        [ObservableProperty]
        private bool _mostrarColumnaPrecioVenta;

        [ObservableProperty]
        private bool _mostrarColumnaMargen;

        [ObservableProperty]
        private bool _mostrarDesgloseFiscalCompra;

        [ObservableProperty]
        private string? _ordenIdBorradorEnEdicion;

        [ObservableProperty]
        private string? _folioBorradorEnEdicion;

        [RelayCommand]
        public async Task RegistrarCompraSinCambiarPreciosAsync()
        {
            MostrarModalAjustePrecios = false;
            // Limpiar todos los campos AplicarNuevoPrecioVenta / Empaque por si acaso
            foreach (var p in Partidas)
            {
                // Every cart line is reset, so price changes chosen in an earlier pass of the
                // modal are not carried into this registration.
                p.AplicarNuevoPrecioVenta = false;
                p.NuevoPrecioVenta = null;
                p.AplicarNuevoPrecioVentaEmpaque = false;
                p.NuevoPrecioVentaEmpaque = null;
                p.TarifasSecundariasAjuste.Clear();
            }
            // Registration sees the cleared fields, so only quantities and costs go through and no
            // sale price or rate changes.
            await EjecutarRegistroCompraAsync(pedirConfirmacion: false);
        }

        [RelayCommand]
        public async Task ConfirmarYRegistrarCompraConPreciosAsync()
        {
            MostrarModalAjustePrecios = false;
            // Pasar seleccionados de PartidasAjustePrecios a Partidas (carrito)
            foreach (var p in Partidas)
            {
                // Cart lines are matched to adjustment rows by product id; if two rows share an
                // id, the first one wins, and lines with no row fall to the reset branch below.
                var match = PartidasAjustePrecios.FirstOrDefault(a => a.ProductoId == p.ProductoId);
                // For a matched line, the secondary rates are rebuilt as new DTOs from rows that
                // are checked and have a positive price. Rates priced 30, empty and 0, all
                // checked, yield one DTO of 30. An unchecked product yields an empty list.
                if (match != null)
                {
                    // The sale price is applied only for a checked row with a price above zero. A
                    // checked row with 0 keeps the current price and nulls NuevoPrecioVenta on the
                    // cart line.
                    if (match.AplicarCambio && match.NuevoPrecioVenta > 0)
                    {
                        p.AplicarNuevoPrecioVenta = true;
                        p.NuevoPrecioVenta = match.NuevoPrecioVenta;
                    }
                    else
                    {
                        p.AplicarNuevoPrecioVenta = false;
                        p.NuevoPrecioVenta = null;
                    }

                    // The package price needs the row checked, package sales enabled and a
                    // positive value. For example, checked with 25 applies 25, while a checked row
                    // with no value applies nothing.
                    if (match.AplicarCambio && match.TieneVentaEmpaque && match.NuevoPrecioEmpaque.HasValue && match.NuevoPrecioEmpaque.Value > 0)
                    {
                        p.AplicarNuevoPrecioVentaEmpaque = true;
                        p.NuevoPrecioVentaEmpaque = match.NuevoPrecioEmpaque.Value;
                    }
                    else
                    {
                        p.AplicarNuevoPrecioVentaEmpaque = false;
                        p.NuevoPrecioVentaEmpaque = null;
                    }

                    // Sincronizar Tarifas Secundarias
                    p.TarifasSecundariasAjuste = match.AplicarCambio
                        ? match.TarifasAfectadas
                            .Where(t => t.AplicarCambio && t.NuevoPrecio.HasValue && t.NuevoPrecio.Value > 0)
                            .Select(t => new DtoTarifaAjusteCompra
                            {
                                TarifaId = t.TarifaId,
                                Tipo = t.Tipo,
                                NombreTarifa = t.NombreTarifa,
                                SucursalId = t.SucursalId,
                                NuevoPrecio = t.NuevoPrecio!.Value,
                                AplicarCambio = t.AplicarCambio
                            }).ToList()
                        : new List<DtoTarifaAjusteCompra>();
                }
                else
                {
                    // With no adjustment row for this product, every price change is cleared, the
                    // same way as in the no-change command.
                    p.AplicarNuevoPrecioVenta = false;
                    p.NuevoPrecioVenta = null;
                    p.AplicarNuevoPrecioVentaEmpaque = false;
                    p.NuevoPrecioVentaEmpaque = null;
                    p.TarifasSecundariasAjuste.Clear();
                }
            }
            // Registration runs on the cart fields written above, without a second confirmation
            // prompt.
            await EjecutarRegistroCompraAsync(pedirConfirmacion: false);
        }
    }
}
