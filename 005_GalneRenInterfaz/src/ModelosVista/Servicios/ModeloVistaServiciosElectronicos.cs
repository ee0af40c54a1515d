/*
 * Backs the electronic-services screen, covering phone top-ups, bill payments and digital PINs. It
 * loads and saves the provider configuration, shows the provider balance, and keeps the product
 * catalog and the transaction history. The catalog and history are fetched once into private
 * master lists and re-filtered locally whenever a filter property changes. A separate modal
 * reports bank deposits so the provider releases balance; it loads bank accounts and deposit
 * history each time it opens. Loading happens on the first activation and is not repeated after a
 * full successful load.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Utilidades;
using GalneRen.Interfaz.ModelosVista.Comun;
using Serilog;
using System.Text.Json;

namespace GalneRen.Interfaz.ModelosVista.Servicios
{
    public partial class ModeloVistaServiciosElectronicos : ModeloVistaBase, IActivableVista
    {
        /// <summary>
        /// Injected collaborators. Services, balance, catalog, history and deposits all go through
        /// _servicioServicios; printing goes through _servicioImpresion. Business and branch data
        /// for receipts come from _repositorioNegocio, and _sesion supplies NegocioId and
        /// SucursalId.
        /// </summary>
        private readonly IServicioServiciosElectronicos _servicioServicios;
        private readonly IServicioImpresion _servicioImpresion;
        private readonly IRepositorioNegocio _repositorioNegocio;
        private readonly IAppSesion _sesion;

        /// <summary>
        /// Set only at the end of a fully successful InicializarAsync. If any step throws, it stays
        /// false, so the next activation retries the whole load.
        /// </summary>
        private bool _datosCargados = false;

        [ObservableProperty]
        private decimal _saldoActual = 0m;

        [ObservableProperty]
        private bool _cargandoSaldo = false;

        [ObservableProperty]
        private bool _cargando = false;

        /// <summary>
        /// Must equal one of the ProveedoresDisponibles strings exactly or the selector shows no
        /// item. Loading sets it to one of those two labels, and saving maps it back by a substring
        /// test.
        /// </summary>
        [ObservableProperty]
        private string _proveedorSeleccionado = "Simulador de Pruebas";

        public List<string> ProveedoresDisponibles { get; } = new()
        {
            "Simulador de Pruebas",
            "TaeCel 2.0 (México)"
        };

        /// <summary>
        /// Serialized as the "Usuario" JSON property on save and read back from that same property
        /// in ExtraerCredenciales.
        /// </summary>
        [ObservableProperty]
        private string _keyTaeCel = string.Empty;

        [ObservableProperty]
        private string _nipTaeCel = string.Empty;

        [ObservableProperty]
        private bool _modoPruebas = true;

        /// <summary>
        /// Commission and alert amounts are held in pesos here. They become centavos only when
        /// GuardarConfiguracionAsync builds the entity.
        /// </summary>
        [ObservableProperty]
        private decimal _comisionRecarga;

        [ObservableProperty]
        private decimal _topeComisionRecarga;

        [ObservableProperty]
        private decimal _comisionServicio = 12.00m;

        [ObservableProperty]
        private decimal _comisionPines;

        [ObservableProperty]
        private decimal _alertaSaldoMinimo = 500.00m;

        [ObservableProperty]
        private bool _exigirPinCajero = false;

        /// <summary>
        /// Bound view of the catalog. FiltrarCatalogo clears and refills it from _catalogoOriginal,
        /// so items added here directly are lost on the next filter change.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<ServicioCatalogoProducto> _catalogoProductos = new();

        [ObservableProperty]
        private ObservableCollection<ServicioTransaccion> _historialTransacciones = new();

        [ObservableProperty]
        private string _filtroReferencia = string.Empty;

        /// <summary>
        /// Both totals come from FiltrarHistorial and cover only the successful transactions in the
        /// current filtered view, not the full loaded history.
        /// </summary>
        [ObservableProperty]
        private decimal _totalRecaudadoHistorial = 0m;

        [ObservableProperty]
        private decimal _totalComisionesHistorial = 0m;

        // Propiedades para Liberación de Saldo por Transferencia/Depósito
        [ObservableProperty]
        private bool _mostrarModalLiberacion = false;

        /// <summary>
        /// Index of the sub-tab inside the deposit modal. Each opening of the modal resets it to 0.
        /// </summary>
        [ObservableProperty]
        private int _subpestanaLiberacion = 0;

        [ObservableProperty]
        private ObservableCollection<DtoCuentaBancariaProveedor> _cuentasBancarias = new();

        [ObservableProperty]
        private ObservableCollection<ServicioDeposito> _historialDepositos = new();

        /// <summary>
        /// Starting value before any account data arrives. CargarCuentasBancariasAsync replaces it
        /// with the first loaded bank when this name is not among the banks returned.
        /// </summary>
        [ObservableProperty]
        private string _bancoSeleccionado = "BBVA Bancomer";

        /// <summary>
        /// Seed list shown until bank accounts load. A successful account load replaces it entirely
        /// with the distinct bank names of those accounts.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<string> _bancosDisponibles = new()
        {
            "BBVA Bancomer",
            "Citibanamex",
            "Banco Azteca",
            "Santander",
            "STP / SPEI Directo"
        };

        [ObservableProperty]
        private string _tipoPagoSeleccionado = "Transferencia SPEI";

        public List<string> TiposPagoDisponibles { get; } = new()
        {
            "Transferencia SPEI",
            "Practicaja / Cajero Inteligente",
            "Ventanilla Bancaria",
            "Tienda de Conveniencia (OXXO)"
        };

        [ObservableProperty]
        private string _folioAutorizacion = string.Empty;

        /// <summary>
        /// EnviarReporteLiberacionAsync rejects values of zero or below before calling the service.
        /// </summary>
        [ObservableProperty]
        private decimal _montoDeposito = 500.00m;

        /// <summary>
        /// Captured once when the view model is built. Opening the modal does not refresh it, so it
        /// keeps that time unless the user edits it.
        /// </summary>
        [ObservableProperty]
        private DateTime _fechaHoraDeposito = DateTime.Now;

        [ObservableProperty]
        private string _notasDeposito = string.Empty;

        [ObservableProperty]
        private bool _procesandoLiberacion = false;

        [ObservableProperty]
        private string _mensajeEstadoLiberacion = string.Empty;

        /// <summary>
        /// Shown and hidden together with MensajeEstadoLiberacion. Each path in
        /// EnviarReporteLiberacionAsync sets both, plus EsExitoLiberacion to choose the success or
        /// error style.
        /// </summary>
        [ObservableProperty]
        private bool _tieneMensajeEstadoLiberacion = false;

        [ObservableProperty]
        private bool _esExitoLiberacion = false;

        [ObservableProperty]
        private int _indicePestana = 0;

        [ObservableProperty]
        private int _filtroTipoServicio = 0; // 0: Todos, 1: Telefonía, 2: Internet TV, 3: Otros

        [ObservableProperty]
        private string _busquedaCatalogo = string.Empty;

        [ObservableProperty]
        private ObservableCollection<string> _operadoresDisponibles = new();

        /// <summary>
        /// Sentinel value meaning "no operator filter". The same literal is inserted first by
        /// CargarCatalogoAsync and skipped by FiltrarCatalogo, so the three must stay identical.
        /// </summary>
        [ObservableProperty]
        private string _operadorSeleccionado = "Todas las compañías";

        [ObservableProperty]
        private int _filtroEstadoCatalogo = 0; // 0: Todos, 1: Activos, 2: Inactivos

        [ObservableProperty]
        private int _filtroEstadoHistorial = 0; // 0: Todos, 1: Exitosos, 2: Fallidos

        [ObservableProperty]
        private int _filtroTipoHistorial = 0; // 0: Todos, 1: Recarga, 2: Servicio, 3: Pin

        /// <summary>
        /// Master copies of the last successful loads. The filters only narrow these lists; the
        /// services are queried again only by the load commands.
        /// </summary>
        private readonly List<ServicioCatalogoProducto> _catalogoOriginal = new();
        private readonly List<ServicioTransaccion> _historialOriginal = new();

        public ModeloVistaServiciosElectronicos(
            IServicioServiciosElectronicos servicioServicios,
            IServicioImpresion servicioImpresion,
            IRepositorioNegocio repositorioNegocio,
            IAppSesion sesion)
        {
            _servicioServicios = servicioServicios;
            _servicioImpresion = servicioImpresion;
            _repositorioNegocio = repositorioNegocio;
            _sesion = sesion;
        }

        /// <summary>
        /// Generated change hooks: every filter property re-runs its local filter at once.
        /// Reference text filters the loaded rows (at most 150) without a new service query;
        /// ConsultarHistorialAsync is what sends the reference to the server.
        /// </summary>
        partial void OnFiltroReferenciaChanged(string value)
        {
            FiltrarHistorial();
        }

        partial void OnBusquedaCatalogoChanged(string value)
        {
            FiltrarCatalogo();
        }

        partial void OnFiltroTipoServicioChanged(int value)
        {
            FiltrarCatalogo();
        }

        partial void OnOperadorSeleccionadoChanged(string value)
        {
            FiltrarCatalogo();
        }

        partial void OnFiltroEstadoCatalogoChanged(int value)
        {
            FiltrarCatalogo();
        }

        partial void OnFiltroEstadoHistorialChanged(int value)
        {
            FiltrarHistorial();
        }

        partial void OnFiltroTipoHistorialChanged(int value)
        {
            FiltrarHistorial();
        }

        /// <summary>
        /// Command parameters arrive as strings, so non-numeric input is ignored. Setting the same
        /// number again raises no change, so no re-filter happens.
        /// </summary>
        [RelayCommand]
        public void SeleccionarCategoriaServicio(string tipo)
        {
            if (int.TryParse(tipo, out int parsedTipo))
            {
                FiltroTipoServicio = parsedTipo;
            }
        }

        [RelayCommand]
        public void CambiarPestana(string indice)
        {
            if (int.TryParse(indice, out int parsedIndice))
            {
                IndicePestana = parsedIndice;
            }
        }

        /// <summary>
        /// Called when the view is shown. Once a full load has succeeded, later activations reuse
        /// the data already in memory.
        /// </summary>
        public async Task OnActivarAsync()
        {
            if (_datosCargados)
                return;

            await InicializarAsync();
        }

        /// <summary>
        /// Loads the configuration, then the catalog, history and balance, in that order. If the
        /// configuration call fails without throwing, the fields keep their defaults and loading
        /// still continues. Any exception stops the sequence and leaves _datosCargados false.
        /// </summary>
        public async Task InicializarAsync()
        {
            Cargando = true;
            try
            {
                var configResult = await _servicioServicios.ObtenerConfiguracionAsync();
                if (configResult.EsExitoso && configResult.Datos != null)
                {
                    var c = configResult.Datos;
                    // Any provider other than Taecel shows as the simulator. Both labels must
                    // match the strings in ProveedoresDisponibles exactly, or the selector will
                    // show no item.
                    ProveedorSeleccionado = c.Proveedor == ProveedorServiciosElectronicos.Taecel ? "TaeCel 2.0 (México)" : "Simulador de Pruebas";
                    // The loaded configuration exposes amounts in pesos (the …Pesos members),
                    // matching the decimal properties bound to the form.
                    ModoPruebas = c.ModoPruebas;
                    ComisionRecarga = c.ComisionRecargaPesos;
                    TopeComisionRecarga = c.TopeMontoComisionRecargaPesos;
                    ComisionServicio = c.ComisionServicioPesos;
                    ComisionPines = c.ComisionPinesPesos;
                    AlertaSaldoMinimo = c.AlertaSaldoMinPesos;
                    ExigirPinCajero = c.ExigirPinCajero;

                    // Fills KeyTaeCel and NipTaeCel from the stored JSON. Empty or malformed
                    // credentials leave the fields as described in ExtraerCredenciales.
                    ExtraerCredenciales(c.CredencialesJson);
                }

                // ConsultarHistorialAsync and ConsultarSaldoAsync catch their own exceptions. An
                // exception reaching this try therefore comes from the configuration call or
                // CargarCatalogoAsync.
                await CargarCatalogoAsync();
                await ConsultarHistorialAsync();
                await ConsultarSaldoAsync();

                _datosCargados = true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error al inicializar modulo de servicios electronicos.");
                MostrarError("Error al cargar configuración de servicios.");
            }
            finally
            {
                Cargando = false;
            }
        }

        /// <summary>
        /// Uses its own CargandoSaldo flag, so the balance indicator runs independently of
        /// Cargando. A failed query shows a warning and keeps the previous SaldoActual.
        /// </summary>
        [RelayCommand]
        public async Task ConsultarSaldoAsync()
        {
            CargandoSaldo = true;
            try
            {
                var resultado = await _servicioServicios.ConsultarSaldoAsync();
                if (resultado.EsExitoso)
                {
                    SaldoActual = resultado.Datos;
                }
                else
                {
                    MostrarAdvertencia(resultado.Mensaje ?? "No se pudo consultar el saldo.");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error al consultar saldo.");
                MostrarError("Error al consultar saldo.");
            }
            finally
            {
                CargandoSaldo = false;
            }
        }

        /// <summary>
        /// Builds a full configuration entity for the session's business and branch from the form.
        /// Each pesos amount goes through ManejadorMonedaGalneRen.APrecioCentavos into the entity's
        /// centavos fields. The country code is fixed to "MX", and the modification time is stamped
        /// in UTC.
        /// </summary>
        [RelayCommand]
        public async Task GuardarConfiguracionAsync()
        {
            Cargando = true;
            try
            {
                // Credentials are stored as a JSON object with "Usuario" and "Nip" properties, the names the Taecel adapter reads.
                // ExtraerCredenciales reads those same property names, so renaming one side breaks
                // loading.
                var credencial = new { Usuario = KeyTaeCel.Trim(), Nip = NipTaeCel.Trim() };
                // Both values are trimmed before serializing, so surrounding spaces typed in the
                // form are never stored.
                var jsonCred = JsonSerializer.Serialize(credencial);

                // The provider is picked by a case-insensitive "TaeCel" substring of the label, so
                // any label containing that word saves as Taecel and every other label saves as
                // the simulator.
                var entidad = new ConfiguracionServiciosElectronicos
                {
                    NegocioId = _sesion.NegocioId,
                    SucursalId = _sesion.SucursalId,
                    Proveedor = ProveedorSeleccionado.Contains("TaeCel", StringComparison.OrdinalIgnoreCase) ? ProveedorServiciosElectronicos.Taecel : ProveedorServiciosElectronicos.Simulador,
                    ModoPruebas = ModoPruebas,
                    PaisCodigoIso = "MX",
                    CredencialesJson = jsonCred,
                    ComisionRecargaCentavos = ManejadorMonedaGalneRen.APrecioCentavos(ComisionRecarga),
                    TopeMontoComisionRecargaCentavos = ManejadorMonedaGalneRen.APrecioCentavos(TopeComisionRecarga),
                    ComisionServicioCentavos = ManejadorMonedaGalneRen.APrecioCentavos(ComisionServicio),
                    ComisionPinesCentavos = ManejadorMonedaGalneRen.APrecioCentavos(ComisionPines),
                    AlertaSaldoMinCentavos = ManejadorMonedaGalneRen.APrecioCentavos(AlertaSaldoMinimo),
                    ExigirPinCajero = ExigirPinCajero,
                    ModificadoEn = DateTime.UtcNow
                };

                // On success the balance is queried again; on failure the shown balance and the
                // form stay as they are.
                var resultado = await _servicioServicios.GuardarConfiguracionAsync(entidad);
                if (resultado.EsExitoso)
                {
                    MostrarExito("Configuración de servicios guardada exitosamente.");
                    await ConsultarSaldoAsync();
                }
                else
                {
                    MostrarAdvertencia(resultado.Mensaje ?? "No se pudo guardar la configuración.");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error al guardar configuracion de servicios.");
                MostrarError("Error al guardar la configuración: " + ex.Message);
            }
            finally
            {
                Cargando = false;
            }
        }

        /// <summary>
        /// Asks the provider service to refresh the catalog. On success, the count in Datos goes
        /// into the message and the local catalog is reloaded; otherwise the current catalog stays.
        /// </summary>
        [RelayCommand]
        public async Task SincronizarCatalogoAsync()
        {
            Cargando = true;
            try
            {
                var resultado = await _servicioServicios.SincronizarCatalogoAsync();
                if (resultado.EsExitoso)
                {
                    MostrarExito($"Sincronización exitosa: {resultado.Datos} productos actualizados.");
                    await CargarCatalogoAsync();
                }
                else
                {
                    MostrarAdvertencia(resultado.Mensaje ?? "No se recibieron productos del proveedor.");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error al sincronizar catalogo de servicios.");
                MostrarError("Error al sincronizar catálogo.");
            }
            finally
            {
                Cargando = false;
            }
        }

        /// <summary>
        /// Queries at most 150 transactions for the session branch, sending the trimmed reference
        /// or null when it is blank. The local master list is replaced only on success, so a failed
        /// call keeps the previous history on screen.
        /// </summary>
        [RelayCommand]
        public async Task ConsultarHistorialAsync()
        {
            Cargando = true;
            try
            {
                var filtro = new FiltroHistorialServicios
                {
                    SucursalId = _sesion.SucursalId,
                    Referencia = string.IsNullOrWhiteSpace(FiltroReferencia) ? null : FiltroReferencia.Trim(),
                    Limite = 150
                };

                var resultado = await _servicioServicios.ObtenerHistorialAsync(filtro);
                if (resultado.EsExitoso && resultado.Datos != null)
                {
                    // Clears before adding, so the master list holds exactly the latest result
                    // rather than an accumulation.
                    _historialOriginal.Clear();
                    _historialOriginal.AddRange(resultado.Datos);
                    FiltrarHistorial();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error al consultar historial de servicios.");
                MostrarError("Error al cargar historial de transacciones.");
            }
            finally
            {
                Cargando = false;
            }
        }

        /// <summary>
        /// Rebuilds the visible history from _historialOriginal by applying the status, type and
        /// reference filters in sequence, then recomputes the totals. Example: with status 2 and
        /// type 1, only top-ups whose state is not Exitosa remain.
        /// </summary>
        private void FiltrarHistorial()
        {
            HistorialTransacciones.Clear();
            var filtrados = _historialOriginal.AsEnumerable();

            // Filtro de estado exitoso/fallido
            if (FiltroEstadoHistorial == 1) // Exitosos
            {
                filtrados = filtrados.Where(t => t.Estado == EstadoTransaccionServicio.Exitosa);
            }
            else if (FiltroEstadoHistorial == 2) // Fallidos
            {
                // Every state other than Exitosa counts as failed for this filter.
                filtrados = filtrados.Where(t => t.Estado != EstadoTransaccionServicio.Exitosa);
            }

            // Filtro por tipo de servicio
            if (FiltroTipoHistorial == 1) // Recarga
            {
                filtrados = filtrados.Where(t => t.TipoServicio == TipoServicioElectronico.RecargaMovil);
            }
            else if (FiltroTipoHistorial == 2) // Servicio
            {
                filtrados = filtrados.Where(t => t.TipoServicio == TipoServicioElectronico.PagoServicio);
            }
            else if (FiltroTipoHistorial == 3) // Pin
            {
                filtrados = filtrados.Where(t => t.TipoServicio == TipoServicioElectronico.PinDigital);
            }

            // The reference is matched as a case-insensitive substring of the destination
            // reference, internal folio, operator or product description. Empty fields are skipped
            // rather than compared.
            string? busqueda = FiltroReferencia?.Trim();
            if (!string.IsNullOrWhiteSpace(busqueda))
            {
                filtrados = filtrados.Where(t =>
                    (!string.IsNullOrEmpty(t.ReferenciaDestino) && t.ReferenciaDestino.Contains(busqueda, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(t.FolioInterno) && t.FolioInterno.Contains(busqueda, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(t.Operador) && t.Operador.Contains(busqueda, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(t.DescripcionProducto) && t.DescripcionProducto.Contains(busqueda, StringComparison.OrdinalIgnoreCase)));
            }

            // Successful rows add to both totals, while failed rows stay listed but add nothing.
            // Example: a visible Exitosa row charging 110 with commission 10 and a failed row of
            // 200 give totals of 110 and 10.
            decimal recaudado = 0m;
            decimal comisiones = 0m;

            foreach (var t in filtrados)
            {
                HistorialTransacciones.Add(t);
                if (t.Estado == EstadoTransaccionServicio.Exitosa)
                {
                    recaudado += t.TotalCobradoPesos;
                    comisiones += t.ComisionTiendaPesos;
                }
            }

            TotalRecaudadoHistorial = recaudado;
            TotalComisionesHistorial = comisiones;
        }

        /// <summary>
        /// Reprints a receipt for one transaction. The session branch is taken from the active
        /// branches and falls back to the main branch. If the business or both branch lookups come
        /// back null, nothing prints and no message appears.
        /// </summary>
        [RelayCommand]
        public async Task ReimprimirComprobanteAsync(ServicioTransaccion transaccion)
        {
            try
            {
                var negocio = await _repositorioNegocio.ObtenerNegocioAsync(_sesion.NegocioId);
                var sucursales = await _repositorioNegocio.ListarSucursalesAsync(_sesion.NegocioId, incluirInactivas: false);
                var sucursal = sucursales.FirstOrDefault(s => s.SucursalId == _sesion.SucursalId)
                               ?? await _repositorioNegocio.ObtenerSucursalPrincipalAsync(_sesion.NegocioId);

                if (negocio != null && sucursal != null)
                {
                    var resultado = await _servicioImpresion.ImprimirComprobanteServicioAsync(transaccion, negocio, sucursal);
                    if (resultado.EsExitoso)
                    {
                        MostrarExito("Comprobante enviado a la impresora.");
                    }
                    else
                    {
                        MostrarAdvertencia(resultado.Mensaje ?? "No se pudo imprimir el comprobante.");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error al reimprimir comprobante de servicio.");
                MostrarError("Error al imprimir.");
            }
        }

        /// <summary>
        /// Toggles a product's sale availability. The local Activo flag changes only after the
        /// service reports success. The visible catalog is not re-filtered here, so under the
        /// Activos or Inactivos filter the product stays listed until the next filter change.
        /// </summary>
        [RelayCommand]
        public async Task CambiarEstadoProductoAsync(ServicioCatalogoProducto? producto)
        {
            if (producto == null) return;
            try
            {
                bool nuevoEstado = !producto.Activo;
                var resultado = await _servicioServicios.CambiarEstadoProductoAsync(producto.ProductoId, nuevoEstado);
                if (resultado.EsExitoso)
                {
                    producto.Activo = nuevoEstado;
                    if (nuevoEstado)
                        MostrarExito(producto.NombreMostrar + " activado para venta.");
                    else
                        MostrarInfo(producto.NombreMostrar + " desactivado para venta.");
                }
                else
                {
                    MostrarAdvertencia(resultado.Mensaje ?? "No se pudo actualizar el estado del servicio.");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error al cambiar estado de producto {ProductoId}", producto.ProductoId);
                MostrarError("Error al actualizar estado del producto.");
            }
        }

        /// <summary>
        /// Has no try of its own; exceptions reach the catching caller. On success it replaces the
        /// master catalog and rebuilds the operator list as the sentinel followed by distinct
        /// names, ignoring case and sorted. It then re-applies the current filters.
        /// </summary>
        private async Task CargarCatalogoAsync()
        {
            var resultado = await _servicioServicios.ObtenerCatalogoAsync();
            if (resultado.EsExitoso && resultado.Datos != null)
            {
                _catalogoOriginal.Clear();
                _catalogoOriginal.AddRange(resultado.Datos);

                OperadoresDisponibles.Clear();
                OperadoresDisponibles.Add("Todas las compañías");
                var operadores = _catalogoOriginal
                    .Where(p => !string.IsNullOrWhiteSpace(p.Operador))
                    .Select(p => p.Operador!)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(o => o);
                foreach (var op in operadores)
                {
                    OperadoresDisponibles.Add(op);
                }

                FiltrarCatalogo();
            }
        }

        /// <summary>
        /// Narrows _catalogoOriginal by text, service type, operator and active state, in that
        /// order, then refills the bound collection. Example: typing "tel" with type 1 and Activos
        /// keeps active top-ups whose name, operator or SKU contains "tel" in any case.
        /// </summary>
        private void FiltrarCatalogo()
        {
            CatalogoProductos.Clear();
            string? filtro = BusquedaCatalogo?.Trim();
            var filtrados = _catalogoOriginal.AsEnumerable();

            // Filtro de búsqueda por texto
            if (!string.IsNullOrWhiteSpace(filtro))
            {
                filtrados = filtrados.Where(p =>
                    (p.NombreMostrar != null && p.NombreMostrar.Contains(filtro, StringComparison.OrdinalIgnoreCase)) ||
                    (p.Operador != null && p.Operador.Contains(filtro, StringComparison.OrdinalIgnoreCase)) ||
                    (p.SkuProveedor != null && p.SkuProveedor.Contains(filtro, StringComparison.OrdinalIgnoreCase)));
            }

            // Filtro por tipo de servicio
            if (FiltroTipoServicio == 1) // Telefonía
            {
                filtrados = filtrados.Where(p => p.TipoServicio == TipoServicioElectronico.RecargaMovil);
            }
            else if (FiltroTipoServicio == 2) // Internet TV
            {
                filtrados = filtrados.Where(p => p.TipoServicio == TipoServicioElectronico.PagoServicio);
            }
            else if (FiltroTipoServicio == 3) // Otros
            {
                filtrados = filtrados.Where(p => p.TipoServicio == TipoServicioElectronico.PinDigital);
            }

            // Filtro por operador específico
            if (!string.IsNullOrWhiteSpace(OperadorSeleccionado) && OperadorSeleccionado != "Todas las compañías")
            {
                // Operator equality ignores case, matching the case-insensitive Distinct used to
                // build the operator list.
                filtrados = filtrados.Where(p => string.Equals(p.Operador, OperadorSeleccionado, StringComparison.OrdinalIgnoreCase));
            }

            // Filtro por estado activo/inactivo
            if (FiltroEstadoCatalogo == 1) // Activos
            {
                filtrados = filtrados.Where(p => p.Activo);
            }
            else if (FiltroEstadoCatalogo == 2) // Inactivos
            {
                filtrados = filtrados.Where(p => !p.Activo);
            }

            foreach (var p in filtrados)
            {
                CatalogoProductos.Add(p);
            }
        }

        /// <summary>
        /// Reads "Usuario" and "Nip" from the stored JSON. A blank string or "{}" returns early and
        /// leaves both fields unchanged. A missing property yields an empty string. Unparseable
        /// JSON, a non-object root or a non-string value throws inside the try, and both fields are
        /// blanked.
        /// </summary>
        private void ExtraerCredenciales(string json)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(json) || json == "{}") return;
                using var doc = JsonDocument.Parse(json);
                KeyTaeCel = doc.RootElement.TryGetProperty("Usuario", out var key) ? key.GetString() ?? "" : "";
                NipTaeCel = doc.RootElement.TryGetProperty("Nip", out var nip) ? nip.GetString() ?? "" : "";
            }
            catch
            {
                KeyTaeCel = string.Empty;
                NipTaeCel = string.Empty;
            }
        }

        /// <summary>
        /// Opens the deposit modal on its first sub-tab and clears the previous status message.
        /// Form fields such as amount and folio are kept. It then loads accounts before deposit
        /// history.
        /// </summary>
        [RelayCommand]
        public async Task AbrirModalLiberacionAsync()
        {
            MostrarModalLiberacion = true;
            SubpestanaLiberacion = 0;
            MensajeEstadoLiberacion = string.Empty;
            TieneMensajeEstadoLiberacion = false;

            await CargarCuentasBancariasAsync();
            await CargarHistorialDepositosAsync();
        }

        [RelayCommand]
        public void CerrarModalLiberacion()
        {
            MostrarModalLiberacion = false;
        }

        /// <summary>
        /// Same string-to-int handling as the other tab commands; non-numeric input leaves the
        /// sub-tab unchanged.
        /// </summary>
        [RelayCommand]
        public void CambiarSubpestanaLiberacion(string sub)
        {
            if (int.TryParse(sub, out int parsedSub))
            {
                SubpestanaLiberacion = parsedSub;
            }
        }

        /// <summary>
        /// The account list is cleared before the result is checked, so a failed call shows no
        /// accounts. Only a successful load replaces BancosDisponibles. Example: accounts at
        /// Santander, Santander and Banco Azteca give [Santander, Banco Azteca], and a selected
        /// "BBVA Bancomer" switches to Santander.
        /// </summary>
        [RelayCommand]
        public async Task CargarCuentasBancariasAsync()
        {
            var resultado = await _servicioServicios.ObtenerCuentasBancariasAsync();
            CuentasBancarias.Clear();
            if (resultado.EsExitoso && resultado.Datos != null)
            {
                foreach (var c in resultado.Datos)
                {
                    CuentasBancarias.Add(c);
                }
                
                BancosDisponibles.Clear();
                var bancosUnicos = resultado.Datos.Select(c => c.Banco).Distinct().ToList();
                foreach (var b in bancosUnicos)
                {
                    BancosDisponibles.Add(b);
                }
                
                if (!BancosDisponibles.Contains(BancoSeleccionado))
                {
                    // The literal fallback applies only when the loaded account list is empty,
                    // leaving BancosDisponibles empty.
                    BancoSeleccionado = BancosDisponibles.FirstOrDefault() ?? "BBVA Bancomer";
                }
            }
        }

        /// <summary>
        /// Copies the trimmed text to the WPF clipboard. Blank input does nothing, and a clipboard
        /// failure is only logged, with no message shown to the user.
        /// </summary>
        [RelayCommand]
        public void CopiarClabeCuenta(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto)) return;

            try
            {
                System.Windows.Clipboard.SetText(texto.Trim());
                MostrarExito("CLABE copiada al portapapeles: " + texto.Trim());
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "No se pudo copiar al portapapeles.");
            }
        }

        /// <summary>
        /// Requests the latest 50 deposits. The list is cleared first, so a failed call leaves it
        /// empty rather than stale.
        /// </summary>
        [RelayCommand]
        public async Task CargarHistorialDepositosAsync()
        {
            var resultado = await _servicioServicios.ObtenerHistorialDepositosAsync(50);
            HistorialDepositos.Clear();
            if (resultado.EsExitoso && resultado.Datos != null)
            {
                foreach (var d in resultado.Datos)
                {
                    HistorialDepositos.Add(d);
                }
            }
        }

        /// <summary>
        /// Checks the amount before the folio and reports only the first problem, without calling
        /// the service. The status message goes to the modal's own fields instead of the general
        /// notifications. On success only the folio and notes are cleared; bank, payment type,
        /// amount and date stay for the next report.
        /// </summary>
        [RelayCommand]
        public async Task EnviarReporteLiberacionAsync()
        {
            if (MontoDeposito <= 0)
            {
                MensajeEstadoLiberacion = "El monto a reportar debe ser mayor a cero.";
                TieneMensajeEstadoLiberacion = true;
                EsExitoLiberacion = false;
                return;
            }

            if (string.IsNullOrWhiteSpace(FolioAutorizacion))
            {
                MensajeEstadoLiberacion = "Capture el folio de autorización o movimiento bancario.";
                TieneMensajeEstadoLiberacion = true;
                EsExitoLiberacion = false;
                return;
            }

            ProcesandoLiberacion = true;
            MensajeEstadoLiberacion = string.Empty;
            TieneMensajeEstadoLiberacion = false;

            try
            {
                var solicitud = new DtoSolicitudLiberacionSaldo
                {
                    Banco = BancoSeleccionado,
                    TipoPago = TipoPagoSeleccionado,
                    FolioAutorizacion = FolioAutorizacion.Trim(),
                    MontoPesos = MontoDeposito,
                    FechaHoraDeposito = FechaHoraDeposito,
                    Notas = NotasDeposito?.Trim()
                };

                var resultado = await _servicioServicios.ReportarLiberacionSaldoAsync(solicitud);
                if (resultado.EsExitoso)
                {
                    EsExitoLiberacion = true;
                    // The service's own reply message is preferred, and the fixed text is used
                    // only when the reply or its message is null.
                    MensajeEstadoLiberacion = resultado.Datos?.Mensaje ?? "Reporte de depósito enviado exitosamente.";
                    TieneMensajeEstadoLiberacion = true;
                    
                    // Limpiar campos de depósito
                    FolioAutorizacion = string.Empty;
                    NotasDeposito = string.Empty;
                    
                    // Recargar el historial
                    await CargarHistorialDepositosAsync();
                    // Deposit history reloads before the balance, so the new report is listed even
                    // if the balance query fails.
                    await ConsultarSaldoAsync();
                }
                else
                {
                    EsExitoLiberacion = false;
                    MensajeEstadoLiberacion = resultado.Mensaje ?? "No fue posible registrar el reporte.";
                    TieneMensajeEstadoLiberacion = true;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error al enviar reporte de liberación de saldo.");
                EsExitoLiberacion = false;
                MensajeEstadoLiberacion = "Ocurrió un error al enviar el reporte de depósito.";
                TieneMensajeEstadoLiberacion = true;
            }
            finally
            {
                ProcesandoLiberacion = false;
            }
        }
    }
}
