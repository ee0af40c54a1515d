/*
 * Holds the time-clock attendance, CSV export, clock network settings and payment-terminal display
 * logic for the peripherals view model. `SincronizarChecadorAsync` fills `_cacheMarcajesChecador`
 * from the device. `AplicarFiltrosEnMemoria` then builds the daily report and the raw history
 * collections from that cache, and the two export commands write those collections to CSV files on
 * the desktop. `ValidarParametrosRedChecador` gates both the connection test and the save, and it
 * may fill in the password. `CargarConfiguracionChecadorAsync` reloads the stored settings and
 * pushes them into the filter properties. The remaining computed properties derive labels, flags
 * and icons from the session, the payment token, `ModoSandbox` and the terminal selection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
namespace GalneRen.Interfaz.ModelosVista.Configuracion
{
    public partial class ModeloVistaPerifericos : ModeloVistaBase, IActivableVista
    {
        // --- Logica de Reportes ---
        private void AplicarFiltrosEnMemoria()
        {
            // Without the attendance service the method returns before touching anything, so the
            // report, history and totals keep whatever they held before.
            if (_servicioAsistencia == null) return;

            // The parsed expected start time may be null, and it is passed to the report generator
            // unchanged in that case.
            TimeSpan? horaEsperada = GalneRen.Nucleo.Utilidades.ManejadorFechasGalneRen.ParsearHoraAmigable(HoraEntradaFiltro);
            // A negative tolerance falls back to 10 minutes, while zero is kept. For example, -5
            // becomes 10 and 0 stays 0, the same rule `CargarConfiguracionChecadorAsync` applies
            // when loading.
            int tolerancia = ToleranciaMinutosFiltro >= 0 ? ToleranciaMinutosFiltro : 10;

            // 1. Generar Reporte
            var reporte = _servicioAsistencia.GenerarReporteEnMemoria(_cacheMarcajesChecador, FechaInicioAsistencia, FechaFinAsistencia, null, tolerancia, horaEsperada);
            // The collection is replaced with a new instance rather than cleared and refilled, so
            // anything bound to the `ReporteAsistencias` property receives the new rows through
            // the property itself.
            ReporteAsistencias = new ObservableCollection<DtoReporteAsistenciaDia>(reporte);
            // Hours are summed over all report days and rounded to one decimal. For example, days
            // of 7.25 and 8.33 hours give 15.58, shown as 15.6.
            TotalHorasPeriodo = Math.Round(reporte.Sum(d => d.TotalHorasLaboradas), 1);
            TotalMarcajesPeriodo = reporte.Sum(d => d.CantidadMarcajes);
            // The empty flag is computed after the new collection is assigned, so it always
            // describes the rows just built.
            NoHayReporteAsistencias = ReporteAsistencias.Count == 0;

            // 2. Historial crudo
            var marcajesCrudos = _servicioAsistencia.FiltrarMarcajesEnMemoria(_cacheMarcajesChecador, FechaInicioAsistencia, FechaFinAsistencia, null);
            // The raw history is filtered from the same cache with the same date range, so it and
            // the report always come from one snapshot of the device data.
            MarcajesCrudos = new ObservableCollection<DtoMarcajeChecador>(marcajesCrudos);
            NoHayMarcajesCrudos = MarcajesCrudos.Count == 0;
        }

        // --- Logica de Exportacion ---
        [RelayCommand]
        public async Task ExportarReporteExcelAsync()
        {
            // The service check comes first, so a missing exporter is reported even when the
            // report is also empty.
            if (_servicioExportacion == null)
            {
                MostrarError("Servicio de exportación no disponible.");
                return;
            }

            // An empty report stops the export before any file path is built, so no empty CSV is
            // written.
            if (ReporteAsistencias == null || ReporteAsistencias.Count == 0)
            {
                MostrarError("No hay registros en el reporte para exportar a Excel. Modifica el rango de fechas o descarga del checador.");
                return;
            }

            try
            {
                // The file always goes to the current user's desktop folder, and no save dialog is
                // shown.
                string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                // The name combines the filter range with the current timestamp down to seconds,
                // so repeated exports of the same range produce distinct files unless they fall in
                // the same second.
                string nombreArchivo = $"Reporte_Asistencia_{FechaInicioAsistencia:yyyyMMdd}_a_{FechaFinAsistencia:yyyyMMdd}_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
                string rutaDestino = Path.Combine(desktopPath, nombreArchivo);

                // Each key becomes a CSV column header, and its lambda produces that column's cell
                // from one report row.
                var mapeoColumnas = new Dictionary<string, Func<DtoReporteAsistenciaDia, object?>>
                {
                    { "Fecha", r => r.FechaLocal.ToString("dd/MM/yyyy") },
                    { "Empleado", r => r.NombreEmpleado },
                    { "Primer Registro (Entrada)", r => r.PrimerMarcajeFormateado },
                    { "Último Registro (Salida)", r => r.UltimoMarcajeFormateado },
                    { "Horas Laboradas", r => r.HorasLaboradasFormateadas },
                    { "Total Checadas", r => r.CantidadMarcajes },
                    { "Puntualidad", r => r.EstadoPuntualidad }
                };

                // The exporter reports failure through its result object. Exceptions thrown
                // anywhere in the try block are caught below instead.
                var resultado = await _servicioExportacion.ExportarAExcelCsvAsync(ReporteAsistencias, rutaDestino, mapeoColumnas);

                // On success only the file name is echoed, not the full path.
                if (resultado.IsExito)
                {
                    MostrarExito($"[OK] Reporte de asistencia exportado a tu Escritorio:\n{nombreArchivo}");
                }
                else
                {
                    MostrarError(resultado.Mensaje);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from resolving the desktop path, ends up as an
                // error message rather than escaping the command.
                MostrarError($"Error al exportar reporte a Excel: {ex.Message}");
            }
        }

        [RelayCommand]
        public async Task ExportarHistorialExcelAsync()
        {
            // The same guards as the report export apply here, but against `MarcajesCrudos`
            // instead of `ReporteAsistencias`.
            if (_servicioExportacion == null)
            {
                MostrarError("Servicio de exportación no disponible.");
                return;
            }

            if (MarcajesCrudos == null || MarcajesCrudos.Count == 0)
            {
                MostrarError("No hay registros en el historial para exportar a Excel. Modifica el rango de fechas o consulta del checador.");
                return;
            }

            try
            {
                string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                // The file name is built from the attendance filter range, because the raw history
                // is filtered with that same range.
                string nombreArchivo = $"Historial_Checadas_{FechaInicioAsistencia:yyyyMMdd}_a_{FechaFinAsistencia:yyyyMMdd}_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
                string rutaDestino = Path.Combine(desktopPath, nombreArchivo);

                // `hh` and `tt` give a 12-hour clock with an AM/PM designator from the current
                // culture, so the Hora column is not in 24-hour form.
                var mapeoColumnas = new Dictionary<string, Func<DtoMarcajeChecador, object?>>
                {
                    { "ID Checador", r => r.ChecadorUserId },
                    { "Empleado", r => r.NombreEmpleado },
                    { "Fecha", r => r.FechaHoraLocal.ToString("dd/MM/yyyy") },
                    { "Hora", r => r.FechaHoraLocal.ToString("hh:mm:ss tt") },
                    { "Fecha y Hora Completa", r => r.FechaHoraLocal.ToString("dd/MM/yyyy hh:mm:ss tt") },
                    { "Tipo", r => r.TipoEtiqueta },
                    { "Método de Verificación", r => r.MetodoVerificacion }
                };

                // The collection passed here is the one `AplicarFiltrosEnMemoria` produced from
                // the cache.
                var resultado = await _servicioExportacion.ExportarAExcelCsvAsync(MarcajesCrudos, rutaDestino, mapeoColumnas);

                if (resultado.IsExito)
                {
                    MostrarExito($"[OK] Historial de checadas exportado a tu Escritorio:\n{nombreArchivo}");
                }
                else
                {
                    MostrarError(resultado.Mensaje);
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes a user-facing message, so the command never throws to the
                // caller.
                MostrarError($"Error al exportar historial a Excel: {ex.Message}");
            }
        }

        // ==========================================
        // PARSE IP DE RED ETHERNET
        // ==========================================
        private bool ValidarParametrosRedChecador()
        {
            // A blank IP is caught before parsing so the user gets a specific "missing" message
            // instead of "invalid".
            if (string.IsNullOrWhiteSpace(ChecadorConfig.Ip))
            {
                MostrarError("Debe ingresar la dirección IP del checador (ej. 192.168.1.100).");
                return false;
            }

            // The IP is trimmed only for the check. The parsed address is discarded, and
            // `ChecadorConfig.Ip` keeps the text exactly as typed.
            if (!System.Net.IPAddress.TryParse(ChecadorConfig.Ip.Trim(), out _))
            {
                MostrarError("La dirección IP ingresada no es válida (ej. 192.168.1.100).");
                return false;
            }

            // Only ports from 1 to 65535 pass. For example, 0 and 65536 are rejected and 5010 is
            // accepted.
            if (ChecadorConfig.Puerto <= 0 || ChecadorConfig.Puerto > 65535)
            {
                MostrarError("El puerto debe ser un número válido entre 1 y 65535 (por defecto 5010).");
                return false;
            }

            // Si la contraseña está vacía, asignamos el valor por defecto 12345 silenciosamente
            if (string.IsNullOrWhiteSpace(ChecadorConfig.Password))
            {
                // Validation has a side effect: the default is written into the shared config
                // object, so the save or test that follows sees it.
                ChecadorConfig.Password = "12345";
            }

            // Reaching this point guarantees a non-blank, parseable IP, a port within range and a
            // non-blank password.
            return true;
        }

        // --- Logica de Comandos Red / Anviz ---
        [RelayCommand]
        public async Task SincronizarChecadorAsync()
        {
            // With no service the command exits before setting the busy flag or any status text.
            if (_servicioAsistencia == null) return;

            // The busy flag is set before the try and cleared in finally. There is no catch, so an
            // exception from the download reaches the command only after the flag is reset.
            EstaSincronizandoChecador = true;
            MensajeEstadoChecador = "Conectando al checador Anviz y consultando registros a la memoria...";
            VarianteEstadoChecador = "info";

            try
            {
                // The download takes no connection options here, so it relies on whatever
                // configuration the service already holds.
                var resultado = await _servicioAsistencia.DescargarMarcajesDispositivoAsync();

                if (resultado.IsExito && resultado.Datos != null)
                {
                    // The cache is replaced only on success. A failed download leaves the previous
                    // marks in place for filtering.
                    _cacheMarcajesChecador.Clear();
                    _cacheMarcajesChecador.AddRange(resultado.Datos);
                    
                    // Filters must run after the cache is refilled, otherwise the report would
                    // show the old data.
                    AplicarFiltrosEnMemoria();

                    MensajeEstadoChecador = $"Consulta exitosa: {resultado.Datos.Count} registros en memoria.";
                    VarianteEstadoChecador = "exito";
                    MostrarExito($"[OK] Se consultaron {resultado.Datos.Count} registros del checador en memoria.");
                    // The configuration reload happens after filtering, so this report reflects
                    // the filter values in effect before the reload.
                    await CargarConfiguracionChecadorAsync();
                }
                else
                {
                    MensajeEstadoChecador = resultado.Mensaje;
                    VarianteEstadoChecador = "peligro";
                    MostrarError(resultado.Mensaje);
                }
            }
            finally
            {
                EstaSincronizandoChecador = false;
            }
        }

        [RelayCommand]
        public async Task ProbarConexionChecadorAsync()
        {
            if (_servicioAsistencia == null) return;

            // Validation runs before the busy flag is set, so an invalid IP or port never shows
            // the "testing" state.
            if (!ValidarParametrosRedChecador()) return;

            EstaProbandoChecador = true;
            MensajeEstadoChecador = $"Probando conexión a {ChecadorConfig.Ip}:{ChecadorConfig.Puerto}...";
            VarianteEstadoChecador = "info";

            try
            {
                // The settings are saved before testing, so the values entered persist even if the
                // connection fails. The save result is not checked.
                await _servicioAsistencia.GuardarConfiguracionChecadorAsync(ChecadorConfig);

                // After validation the IP is non-blank, the port is within range and the password
                // is set. The fallbacks in this initializer therefore do not change the validated
                // values.
                var opcionesConexion = new DtoOpcionesConexionChecador
                {
                    Ip = ChecadorConfig.Ip?.Trim() ?? "192.168.1.100",
                    Puerto = ChecadorConfig.Puerto > 0 ? ChecadorConfig.Puerto : 5010,
                    Password = ChecadorConfig.Password?.Trim() ?? "12345",
                    TimeoutSegundos = 5
                };

                var res = await _servicioAsistencia.ProbarConexionAsync(opcionesConexion);
                
                if (res.IsExito && res.Datos != null)
                {
                    // The probe result is exposed only on success. The failure branch clears it so
                    // stale device info is not shown.
                    EstadoChecador = res.Datos;

                    // Sincronizar modelo en ChecadorConfig si se detecta información válida
                    if (!string.IsNullOrWhiteSpace(res.Datos.ModeloDetectado))
                    {
                        // The model reported by the device overwrites the stored one and is saved
                        // a second time, along with the rest of the config.
                        ChecadorConfig.Modelo = res.Datos.ModeloDetectado;
                        await _servicioAsistencia.GuardarConfiguracionChecadorAsync(ChecadorConfig);

                        // Notificar actualización de la UI
                        OnPropertyChanged(nameof(ChecadorConfig));
                        // These card properties read from `ChecadorConfig`, so they are raised
                        // explicitly after the model changes.
                        OnPropertyChanged(nameof(ValorTarjetaChecador));
                        OnPropertyChanged(nameof(SubtextoTarjetaChecador));
                    }

                    // The status text interpolates the detected model even when it is blank, in
                    // which case that part of the message is empty.
                    MensajeEstadoChecador = $"Conexión exitosa. {res.Datos.ModeloDetectado} (Serie {res.Datos.Serie}) con {res.Datos.TotalUsuarios} usuarios y {res.Datos.TotalRegistros} registros.";
                    VarianteEstadoChecador = "exito";
                    MostrarExito($"[OK] Conexión exitosa: {res.Datos.ModeloDetectado} detectado.");
                }
                else
                {
                    // Clearing `EstadoChecador` on failure keeps device details from an earlier
                    // successful test from lingering.
                    EstadoChecador = null;
                    MensajeEstadoChecador = res.Mensaje;
                    VarianteEstadoChecador = "peligro";
                    MostrarError(res.Mensaje);
                }
            }
            finally
            {
                EstaProbandoChecador = false;
            }
        }

        [RelayCommand]
        public async Task DescargarUsuariosChecadorAsync()
        {
            if (_servicioAsistencia == null) return;

            // There is no busy flag and no try block here, so exceptions from the download
            // propagate to the command.
            var res = await _servicioAsistencia.DescargarUsuariosDispositivoAsync();
            if (res.IsExito && res.Datos != null)
            {
                UsuariosChecador = new ObservableCollection<DtoUsuarioChecador>(res.Datos);
                NoHayUsuariosChecador = UsuariosChecador.Count == 0;
                MostrarExito($"Se descargaron {res.Datos.Count} usuarios registrados en el checador.");
            }
            else
            {
                // On failure the list becomes empty rather than keeping earlier users, and the
                // empty flag is forced to true.
                UsuariosChecador = new ObservableCollection<DtoUsuarioChecador>();
                NoHayUsuariosChecador = true;
                MostrarError(res.Mensaje);
            }
        }


        [RelayCommand]
        public async Task GuardarConfiguracionChecadorAsync()
        {
            if (_servicioAsistencia == null) return;

            if (!ValidarParametrosRedChecador()) return;

            // Validation has already rejected a blank IP, so `Activo` is always true at this
            // point.
            ChecadorConfig.Activo = !string.IsNullOrWhiteSpace(ChecadorConfig.Ip);
            // The current filter values are copied into the config so they persist and come back
            // through `CargarConfiguracionChecadorAsync`.
            ChecadorConfig.HoraEntradaEsperada = HoraEntradaFiltro;
            ChecadorConfig.ToleranciaMinutos = ToleranciaMinutosFiltro;

            // The save result decides whether the card labels are refreshed; on failure only the
            // error message is shown.
            var res = await _servicioAsistencia.GuardarConfiguracionChecadorAsync(ChecadorConfig);
            if (res.IsExito)
            {
                // The card properties derive from `ChecadorConfig`, which the setters above
                // mutated in place, so they are raised by hand.
                OnPropertyChanged(nameof(EtiquetaTarjetaChecador));
                OnPropertyChanged(nameof(ValorTarjetaChecador));
                OnPropertyChanged(nameof(SubtextoTarjetaChecador));
                MostrarExito("Configuración del checador guardada.");
            }
            else
            {
                MostrarError(res.Mensaje);
            }
        }

        private async Task CargarConfiguracionChecadorAsync()
        {
            if (_servicioAsistencia == null) return;
            
            // If the load fails or returns no data, the current config and filter values are left
            // untouched.
            var res = await _servicioAsistencia.ObtenerConfiguracionChecadorAsync();
            if (res.IsExito && res.Datos != null)
            {
                // The loaded object replaces the whole config, so edits made earlier to the
                // previous instance are no longer referenced.
                ChecadorConfig = res.Datos;

                // Sanitizar modelo embebido de metadata ('`') si ocurre por error de caché o configuración inicial dañada
                if (string.IsNullOrWhiteSpace(ChecadorConfig.Modelo) || ChecadorConfig.Modelo.Contains('`') || ChecadorConfig.Modelo.StartsWith("02.") || ChecadorConfig.Modelo == "Auto-detectar")
                {
                    // When the stored model is blank or matches any of the listed patterns, it is
                    // replaced with this fixed value.
                    ChecadorConfig.Modelo = "AN-GC150";
                    // The service and config are captured in locals so the background save uses
                    // these exact references, even if `ChecadorConfig` is replaced later.
                    var serv = _servicioAsistencia;
                    var conf = ChecadorConfig;
                    // The save is started on the thread pool and not awaited, so loading continues
                    // immediately without waiting for it.
                    _ = Task.Run(async () => await serv.GuardarConfiguracionChecadorAsync(conf));
                }

                // A null stored start time becomes an empty filter string.
                HoraEntradaFiltro = ChecadorConfig.HoraEntradaEsperada ?? "";
                // A negative stored tolerance loads as 10 minutes; a saved zero is kept and
                // means no grace period.
                ToleranciaMinutosFiltro = ChecadorConfig.ToleranciaMinutos >= 0 ? ChecadorConfig.ToleranciaMinutos : 10;

                // These card labels read the config object just replaced, so they are raised again
                // here.
                OnPropertyChanged(nameof(EtiquetaTarjetaChecador));
                OnPropertyChanged(nameof(ValorTarjetaChecador));
                OnPropertyChanged(nameof(SubtextoTarjetaChecador));
            }
        }

        // =========================================================
        // SECCIÓN DE IMPRESORAS Y TERMINALES FÍSICAS
        // =========================================================

        public bool PuedeConfigurarHardware => _sesion.TienePermiso("config.impresoras");
        /// <summary>
        /// Both permission flags are evaluated on each read against the current session.
        /// </summary>
        public bool PuedeDisenarTickets => _sesion.TienePermiso("config.diseno_tickets");

        /// <summary>
        /// Without a register name, a generic station label is shown. Otherwise the register name
        /// is shown with its branch name.
        /// </summary>
        public string TerminalActualTexto => string.IsNullOrWhiteSpace(_sesion.CajaNombre) 
            ? "Estación General del Negocio" 
            : $"{_sesion.CajaNombre} ({_sesion.SucursalNombre})";

        /// <summary>
        /// Having a register depends only on the session's register id, not on its name.
        /// </summary>
        public bool TieneCajaAsignada => !string.IsNullOrWhiteSpace(_sesion.CajaId);

        /// <summary>
        /// This is an alias of `TieneCajaAsignada`, with no separate terminal check.
        /// </summary>
        public bool TieneTerminalVinculada => TieneCajaAsignada;

        // Propiedades auxiliares de Mercado Pago
        public string TipoVinculacionCuentaTexto
        {
            get
            {
                // Without a token the link type is "none", and `EsCuentaOAuth` is not consulted.
                if (!TieneCuentaMercadoPagoConectada) return "Sin cuenta";
                return EsCuentaOAuth ? "Vinculación (OAuth 2.0)" : "Access Token Manual";
            }
        }

        /// <summary>
        /// Any non-blank token counts as a connected account. The token itself is not validated
        /// here.
        /// </summary>
        public bool TieneCuentaMercadoPagoConectada => !string.IsNullOrWhiteSpace(TokenMercadoPago);
        
        public string EstadoCuentaOAuthTexto => TieneCuentaMercadoPagoConectada 
            ? "Cuenta de Mercado Pago Vinculada" 
            : "Sin cuenta de Mercado Pago vinculada";

        public string SubtituloCuentaOAuthTexto
        {
            get
            {
                if (!TieneCuentaMercadoPagoConectada)
                    return "Conecta tu cuenta para cobrar automáticamente con tarjetas en esta caja";
                // The sandbox flag only matters for this subtitle once a token is present.
                return ModoSandbox 
                    ? "Operando en Modo Pruebas (Sandbox)" 
                    : "Operando en Modo Producción (Cobros reales)";
            }
        }

        public bool TieneCambiosTokenPendientes
        {
            get
            {
                // A blank token reports no pending change, even if the original was non-blank, so
                // clearing the token is never flagged as pending.
                if (string.IsNullOrWhiteSpace(TokenMercadoPago)) return false;
                // Both sides are trimmed and compared ordinally. For example, " abc " against
                // "abc" is not a change, but "ABC" against "abc" is.
                return !string.Equals(
                    (TokenMercadoPago ?? string.Empty).Trim(),
                    (_tokenMercadoPagoOriginal ?? string.Empty).Trim(),
                    StringComparison.Ordinal);
            }
        }

        // Propiedades para Selección de Terminales (Point)
        public string PlaceholderSelectorTerminales => EstaBuscandoTerminales
            ? "Sincronizando terminales Point..."
            : "Sin terminales detectadas (Haz clic en Detectar)";

        /// <summary>
        /// This flag reflects the stored device id, independent of which terminal is currently
        /// selected in the list.
        /// </summary>
        public bool TieneTerminalPagoVinculada => !string.IsNullOrWhiteSpace(TerminalDeviceId);

        public bool TieneTerminalSeleccionada => TerminalSeleccionada != null;

        public bool EsMismaTerminalVinculada
        {
            get
            {
                // The ids are trimmed and compared case-insensitively, so "ABC1" and " abc1 "
                // count as the same terminal.
                if (TerminalSeleccionada != null && !string.IsNullOrWhiteSpace(TerminalDeviceId))
                {
                    return string.Equals(TerminalSeleccionada.DeviceId?.Trim(), TerminalDeviceId.Trim(), StringComparison.OrdinalIgnoreCase);
                }
                return false;
            }
        }

        /// <summary>
        /// Saving is allowed only when a terminal is selected that differs from the one already
        /// linked.
        /// </summary>
        public bool PuedeGuardarVinculacion => TerminalSeleccionada != null && !EsMismaTerminalVinculada;

        public string TextoBotonVincular => TieneTerminalPagoVinculada 
            ? "Cambiar a esta Terminal" 
            : "Vincular a esta Caja";

        public string TerminalSeleccionadaDetalleTexto
        {
            get
            {
                if (TerminalSeleccionada != null)
                {
                    if (!string.IsNullOrWhiteSpace(TerminalSeleccionada.Modelo))
                        return $"{TerminalSeleccionada.Nombre} ({TerminalSeleccionada.Modelo})";
                    return TerminalSeleccionada.Nombre;
                }
                return string.Empty;
            }
        }

        public string TerminalSeleccionadaIdTexto => TerminalSeleccionada?.DeviceId ?? string.Empty;
        
        /// <summary>
        /// A stored name wins. Otherwise the text depends on whether a device id exists: a generic
        /// label if it does, the "no terminal" text if not.
        /// </summary>
        public string TerminalNombreTexto => string.IsNullOrWhiteSpace(TerminalNombre) 
            ? (string.IsNullOrWhiteSpace(TerminalDeviceId) ? "(Sin terminal vinculada)" : "Terminal Point") 
            : TerminalNombre;

        public bool TieneTerminalesDetectadas => TerminalesDetectadas.Count > 0;
        /// <summary>
        /// The notice hides while a search is running, so it does not flash before results arrive.
        /// </summary>
        public bool MostrarAvisoSinTerminalesDetectadas => TerminalesDetectadas.Count == 0 && !EstaBuscandoTerminales;
        /// <summary>
        /// The null-forgiving operator is covered by the blank check in the same expression.
        /// </summary>
        public string DispositivoIdTexto => string.IsNullOrWhiteSpace(TerminalDeviceId) ? "(Sin terminal vinculada)" : TerminalDeviceId!;
        
        public string EstadoTerminalBancoTexto => string.IsNullOrWhiteSpace(TerminalDeviceId) 
            ? "Sin vincular" 
            : "Vinculada y Lista";
            
        public string VarianteEstadoTerminalBanco => string.IsNullOrWhiteSpace(TerminalDeviceId) 
            ? "advertencia" 
            : "exito";
            
        /// <summary>
        /// The icon follows the same blank-id test as the status text and variant above.
        /// </summary>
        public Wpf.Ui.Controls.SymbolRegular IconoEstadoTerminalBanco => string.IsNullOrWhiteSpace(TerminalDeviceId) 
            ? Wpf.Ui.Controls.SymbolRegular.Warning24 
            : Wpf.Ui.Controls.SymbolRegular.CheckmarkCircle24;

        public bool EsModoProduccion
        {
            get => !ModoSandbox;
            // Assigning sets `ModoSandbox` to the opposite only when the two differ. For example,
            // with sandbox on, setting production to true turns sandbox off, while setting it to
            // false leaves it unchanged.
            set
            {
                if (ModoSandbox == value) ModoSandbox = !value;
            }
        }

        /// <summary>
        /// The badge text, variant and icon all switch on `ModoSandbox` alone.
        /// </summary>
        public string TextoBadgeAmbiente => ModoSandbox ? "MODO PRUEBAS" : "PRODUCCION";
        public string VarianteBadgeAmbiente => ModoSandbox ? "advertencia" : "exito";
        
        public Wpf.Ui.Controls.SymbolRegular IconoBadgeAmbiente => ModoSandbox 
            ? Wpf.Ui.Controls.SymbolRegular.Warning24 
            : Wpf.Ui.Controls.SymbolRegular.ShieldCheckmark24;

        public string TituloAmbienteTexto => ModoSandbox ? "Transacciones Simuladas (Sandbox)" : "Transacciones Reales";
        public string MensajeAmbienteOperativo => ModoSandbox
            ? "Cobros ficticios de prueba. No se cobra dinero a las tarjetas ni se generan comisiones ni ingresos bancarios."
            : "Todos los cobros procesan cargos bancarios reales a los clientes y se depositan en tu cuenta de Mercado Pago.";

        // =========================================================
        // PROPIEDAD UI PARA ENMASCARAR EL TOKEN DE MERCADO PAGO
        // =========================================================
        public string TokenMercadoPagoEnmascarado
        {
            get
            {
                // A blank token shows a placeholder instead of a mask.
                if (string.IsNullOrWhiteSpace(TokenMercadoPago)) return "Sin credencial configurada";
                string val = TokenMercadoPago.Trim();
                // Tokens of up to 12 characters show only a fixed run of dots, so no characters
                // and no length are revealed.
                if (val.Length <= 12) return "••••••••";
                // Length here is over 12, so the first eight characters are always used and the
                // four-character branch is never reached.
                string primeros = val.Length >= 8 ? val.Substring(0, 8) : val.Substring(0, 4);
                string ultimos = val.Substring(val.Length - 4);
                // For a 20-character token, the first 8 and last 4 are shown with a fixed 8 dots
                // between them, whatever the hidden length.
                return $"{primeros}••••••••{ultimos}";
            }
        }

        // --- HELPERS PARA CONFIRMACIÓN USANDO MODAL MODERNO ---
        public Func<string, string, bool, string, string, Wpf.Ui.Controls.SymbolRegular?, bool> InterceptorModalConfirmacion { get; set; }

        /// <summary>
        /// When `InterceptorModalConfirmacion` is set, it answers instead of the modal and receives
        /// every argument unchanged.
        /// </summary>
        private bool ConfirmarAccion(string titulo, string mensaje, bool esDestructivo, string textoConfirmar, string textoCancelar, Wpf.Ui.Controls.SymbolRegular? icono = null)
        {
            if (InterceptorModalConfirmacion != null)
            {
                return InterceptorModalConfirmacion(titulo, mensaje, esDestructivo, textoConfirmar, textoCancelar, icono);
            }
            // Without an interceptor, the modern modal is shown with no owner window and its
            // answer is returned.
            return Controles.ModalConfirmacionGalneRen.Preguntar(
                titulo: titulo,
                mensaje: mensaje,
                esDestructivo: esDestructivo,
                textoConfirmar: textoConfirmar,
                textoCancelar: textoCancelar,
                owner: null,
                iconoPersonalizado: icono);
        }

        /// <summary>
        /// A notice is a confirmation with no cancel text and a fixed "Entendido" button. Its
        /// answer is ignored.
        /// </summary>
        private void MostrarAvisoAccion(string titulo, string mensaje, Wpf.Ui.Controls.SymbolRegular? icono = null)
        {
            if (InterceptorModalConfirmacion != null)
            {
                // The interceptor is given a null cancel text here even though its parameter type
                // is a non-nullable string.
                InterceptorModalConfirmacion(titulo, mensaje, false, "Entendido", null, icono);
                return;
            }
            // The modal's return value is discarded, because a notice offers only acknowledgement.
            Controles.ModalConfirmacionGalneRen.Preguntar(
                titulo: titulo,
                mensaje: mensaje,
                esDestructivo: false,
                textoConfirmar: "Entendido",
                textoCancelar: null,
                owner: null,
                iconoPersonalizado: icono);
        }
    }
}
