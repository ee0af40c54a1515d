/*
 * Drives the screen where a cashier looks up a container deposit voucher by folio, returns its
 * deposit in cash, browses the voucher history and edits the container policies. A lookup fills
 * ValeConsultado and PuedeDevolver, and the return command requires both; a successful return
 * opens the cash drawer and prints a receipt in background tasks, updates the matching history row
 * in place and notifies other modules. The history is kept in Vales, and loads, row updates and
 * filter changes rebuild ValesFiltrados and its counters through AplicarFiltrosVales. A third tab
 * loads and saves the vigency days and two automatic/manual switch pairs, whose change handlers
 * keep each pair mutually exclusive. Lookup, return and settings results go through MostrarAlerta,
 * while grid actions report through modal dialogs.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Utilidades;
using Serilog;

namespace GalneRen.Interfaz.ModelosVista.Cobro;

/// <summary>
/// Modelo de vista para la consulta y devolución (cortesía) de vales de envases.
/// Al devolver, entrega el depósito en efectivo de forma automática y no genera ingreso.
/// </summary>
public partial class ModeloVistaDevolucionEnvase : ModeloVistaBase
{
    /// <summary>
    /// The only required service; every lookup, return, listing, sale and policy call goes through
    /// it.
    /// </summary>
    private readonly IServicioEnvases _servicioEnvases;
    /// <summary>
    /// The optional services below may be null; each feature that uses one is skipped when it is
    /// missing, for example no open-shift check without the cash service and no drawer or receipt
    /// without theirs.
    /// </summary>
    private readonly IServicioCaja? _servicioCaja;
    private readonly IServicioCajonDinero? _servicioCajon;
    private readonly IServicioImpresion? _servicioImpresion;
    private readonly IRepositorioNegocio? _repositorioNegocio;
    private readonly IAppSesion? _sesion;
    private readonly IServicioNotificacionCambios? _notificador;

    /// <summary>
    /// Raw text typed or scanned by the user; ConsultarFolioAsync trims and upper-cases it before
    /// querying.
    /// </summary>
    [ObservableProperty] private string _folioBusqueda = string.Empty;
    [ObservableProperty] private bool _estaConsultando;
    [ObservableProperty] private bool _estaProcesando;
    [ObservableProperty] private bool _tieneResultado;
    /// <summary>
    /// Set only by a successful lookup and required by ProcesarDevolucionAsync together with
    /// PuedeDevolver.
    /// </summary>
    [ObservableProperty] private DtoResumenPrestamoEnvase? _valeConsultado;

    [ObservableProperty] private bool _tieneAlerta;
    [ObservableProperty] private string _mensajeAlerta = string.Empty;
    /// <summary>
    /// One of "advertencia", "error", "info" or "exito", as passed to MostrarAlerta by the commands
    /// below.
    /// </summary>
    [ObservableProperty] private string _tipoAlerta = "advertencia";

    /// <summary>
    /// Starts true so no branch warning shows before the first lookup; each lookup recomputes it.
    /// </summary>
    [ObservableProperty] private bool _esMismaSucursal = true;
    [ObservableProperty] private bool _puedeDevolver;
    [ObservableProperty] private bool _esDevueltoExitosamente;

    /// <summary>
    /// 0 is the scanning tab, 1 the voucher history and 2 the configuration, as handled in
    /// CambiarPestanaAsync.
    /// </summary>
    [ObservableProperty] private int _indicePestana = 0;
    [ObservableProperty] private string _periodoActivo = "hoy";
    [ObservableProperty] private DateTime? _fechaInicio = DateTime.Today;
    [ObservableProperty] private DateTime? _fechaFin = DateTime.Today;

    /// <summary>
    /// Holds the parsed number while DiasVigenciaTexto holds what the text box shows; both start at
    /// 7 and are kept in step by OnDiasVigenciaTextoChanged and SeleccionarDiasRapidos.
    /// </summary>
    [ObservableProperty] private int _diasVigencia = 7;
    [ObservableProperty] private string _diasVigenciaTexto = "7";
    [ObservableProperty] private bool _esCobroAutomatico = true;
    [ObservableProperty] private bool _esCobroManual = false;
    
    // Políticas de Vencimientos (Proceso Automático vs Manual)
    [ObservableProperty] private bool _esLiquidarVencidosAutomatico = false;
    /// <summary>
    /// Each of these booleans forms a pair with its opposite flag; the OnXChanged handlers below
    /// clear the partner when one becomes true.
    /// </summary>
    [ObservableProperty] private bool _esLiquidarVencidosManual = true;
    [ObservableProperty] private int _totalValesVencidosPendientes = 0;
    [ObservableProperty] private bool _tieneValesVencidosParaLiquidar = false;
    
    [ObservableProperty] private bool _estaGuardandoConfiguracion;

    [ObservableProperty] private string _ejemploVencimiento = string.Empty;

    /// <summary>
    /// Vales holds every row loaded for the branch, and ValesFiltrados is the subset shown after
    /// the state and text filters are applied.
    /// </summary>
    [ObservableProperty] private ObservableCollection<ItemValeGrid> _vales = new();
    [ObservableProperty] private ObservableCollection<ItemValeGrid> _valesFiltrados = new();
    [ObservableProperty] private string _filtroTexto = string.Empty;
    [ObservableProperty] private string _filtroEstado = "todos";
    [ObservableProperty] private int _totalValesRegistrados;
    /// <summary>
    /// Sum of TotalEnvases over the filtered rows, not over all loaded rows.
    /// </summary>
    [ObservableProperty] private decimal _totalEnvasesPrestados;
    [ObservableProperty] private string _totalEnvasesPrestadosFormato = "0";
    [ObservableProperty] private string _etiquetaEnvasesPrestados = "envases prestados";
    [ObservableProperty] private bool _estaCargandoVales;

    public ModeloVistaDevolucionEnvase(
        IServicioEnvases servicioEnvases,
        IServicioCaja? servicioCaja = null,
        IServicioCajonDinero? servicioCajon = null,
        IServicioImpresion? servicioImpresion = null,
        IRepositorioNegocio? repositorioNegocio = null,
        IAppSesion? sesion = null,
        IServicioNotificacionCambios? notificador = null)
    {
        _servicioEnvases = servicioEnvases;
        _servicioCaja = servicioCaja;
        _servicioCajon = servicioCajon;
        _servicioImpresion = servicioImpresion;
        _repositorioNegocio = repositorioNegocio;
        _sesion = sesion;
        _notificador = notificador;
    }

    [RelayCommand]
    public async Task ConsultarFolioAsync()
    {
        // Normalises the input so case and surrounding spaces do not matter, e.g. " ab-12 "
        // becomes "AB-12".
        string folioLimpio = FolioBusqueda?.Trim().ToUpperInvariant() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(folioLimpio))
        {
            MostrarAlerta("Escribe o escanea el folio o código de barras del vale.", "advertencia");
            return;
        }

        // Clears the previous result and disables returning before the query, so a failed or
        // rejected lookup never leaves an older voucher returnable.
        EstaConsultando = true;
        TieneAlerta = false;
        TieneResultado = false;
        ValeConsultado = null;
        PuedeDevolver = false;

        try
        {
            var resultado = await _servicioEnvases.ConsultarValePorFolioAsync(folioLimpio);

            if (!resultado.IsExito || resultado.Datos == null)
            {
                MostrarAlerta(resultado.Mensaje ?? "No se encontró ningún vale con el código ingresado.", "error");
                return;
            }

            var dto = resultado.Datos;
            ValeConsultado = dto;
            TieneResultado = true;

            // With no session the id compared is empty, so EsMismaSucursal stays true only when
            // the voucher's own branch id also matches an empty string, ignoring case.
            var sucursalId = _sesion?.SucursalId ?? string.Empty;
            EsMismaSucursal = string.Equals(dto.SucursalId, sucursalId, StringComparison.OrdinalIgnoreCase);

            // Branch is checked first, so a voucher from another branch shows only this warning
            // even if it was already returned or sold.
            if (!EsMismaSucursal)
            {
                MostrarAlerta(
                    $"[AVISO] Este vale fue emitido en la sucursal '{dto.NombreSucursal}'. " +
                    "Debe ser canjeado únicamente en la sucursal de origen.", 
                    "advertencia");
                PuedeDevolver = false;
                return;
            }

            // State checks compare the voucher's text state with each enum's description, ignoring
            // case, and stop at the first match: returned, sold (including "liquidado_venta"),
            // then cancelled.
            if (string.Equals(dto.Estado, EstadoPrestamoEnvase.Devuelto.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase))
            {
                var fechaDevolucion = dto.DevueltoEn.HasValue 
                    ? dto.DevueltoEn.Value.AFechaLocal().ToString("dd/MM/yyyy hh:mm tt")
                    : "Fecha no registrada";
                MostrarAlerta($"[AVISO] Este vale ya fue devuelto previamente el {fechaDevolucion}.", "advertencia");
                PuedeDevolver = false;
                return;
            }
            if (string.Equals(dto.Estado, EstadoPrestamoEnvase.Vendido.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(dto.Estado, "liquidado_venta", StringComparison.OrdinalIgnoreCase))
            {
                MostrarAlerta("[AVISO] Este vale ya fue registrado como venta de envases.", "advertencia");
                PuedeDevolver = false;
                return;
            }
            if (string.Equals(dto.Estado, EstadoPrestamoEnvase.Cancelado.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase))
            {
                MostrarAlerta("[AVISO] Este vale fue cancelado.", "advertencia");
                PuedeDevolver = false;
                return;
            }

            // An expired voucher is not rejected; the message is informational and execution falls
            // through to enable the return.
            if (dto.EstaVencido)
            {
                MostrarAlerta(
                    $"[AVISO] El periodo de vigencia ({dto.DiasVigencia} días) para este vale expiró el " +
                    $"{dto.FechaVencimientoUtc.AFechaLocal().ToString("dd/MM/yyyy")}. " +
                    "Puedes aceptar la devolución como cortesía o generar la venta.", 
                    "info");
            }

            PuedeDevolver = true;
        }
        catch (Exception ex)
        {
            // Any exception leaves PuedeDevolver false because it was reset before the try block.
            Log.Error(ex, "Error al consultar vale de envase {Folio}", folioLimpio);
            MostrarAlerta("Error al consultar el vale: " + ex.Message, "error");
        }
        finally
        {
            EstaConsultando = false;
        }
    }

    [RelayCommand]
    public async Task ProcesarDevolucionAsync()
    {
        // Guards against invoking the command without a valid lookup, for example after the
        // voucher was already returned or sold.
        if (ValeConsultado == null || !PuedeDevolver)
        {
            return;
        }

        // The permission check applies only when a session exists; administrators bypass the
        // specific permission.
        if (_sesion != null && !_sesion.TieneRol(RolUsuario.Admin) && 
            !_sesion.TienePermiso("ventas.envases_devolucion"))
        {
            MostrarAlerta("[ERROR] No cuentas con permiso para procesar devoluciones de envases y reembolsar depósitos.", "error");
            return;
        }

        // Cash leaves the drawer, so an open shift for the session's cash register is required;
        // without the cash service this check is skipped.
        if (_servicioCaja != null)
        {
            var turnoRespuesta = await _servicioCaja.ObtenerTurnoActivoAsync(_sesion?.CajaId);
            if (!turnoRespuesta.IsExito || turnoRespuesta.Datos == null)
            {
                MostrarAlerta("[AVISO] No hay un turno de caja abierto en este equipo para registrar la salida de dinero.", "advertencia");
                return;
            }
        }

        // The alert is cleared here, after the guards, so their messages stay visible when they
        // stop the command.
        EstaProcesando = true;
        TieneAlerta = false;

        try
        {
            // SucursalId falls back to the voucher's branch only when there is no session.
            var dto = new DtoDevolucionEnvase
            {
                FolioVale = ValeConsultado.Folio,
                PrestamoId = ValeConsultado.PrestamoId,
                CajaId = _sesion?.CajaId,
                UsuarioId = _sesion?.UsuarioId ?? string.Empty,
                SucursalId = _sesion?.SucursalId ?? ValeConsultado.SucursalId
            };

            var resultado = await _servicioEnvases.ProcesarDevolucionAsync(dto);

            // On a failed service result nothing else changes: no drawer, no receipt, no grid
            // update and no event.
            if (!resultado.IsExito)
            {
                MostrarAlerta(resultado.Mensaje, "error");
                return;
            }

            // Capturar en memoria los datos del vale consultado antes de liberarlo por completo
            DtoResumenPrestamoEnvase? valeParaImprimir = ValeConsultado;

            if (_servicioCajon != null)
            {
                // The drawer is opened on a background task that is not awaited; its exceptions
                // are caught and logged so a drawer failure never affects the completed return.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await _servicioCajon.AbrirCajonAsync();
                    }
                    catch (Exception cajonEx)
                    {
                        Log.Warning(cajonEx, "No se pudo abrir cajon de dinero tras devolucion de envases.");
                    }
                });
            }

            // Imprimir comprobante de devolución en background (Fire & Forget)
            if (_servicioImpresion != null && _repositorioNegocio != null && valeParaImprimir != null)
            {
                // Printing needs both the business and its main branch; if either is null the
                // receipt is silently skipped, and any exception is only logged.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var negocio = await _repositorioNegocio.ObtenerNegocioAsync();
                        var sucursalPrincipal = await _repositorioNegocio.ObtenerSucursalPrincipalAsync();

                        if (negocio != null && sucursalPrincipal != null)
                        {
                            var datosImpresion = new DtoDevolucionEnvaseImpresion(
                                FolioVale: valeParaImprimir.Folio,
                                NegocioNombre: negocio.Nombre ?? negocio.RazonSocial ?? "GalneRen",
                                SucursalNombre: sucursalPrincipal.Nombre,
                                CajeroNombre: _sesion?.UsuarioNombre ?? "Cajero",
                                CajaNombre: _sesion?.CajaNombre ?? "Caja",
                                FechaDevolucion: DateTime.Now,
                                TotalReembolsado: valeParaImprimir.ImporteTotalGarantia,
                                TotalEnvasesDevueltos: valeParaImprimir.CantidadTotal,
                                TicketOrigenFolio: valeParaImprimir.FolioTicket,
                                Partidas: valeParaImprimir.Detalles.Select(d => new DtoPartidaValeImpresion(
                                    Cantidad: d.Cantidad,
                                    Descripcion: d.NombreEnvase,
                                    PrecioUnitario: d.PrecioGarantiaUnitario,
                                    Subtotal: d.SubtotalGarantia
                                )).ToList(),
                                NotaPie: "Garantía reembolsada en efectivo al cliente. Conserve este comprobante en caja para auditoría de corte."
                            );

                            await _servicioImpresion.ImprimirComprobanteDevolucionEnvaseAsync(
                                datosImpresion,
                                negocio,
                                sucursalPrincipal);
                        }
                    }
                    catch (Exception impEx)
                    {
                        Log.Warning(impEx, "No se pudo imprimir comprobante de devolucion de envases para vale {Folio}", valeParaImprimir.Folio);
                    }
                });
            }

            EsDevueltoExitosamente = true;
            PuedeDevolver = false;
            // The amount to hand back is the voucher's total deposit, formatted as currency with
            // two decimals for the current culture.
            MostrarAlerta($"[OK] Devolución procesada. Entrega {ValeConsultado.ImporteTotalGarantia:C2} al cliente en efectivo.", "exito");

            // Actualización en caliente en el grid del historial: si el vale está cargado en el grid local, cambiar su estado visual a "Devuelto" instantáneamente
            var gridItem = Vales.FirstOrDefault(v => v.PrestamoId == ValeConsultado.PrestamoId || v.FolioVale == ValeConsultado.Folio);
            if (gridItem != null)
            {
                // The row is mutated in place and then the filters are re-applied, because
                // ValesFiltrados is a separate collection and a "pendiente" filter must now drop
                // this row.
                gridItem.Estado = EstadoPrestamoEnvase.Devuelto.ObtenerDescripcion();
                gridItem.EstadoOperativo = EstadoPrestamoEnvase.Devuelto;
                gridItem.EstadoTexto = EstadoPrestamoEnvase.Devuelto.ObtenerTextoVisual();
                gridItem.EstadoBadgeVariante = EstadoPrestamoEnvase.Devuelto.ObtenerVarianteBadge();
                AplicarFiltrosVales();
            }

            // Notificar a otros módulos (almacén y caja)
            _notificador?.NotificarStockModificado();
            _notificador?.NotificarTurnoCajaModificado();

            // Raised last, once the return, grid update and notifications are done.
            DevolucionCompletada?.Invoke();
        }
        catch (Exception ex)
        {
            // ValeConsultado is read with null propagation here so logging never throws a second
            // exception.
            Log.Error(ex, "Error al procesar devolucion de envases para prestamo {PrestamoId}", ValeConsultado?.PrestamoId);
            MostrarAlerta("Error al registrar la devolución: " + ex.Message, "error");
        }
        finally
        {
            EstaProcesando = false;
        }
    }

    private void MostrarAlerta(string mensaje, string tipo)
    {
        // Message and type are set before TieneAlerta so the alert becomes visible with its final
        // content.
        MensajeAlerta = mensaje;
        TipoAlerta = tipo;
        TieneAlerta = true;
    }

    /// <summary>
    /// Raised only by a successful ProcesarDevolucionAsync.
    /// </summary>
    public event Action? DevolucionCompletada;

    [RelayCommand]
    public async Task CambiarPestanaAsync(string indiceStr)
    {
        // A non-numeric argument is ignored and the tab stays where it was.
        if (int.TryParse(indiceStr, out int nuevoIndice))
        {
            IndicePestana = nuevoIndice;
            // The history loads only the first time it is opened while empty; later visits keep
            // the loaded rows until a period change reloads them.
            if (nuevoIndice == 1 && Vales.Count == 0)
            {
                await CargarValesAsync();
            }
            else if (nuevoIndice == 2)
            {
                // Configuration is reloaded from the service on every visit to this tab,
                // discarding unsaved edits.
                await CargarConfiguracionEnvasesAsync();
            }
        }
    }

    [RelayCommand]
    public void EstablecerModoManual()
    {
        EsCobroManual = true;
        EsCobroAutomatico = false;
    }

    [RelayCommand]
    public void EstablecerModoAutomatico()
    {
        EsCobroAutomatico = true;
        EsCobroManual = false;
    }

    [RelayCommand]
    public void EstablecerLiquidarManual()
    {
        EsLiquidarVencidosManual = true;
        EsLiquidarVencidosAutomatico = false;
    }

    [RelayCommand]
    public void EstablecerLiquidarAutomatico()
    {
        EsLiquidarVencidosAutomatico = true;
        EsLiquidarVencidosManual = false;
    }

    partial void OnDiasVigenciaTextoChanged(string value)
    {
        // Text that does not parse or is zero or negative leaves DiasVigencia unchanged; larger
        // values are capped, e.g. "400" becomes 365 while the text box keeps "400".
        if (int.TryParse(value, out int dias) && dias > 0)
        {
            DiasVigencia = Math.Clamp(dias, 1, 365);
        }
        // The example is refreshed even for invalid text, so it keeps showing the last valid
        // number of days.
        ActualizarEjemploVencimiento();
    }

    /// <summary>
    /// Only turning a flag on clears its partner; turning it off does not switch the other on.
    /// </summary>
    partial void OnEsCobroAutomaticoChanged(bool value)
    {
        if (value && EsCobroManual)
            EsCobroManual = false;
    }

    partial void OnEsCobroManualChanged(bool value)
    {
        if (value && EsCobroAutomatico)
            EsCobroAutomatico = false;
    }

    partial void OnEsLiquidarVencidosAutomaticoChanged(bool value)
    {
        if (value && EsLiquidarVencidosManual)
            EsLiquidarVencidosManual = false;
    }

    partial void OnEsLiquidarVencidosManualChanged(bool value)
    {
        if (value && EsLiquidarVencidosAutomatico)
            EsLiquidarVencidosAutomatico = false;
    }

    /// <summary>
    /// Adds the vigency days to today's date, e.g. 7 days from 01/03 gives 08/03.
    /// </summary>
    public void ActualizarEjemploVencimiento()
    {
        DateTime hoy = DateTime.Today;
        DateTime probableVencimiento = hoy.AddDays(DiasVigencia);
        EjemploVencimiento = $"Ejemplo: un vale emitido hoy ({hoy:dd/MM/yyyy}) vencerá el {probableVencimiento:dd/MM/yyyy} ({DiasVigencia} días de vigencia natural).";
    }

    [RelayCommand]
    public void SeleccionarDiasRapidos(string diasStr)
    {
        // Assigning the text also runs OnDiasVigenciaTextoChanged when the text actually changes,
        // which applies the 1–365 cap.
        if (int.TryParse(diasStr, out int dias) && dias > 0)
        {
            DiasVigencia = dias;
            DiasVigenciaTexto = dias.ToString();
            ActualizarEjemploVencimiento();
        }
    }

    public async Task CargarConfiguracionEnvasesAsync()
    {
        // Without a session or business id the current values stay as they are and no error is
        // shown.
        if (_sesion == null || string.IsNullOrWhiteSpace(_sesion.NegocioId))
            return;

        try
        {
            int dias = await _servicioEnvases.ObtenerDiasVigenciaConfiguradosAsync(_sesion.NegocioId);
            DiasVigencia = dias;
            // Setting the text triggers the same parsing and cap as manual typing.
            DiasVigenciaTexto = dias.ToString();

            EsCobroAutomatico = await _servicioEnvases.ObtenerCobroAutomaticoConfiguradoAsync(_sesion.NegocioId);
            // Each pair is assigned explicitly from the stored flag so both radio-style options
            // reflect it even if the change handlers did not run.
            EsCobroManual = !EsCobroAutomatico;

            EsLiquidarVencidosAutomatico = await _servicioEnvases.ObtenerLiquidarVencidosAutomaticoConfiguradoAsync(_sesion.NegocioId);
            EsLiquidarVencidosManual = !EsLiquidarVencidosAutomatico;

            ActualizarEjemploVencimiento();
        }
        catch (Exception ex)
        {
            // A failure part way leaves the values read so far in place and is only logged.
            Log.Error(ex, "Error al cargar configuración de envases.");
        }
    }

    [RelayCommand]
    public async Task GuardarConfiguracionAsync()
    {
        if (_sesion == null || string.IsNullOrWhiteSpace(_sesion.NegocioId))
        {
            MostrarAlerta("[ERROR] Sesión de usuario no válida.", "error");
            return;
        }

        if (!_sesion.TieneRol(RolUsuario.Admin) && 
            !_sesion.TienePermiso("ventas.envases_configuracion"))
        {
            MostrarAlerta("[ERROR] No cuentas con permiso para modificar las políticas y configuración de envases.", "error");
            return;
        }

        EstaGuardandoConfiguracion = true;
        try
        {
            // The three settings are saved in sequence and the method stops at the first failure;
            // settings saved before it are not reverted here.
            var resDias = await _servicioEnvases.GuardarDiasVigenciaConfiguradosAsync(_sesion.NegocioId, DiasVigencia);
            if (!resDias.EsExitoso)
            {
                MostrarAlerta($"[ERROR] {resDias.Mensaje}", "error");
                return;
            }

            var resCobro = await _servicioEnvases.GuardarCobroAutomaticoConfiguradoAsync(_sesion.NegocioId, EsCobroAutomatico);
            if (!resCobro.EsExitoso)
            {
                MostrarAlerta($"[ERROR] {resCobro.Mensaje}", "error");
                return;
            }

            var resAutoVencidos = await _servicioEnvases.GuardarLiquidarVencidosAutomaticoConfiguradoAsync(_sesion.NegocioId, EsLiquidarVencidosAutomatico);
            if (!resAutoVencidos.EsExitoso)
            {
                MostrarAlerta($"[ERROR] {resAutoVencidos.Mensaje}", "error");
                return;
            }

            // Runs only after all three saves succeed, passing the newly saved automatic flag.
            ModeloVistaCobro.ActualizarModoCobroEnvaseEnCaliente(EsCobroAutomatico);

            MostrarAlerta("[OK] Políticas y configuración de envases guardadas correctamente.", "exito");
        }
        catch (Exception ex)
        {
            MostrarAlerta("[ERROR] No se pudo guardar la configuración: " + ex.Message, "error");
        }
        finally
        {
            EstaGuardandoConfiguracion = false;
        }
    }

    [RelayCommand]
    public async Task CambiarPeriodoAsync(string periodo)
    {
        // Null becomes "hoy"; an unrecognised period matches no case and keeps the previous dates.
        PeriodoActivo = periodo?.ToLowerInvariant() ?? "hoy";

        var hoy = DateTime.Today;

        switch (PeriodoActivo)
        {
            case "hoy":
                FechaInicio = hoy;
                FechaFin = hoy;
                break;
            case "ayer":
                FechaInicio = hoy.AddDays(-1);
                FechaFin = hoy.AddDays(-1);
                break;
            case "semana":
                // Seven days counting today, e.g. today the 15th gives the 9th through the 15th.
                FechaInicio = hoy.AddDays(-6);
                FechaFin = hoy;
                break;
            case "mes":
                FechaInicio = new DateTime(hoy.Year, hoy.Month, 1);
                FechaFin = hoy;
                break;
            case "todos":
                // Both dates null makes CargarValesAsync send no date range at all.
                FechaInicio = null;
                FechaFin = null;
                break;
        }

        await CargarValesAsync();
    }

    [RelayCommand]
    public async Task CargarValesAsync()
    {
        // Without a branch in the session nothing loads and the current rows stay.
        var sucursalId = _sesion?.SucursalId;
        if (string.IsNullOrWhiteSpace(sucursalId))
            return;

        EstaCargandoVales = true;
        try
        {
            // Convertimos fechas locales seleccionadas por el usuario a UTC absoluto para consultarlas en Firebird
            DateTime? inicioUtc = null;
            DateTime? finUtc = null;
            // With both dates the range spans from the start day to the end day; with only a start
            // the end is today; with no start no range is sent.
            if (FechaInicio.HasValue && FechaFin.HasValue)
            {
                var rango = ManejadorFechasGalneRen.RangoDiaLocalAUtc(FechaInicio.Value, FechaFin.Value);
                inicioUtc = rango.InicioUtc;
                finUtc = rango.FinUtc;
            }
            else if (FechaInicio.HasValue)
            {
                var rango = ManejadorFechasGalneRen.RangoDiaLocalAUtc(FechaInicio.Value, DateTime.Today);
                inicioUtc = rango.InicioUtc;
                finUtc = rango.FinUtc;
            }

            // True only for the "hoy" period; the flag is passed through to the service unchanged.
            bool incluirAnteriores = PeriodoActivo == "hoy";

            var resultado = await _servicioEnvases.ListarValesAsync(
                sucursalId, 
                null, 
                inicioUtc, 
                finUtc, 
                250,
                incluirAnteriores);

            if (resultado.IsExito && resultado.Datos != null)
            {
                // With no session permission is assumed; the result is copied into every row and
                // also gates the bulk liquidation button.
                bool tienePermisoVenta = _sesion == null || _sesion.TieneRol(RolUsuario.Admin) || 
                    _sesion.TienePermiso("ventas.envases_generar_venta");

                var lista = resultado.Datos.Select(p => 
                {
                    var estado = p.EstadoOperativo;
                    return new ItemValeGrid
                    {
                        PrestamoId = p.PrestamoId,
                        FolioVale = p.FolioVale,
                        Estado = p.Estado,
                        EstadoOperativo = estado,
                        EstadoTexto = estado.ObtenerTextoVisual(),
                        EstadoBadgeVariante = estado.ObtenerVarianteBadge(),
                        TotalGarantia = p.TotalGarantiaDecimal,
                        FechaPrestamoUtc = p.FechaPrestamo,
                        FechaLimiteUtc = p.FechaLimite,
                        EstaVencido = p.EstaVencido,
                        TicketVentaId = p.TicketVentaId,
                        FolioTicketVenta = p.FolioTicketVenta,
                        TotalEnvases = p.TotalEnvases,
                        TienePermisoGenerarVenta = tienePermisoVenta
                    };
                }).ToList();

                // A new collection replaces the old one, so rows mutated earlier are discarded in
                // favour of fresh service data.
                Vales = new ObservableCollection<ItemValeGrid>(lista);
                // Counts rows that are both expired and still in the pending state; this count
                // gates the bulk liquidation command.
                TotalValesVencidosPendientes = lista.Count(v => v.EstaVencido && v.Estado == EstadoPrestamoEnvase.Pendiente.ObtenerDescripcion());
                TieneValesVencidosParaLiquidar = TotalValesVencidosPendientes > 0 && tienePermisoVenta;
                AplicarFiltrosVales();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al cargar listado de vales de envases.");
        }
        finally
        {
            EstaCargandoVales = false;
        }
    }

    

    [RelayCommand]
    public async Task CanjearValeAsync(ItemValeGrid? vale)
    {
        if (vale == null)
            return;

        // Fills the search box, switches to the scanning tab and runs the normal lookup, so every
        // branch and state check applies to grid actions too.
        FolioBusqueda = vale.FolioVale;
        IndicePestana = 0; // Switch back to Scanning tab
        await ConsultarFolioAsync();
    }

    [RelayCommand]
    public async Task DevolverValeAsync(ItemValeGrid? vale)
    {
        // Reutiliza la misma lógica de canje unificado
        await CanjearValeAsync(vale);
    }

    [RelayCommand]
    public async Task LiquidarValesVencidosLoteAsync()
    {
        // Uses the count from the last load; with none pending the command does nothing.
        if (TotalValesVencidosPendientes <= 0)
            return;

        if (_sesion != null && !_sesion.TieneRol(RolUsuario.Admin) && 
            !_sesion.TienePermiso("ventas.envases_generar_venta"))
        {
            GalneRen.Interfaz.Controles.ModalConfirmacionGalneRen.MostrarAviso(
                "Permiso Denegado", 
                "No cuentas con el permiso requerido (ventas.envases_generar_venta) para liquidar vales vencidos a venta.");
            return;
        }

        // The count and total shown in the confirmation come from the locally loaded rows only,
        // while the service call receives just the branch and user.
        var vencidos = Vales.Where(v => v.EstaVencido && v.Estado == EstadoPrestamoEnvase.Pendiente.ObtenerDescripcion()).ToList();
        decimal totalAcumulado = vencidos.Sum(v => v.TotalGarantia);

        bool confirmado = GalneRen.Interfaz.Controles.ModalConfirmacionGalneRen.Preguntar(
            "Liquidar Vales Vencidos a Venta",
            $"¿Confirmas registrar {vencidos.Count} vale(s) vencido(s) como venta definitiva de envases?\n\n" +
            $"Se conservará un importe acumulado de fianza de {totalAcumulado:C2} como ingreso de tu negocio.",
            esDestructivo: false,
            textoConfirmar: "Liquidar Vales",
            textoCancelar: "Volver");

        if (!confirmado)
            return;

        try
        {
            var sucursalId = _sesion?.SucursalId;
            // Checked after confirmation; without a branch the command ends without any message.
            if (string.IsNullOrWhiteSpace(sucursalId))
                return;

            var res = await _servicioEnvases.LiquidarValesVencidosAsync(
                sucursalId, 
                _sesion?.UsuarioId ?? string.Empty);

            if (!res.IsExito)
            {
                GalneRen.Interfaz.Controles.ModalConfirmacionGalneRen.MostrarAviso(
                    "No se pudo liquidar",
                    res.Mensaje);
                return;
            }

            // The list is reloaded so the liquidated rows show their new state and the pending
            // count is recomputed before the success dialog.
            await CargarValesAsync();

            GalneRen.Interfaz.Controles.ModalConfirmacionGalneRen.MostrarAviso(
                "Liquidación Exitosa",
                $"Se han liquidado exitosamente {res.Datos} vale(s) vencido(s) como venta de envases.",
                false);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al liquidar vales vencidos en lote");
            GalneRen.Interfaz.Controles.ModalConfirmacionGalneRen.MostrarAviso(
                "Error",
                "Ocurrió un error al liquidar vales: " + ex.Message);
        }
    }

    [RelayCommand]
    public async Task GenerarVentaValeAsync(ItemValeGrid? vale)
    {
        // PuedeGenerarVenta is decided by the grid row itself; rows where it is false are ignored.
        if (vale == null || !vale.PuedeGenerarVenta)
            return;

        if (_sesion != null && !_sesion.TieneRol(RolUsuario.Admin) && 
            !_sesion.TienePermiso("ventas.envases_generar_venta"))
        {
            GalneRen.Interfaz.Controles.ModalConfirmacionGalneRen.MostrarAviso(
                "Permiso Denegado", 
                "No cuentas con el permiso requerido (ventas.envases_generar_venta) para generar ventas definitivas de envases reteniendo la garantía.");
            return;
        }

        bool confirmado = GalneRen.Interfaz.Controles.ModalConfirmacionGalneRen.Preguntar(
            "Generar Venta de Envases",
            $"¿Confirmas generar la venta definitiva del vale {vale.FolioVale}?\n\n" +
            $"Se conservará el importe de garantía ({vale.TotalGarantiaFormato}) como ingreso de tu negocio " +
            "y el vale quedará registrado como vendido.",
            esDestructivo: false,
            textoConfirmar: "Generar Venta",
            textoCancelar: "Volver");

        if (!confirmado)
            return;

        try
        {
            var res = await _servicioEnvases.GenerarVentaDefinitivaAsync(
                vale.PrestamoId,
                _sesion?.UsuarioId ?? string.Empty);

            if (!res.IsExito)
            {
                GalneRen.Interfaz.Controles.ModalConfirmacionGalneRen.MostrarAviso(
                    "No se pudo generar la venta",
                    res.Mensaje);
                return;
            }

            // On success the row is updated in place rather than reloaded, then the filters are
            // re-applied so it moves between filtered views.
            vale.Estado = EstadoPrestamoEnvase.Vendido.ObtenerDescripcion();
            vale.EstadoOperativo = EstadoPrestamoEnvase.Vendido;
            vale.EstadoTexto = EstadoPrestamoEnvase.Vendido.ObtenerTextoVisual();
            vale.EstadoBadgeVariante = EstadoPrestamoEnvase.Vendido.ObtenerVarianteBadge();
            AplicarFiltrosVales();

            // If the same voucher is open in the scanning tab, returning it is disabled so its
            // deposit cannot be refunded after the sale.
            if (ValeConsultado != null && (ValeConsultado.PrestamoId == vale.PrestamoId || ValeConsultado.Folio == vale.FolioVale))
            {
                PuedeDevolver = false;
                MostrarAlerta("[AVISO] Este vale fue registrado como venta definitiva de envases.", "advertencia");
            }

            GalneRen.Interfaz.Controles.ModalConfirmacionGalneRen.MostrarAviso(
                "Venta Generada",
                $"El vale {vale.FolioVale} ha sido registrado exitosamente como venta de envases.",
                false);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al generar venta de envases {FolioVale}", vale.FolioVale);
            GalneRen.Interfaz.Controles.ModalConfirmacionGalneRen.MostrarAviso(
                "Error",
                "Ocurrió un error al generar la venta: " + ex.Message);
        }
    }

    partial void OnFiltroTextoChanged(string value)
    {
        // Every keystroke in the search box rebuilds the filtered list and counters.
        AplicarFiltrosVales();
    }

    partial void OnFiltroEstadoChanged(string value)
    {
        AplicarFiltrosVales();
    }

    private void AplicarFiltrosVales()
    {
        // Filters start from all loaded rows and are combined, state first and then text.
        var filtrados = Vales.AsEnumerable();

        // Filtrar por estado
        if (!string.IsNullOrWhiteSpace(FiltroEstado) && FiltroEstado != "todos")
        {
            if (FiltroEstado == EstadoPrestamoEnvase.Vencido.ObtenerDescripcion())
            {
                // The expired filter looks only at EstaVencido, so it also includes expired rows
                // in any other state.
                filtrados = filtrados.Where(v => v.EstaVencido);
            }
            else if (FiltroEstado == EstadoPrestamoEnvase.Pendiente.ObtenerDescripcion())
            {
                // Pending excludes expired rows so they appear only under the expired filter.
                filtrados = filtrados.Where(v => v.Estado == EstadoPrestamoEnvase.Pendiente.ObtenerDescripcion() && !v.EstaVencido);
            }
            else if (FiltroEstado == EstadoPrestamoEnvase.Vendido.ObtenerDescripcion() || FiltroEstado == "vendido" || FiltroEstado == "liquidado_venta")
            {
                // Accepts the enum description and both literal spellings as the filter, and
                // matches rows stored with either the description or "liquidado_venta".
                filtrados = filtrados.Where(v => 
                    v.Estado == EstadoPrestamoEnvase.Vendido.ObtenerDescripcion() || 
                    string.Equals(v.Estado, "liquidado_venta", StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                // Any other filter value is compared with the row state as text, ignoring case.
                filtrados = filtrados.Where(v => v.Estado.Equals(FiltroEstado, StringComparison.OrdinalIgnoreCase));
            }
        }

        // Filtrar por texto (Folio)
        if (!string.IsNullOrWhiteSpace(FiltroTexto))
        {
            // Case-insensitive substring search over the voucher folio, the sale ticket folio and
            // id, and the visible state text; null ticket fields never match.
            var busqueda = FiltroTexto.Trim().ToLowerInvariant();
            filtrados = filtrados.Where(v => 
                v.FolioVale.ToLowerInvariant().Contains(busqueda) ||
                (v.FolioTicketVenta?.ToLowerInvariant().Contains(busqueda) == true) ||
                (v.TicketVentaId?.ToLowerInvariant().Contains(busqueda) == true) ||
                v.EstadoTexto.ToLowerInvariant().Contains(busqueda));
        }

        var lista = filtrados.ToList();
        // A new collection is assigned so the bound grid refreshes even when only row contents
        // changed.
        ValesFiltrados = new ObservableCollection<ItemValeGrid>(lista);

        // Actualizar contadores
        TotalValesRegistrados = lista.Count;
        TotalEnvasesPrestados = lista.Sum(v => v.TotalEnvases);
        // Up to three decimals and no trailing zeros, e.g. 12.5 shows "12.5" and 3 shows "3".
        TotalEnvasesPrestadosFormato = $"{TotalEnvasesPrestados:0.###}";
        // The label depends on the raw filter text and uses the singular only when the total is
        // exactly 1, e.g. filter "devuelto" with total 1 gives "envase devuelto".
        EtiquetaEnvasesPrestados = FiltroEstado switch
        {
            "devuelto" => TotalEnvasesPrestados == 1 ? "envase devuelto" : "envases devueltos",
            "vendido" or "liquidado_venta" => TotalEnvasesPrestados == 1 ? "envase vendido" : "envases vendidos",
            "vencido" => TotalEnvasesPrestados == 1 ? "envase vencido" : "envases vencidos",
            _ => TotalEnvasesPrestados == 1 ? "envase prestado" : "envases prestados"
        };
    }
}
