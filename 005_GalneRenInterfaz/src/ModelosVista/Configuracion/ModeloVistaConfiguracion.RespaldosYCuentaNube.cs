using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using GalneRen.Datos.Repositorios;
using GalneRen.Interfaz.Controles;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.DTOs.DisenoCobro;
using GalneRen.Nucleo.Dominio.Constantes;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;
using Serilog;
using System.Timers;
using System.IO;

namespace GalneRen.Interfaz.ModelosVista.Configuracion;

/// <summary>
/// ModeloVista para la pantalla de Configuración del sistema.
/// Gestiona la lectura y escritura de preferencias en la base de datos.
/// </summary>
public partial class ModeloVistaConfiguracion : ModeloVistaBase, IDisposable, IActivableVista
{
    /// <summary>Obtiene el nombre comercial amigable del procesador del equipo desde el Registro de Windows, o desde variables de entorno como respaldo.</summary>
    private static string ObtenerNombreProcesador()
    {
        try
        {
            // Buscamos el nombre en el Registro de Windows: HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0
            var nombreRegistro = Microsoft.Win32.Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0",
                "ProcessorNameString",
                null)?.ToString();

            // The registry value is used first. If it is blank or missing, the environment
            // variable is tried next.
            if (!string.IsNullOrWhiteSpace(nombreRegistro))
            {
                // Pulimos excesos de espacios en blanco (común en procesadores Intel/AMD)
                var nombreLimpio = System.Text.RegularExpressions.Regex.Replace(nombreRegistro.Trim(), @"\s+", " ");
                var nucleos = System.Environment.ProcessorCount;
                // The core count is the number of logical processors seen by the process. It is
                // omitted when there is only one.
                return nucleos > 1 ? $"{nombreLimpio} ({nucleos} núcleos)" : nombreLimpio;
            }

            // Respaldo: Variables de entorno estándar de Windows
            var nombreEntorno = System.Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
            if (!string.IsNullOrWhiteSpace(nombreEntorno))
            {
                var nucleos = System.Environment.ProcessorCount;
                return nucleos > 1 ? $"{nombreEntorno.Trim()} ({nucleos} núcleos)" : nombreEntorno.Trim();
            }
        }
        catch { }

        // Respaldo definitivo: número de núcleos y arquitectura del proceso
        var arq = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
        // This never fails. For example, on 8 cores x64 it gives "8 núcleos (x64)".
        return $"{System.Environment.ProcessorCount} núcleos ({arq})";
    }

    /// <summary>Obtiene los detalles combinados de procesador y memoria RAM del equipo.</summary>
    private static string ObtenerProcesadorYRam()
    {
        var cpu = ObtenerNombreProcesador();
        var ram = ObtenerMemoriaRam();

        // This compares against the exact "N/D" that ObtenerMemoriaRam returns on failure, so the
        // two literals must match.
        if (ram != "N/D" && !string.IsNullOrWhiteSpace(ram))
        {
            return cpu + " • " + ram;
        }

        return cpu;
    }


    /// <summary>Obtiene la memoria RAM total disponible del equipo (TotalAvailableMemoryBytes).</summary>
    private static string ObtenerMemoriaRam()
    {
        try
        {
            // Obtenemos la memoria total disponible instalada en el sistema
            var gcInfo = System.GC.GetGCMemoryInfo();
            // This is the memory the GC sees as available to the process, which can be lower than
            // the installed RAM when a limit applies.
            var memoriaTotalBytes = gcInfo.TotalAvailableMemoryBytes;
            if (memoriaTotalBytes > 0)
            {
                // For example, 17,179,869,184 bytes divided by 1024³ gives "16.0 GB RAM". The
                // separator follows the current culture.
                var memoriaGb = System.Math.Round(memoriaTotalBytes / (1024.0 * 1024.0 * 1024.0), 1);
                return $"{memoriaGb:N1} GB RAM";
            }
        }
        catch { }

        return "N/D";
    }

    /// <summary>Obtiene el tiempo transcurrido desde que la máquina física o virtual se encendió.</summary>
    private static string ObtenerTiempoActividad()
    {
        try
        {
            // TickCount64 counts milliseconds since the system started, using 64 bits so it does
            // not wrap around.
            var uptime = System.TimeSpan.FromMilliseconds(System.Environment.TickCount64);
            if (uptime.TotalDays >= 1)
            {
                // Whole days come from TotalDays, while hours and minutes are the leftover parts.
                // For example, 26h5m gives "1d 2h 5m".
                return $"{(int)uptime.TotalDays}d {uptime.Hours}h {uptime.Minutes}m";
            }
            // Under one day the days are omitted, for example "3h 7m".
            return $"{uptime.Hours}h {uptime.Minutes}m";
        }
        catch
        {
            return "N/D";
        }
    }

    private async Task CargarConfiguracionDisenoCobroAsync()
    {
        try
        {
            if (_catalogoPlantillasDisenoCobro != null)
            {
                // The list is cleared before it is refilled, so reloading does not duplicate the
                // templates.
                PlantillasDisenoDisponibles.Clear();
                var plantillas = _catalogoPlantillasDisenoCobro.ObtenerPlantillas();
                foreach (var plantilla in plantillas)
                {
                    PlantillasDisenoDisponibles.Add(plantilla);
                }
            }

            if (_servicioDisenoCobro != null)
            {
                var preferencia = await _servicioDisenoCobro.ObtenerPreferenciaActualAsync(_sesion.NegocioId);
                PreferenciaDisenoCobro = preferencia;
                ClavePlantillaDisenoSeleccionada = preferencia.ClavePlantilla;
                TopeAccesosRapidosDiseno = preferencia.TopeAccesosRapidos;

                NotificarTodasPropiedadesDiseno();
                // This call is not awaited, so banner errors do not reach the catch block below.
                CargarBannersPublicidadAsync();
            }
        }
        catch (Exception ex)
        {
            MostrarMensaje("Error al cargar diseño de cobro: " + ex.Message, false);
        }
    }

    // ========================================================
    // PROPIEDADES CALCULADAS DE ESTADO
    // ========================================================

    /// <summary>Indica si hay alguna operación de respaldo activa.</summary>
    public bool EstaOcupadoRespaldo => EstaGenerandoRespaldo || EstaRestaurandoRespaldo;

    /// <summary>True si no hay ninguna operación activa, habilitando botones de respaldo.</summary>
    public bool PuedeOperarRespaldos => !EstaOcupadoRespaldo;

    /// <summary>True si hay al menos un respaldo en el historial local.</summary>
    public bool TieneHistorialRespaldos => HistorialRespaldos.Count > 0;

    private async Task RegistrarUltimaSincronizacionExitosaAsync()
    {
        var ahoraUtc = DateTime.UtcNow;
        // This format uses 24-hour time, while ActualizarEstadoDesdeStream uses a 12-hour "tt"
        // format for the same text.
        UltimaSincronizacionTexto = ahoraUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
        
        if (!string.IsNullOrWhiteSpace(_sesion.NegocioId))
        {
            // The time is stored in UTC with the round-trip "O" format so it can be parsed back
            // exactly.
            await _repositorioPreferencias.GuardarPreferenciaAsync(
                _sesion.NegocioId,
                "sync_ultima_sincronizacion_utc",
                ahoraUtc.ToString("O"));
        }
    }

    /// <summary>Indica si el negocio tiene contratado un plan comercial activo (prueba, básico o completo).</summary>
    public bool TieneLicenciaNube => TienePlanCloudActivo || (_servicioLicencia != null && (_servicioLicencia.TieneAddon("nube") || _servicioLicencia.TieneAddon("cloud")));

    /// <summary>Texto corto para la etiqueta de Licencia en la pantalla de Configuración (nombre del plan o add-on).</summary>
    public string TextoBadgeLicenciaNube
    {
        get
        {
            // The plan name takes priority. Otherwise the add-on text is shown, or the notice that
            // a license is required.
            if (TienePlanCloudActivo && !string.IsNullOrWhiteSpace(NombrePlanCloud))
            {
                return NombrePlanCloud;
            }
            return TieneLicenciaNube ? "Add-on Incluido" : "Requiere Licencia";
        }
    }

    /// <summary>Variante visual del badge: exito (Activo) o advertencia (Requiere Licencia).</summary>
    public string VarianteBadgeLicenciaNube
    {
        get
        {
            return TieneLicenciaNube ? "exito" : "advertencia";
        }
    }

    /// <summary>
    /// True si el botón de Sincronizar debe estar habilitado en la interfaz:
    /// 1. El negocio tiene una licencia con el add-on 'nube' activo.
    /// 2. El toggle (SyncHabilitado) está activado.
    /// 3. Existe un API Token válido.
    /// 4. No está realizando pruebas de conexión ni sincronizando en este momento.
    /// </summary>
    public bool PuedeSincronizarNube => TieneLicenciaNube && SyncHabilitado && TieneTokenNube && !EstaSincronizando && !EstaProbandoConexion;

    /// <summary>
    /// True si el botón de Probar Conexión debe estar habilitado.
    /// 1. El add-on está activo.
    /// 2. El toggle está encendido.
    /// 3. Hay un token registrado.
    /// 4. No está sincronizando ni haciendo pruebas.
    /// </summary>
    public bool PuedeProbarConexionNube => TieneLicenciaNube && SyncHabilitado && TieneTokenNube && !EstaSincronizando && !EstaProbandoConexion;

    /// <summary>Consulta silenciosa al endpoint resumen-dashboard de GalneRen Cloud para:
    /// 1. Obtener el estado comercial (trial/active), nombre del plan y días de prueba restantes.
    /// 2. Actualizar los conteos remotos de productos, categorías, unidades, clientes, proveedores y tickets.
    /// </summary>
    public async Task ConsultarEstadoCuentaCloudAsync()
    {
        if (string.IsNullOrWhiteSpace(ApiToken))
        {
            // Without a token the plan is marked inactive and no request is made. The online flag
            // and the stored counts stay as they were.
            TienePlanCloudActivo = false;
            NombrePlanCloud = string.Empty;
            ResumenDatosNube = "Inicia sesión para consultar";
            return;
        }
        try
        {
            // Only a 2xx response updates the plan, the counts and the online flag. On an error
            // status, a timeout or invalid JSON every one of them keeps its previous value, and
            // the empty catch means the caller never sees the failure.
            var urlBase = GalneRen.Nucleo.Dominio.Constantes.ConfiguracionNubeGalneRen.ResolverUrlApi(ApiUrl).TrimEnd('/');
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", ApiToken.Trim());
            using var resp = await http.GetAsync($"{urlBase}/api/v1/negocios/resumen-dashboard");

            if (resp.IsSuccessStatusCode)
            {
                using var stream = await resp.Content.ReadAsStreamAsync();
                using var doc = await System.Text.Json.JsonDocument.ParseAsync(stream);
                var root = doc.RootElement;

                // 1. Sección "negocio" -> Estado comercial y nombre del plan
                if (root.TryGetProperty("negocio", out var elNegocio))
                {
                    // A missing "suscripcion_estado" becomes an empty string, which matches
                    // neither "prueba" nor "activa", so the plan is treated as inactive.
                    var estado = elNegocio.TryGetProperty("suscripcion_estado", out var elEstado) ? (elEstado.GetString() ?? "") : "";
                    var planNombre = elNegocio.TryGetProperty("plan_nombre", out var elPlanNombre) ? (elPlanNombre.GetString() ?? "Plan Cloud") : "Plan Cloud";
                    // GetInt32 throws if the field is null or not an integer. The empty catch then
                    // swallows that, and the rest of the response is dropped, "resumen" included.
                    var diasPrueba = elNegocio.TryGetProperty("dias_restantes_prueba", out var elDias) ? elDias.GetInt32() : 0;

                    var tienePlanActivo = estado.Equals("prueba", StringComparison.OrdinalIgnoreCase) || estado.Equals("activa", StringComparison.OrdinalIgnoreCase);
                    
                    TienePlanCloudActivo = tienePlanActivo;
                    // The remaining days are appended only during a trial with days above zero.
                    // For example, a plan name "Básico" with 12 days gives "Básico (12d)", while
                    // with 0 days it is just "Básico".
                    NombrePlanCloud = estado.Equals("prueba", StringComparison.OrdinalIgnoreCase) && diasPrueba > 0 
                        ? $"{planNombre} ({diasPrueba}d)" 
                        : planNombre;

                    // Persistir en preferencias locales para caché offline
                    if (!string.IsNullOrWhiteSpace(_sesion.NegocioId))
                    {
                        // This stores the active-plan flag per business, so the last known state
                        // is kept on disk and not lost with the session. It is skipped when there
                        // is no business id.
                        await _repositorioPreferencias.GuardarPreferenciaAsync(_sesion.NegocioId, "sync_plan_cloud_activo", tienePlanActivo ? "true" : "false");
                    }
                }

                // 2. Sección "resumen" -> Conteos de productos, clientes, proveedores y tickets
                if (root.TryGetProperty("resumen", out var elResumen))
                {
                    var pcProds = elResumen.TryGetProperty("total_productos", out var p1) ? p1.GetInt32() : 0;
                    var pcCats = elResumen.TryGetProperty("total_categorias", out var p2) ? p2.GetInt32() : 0;
                    var pcUnids = elResumen.TryGetProperty("total_unidades", out var p3) ? p3.GetInt32() : 0;
                    var pcClis = elResumen.TryGetProperty("total_clientes", out var p4) ? p4.GetInt32() : 0;
                    var pcProvs = elResumen.TryGetProperty("total_proveedores", out var p5) ? p5.GetInt32() : 0;
                    var pcTickets = elResumen.TryGetProperty("total_tickets", out var p6) ? p6.GetInt32() : 0;

                    CloudTotalProductos = pcProds;
                    CloudTotalCategorias = pcCats;
                    CloudTotalUnidades = pcUnids;
                    CloudTotalClientes = pcClis;
                    CloudTotalProveedores = pcProvs;
                    CloudTotalTickets = pcTickets;

                    // Categories and units are stored in their properties but left out of this
                    // summary line.
                    ResumenDatosNube = $"{pcProds} productos · {pcClis} clientes · {pcProvs} proveedores · {pcTickets} ventas";
                }

                // This is set once the response was successful, even when neither "negocio" nor
                // "resumen" is present. The badges are raised by hand because they are computed
                // from EstaEnLinea.
                EstaEnLinea = true;
                EstadoConexionTexto = "Conectado a GalneRen Cloud";
                OnPropertyChanged(nameof(VarianteEstadoNube));
                OnPropertyChanged(nameof(TextoBadgeEstadoNube));
            }
        }
        catch { }
    }

    /// <summary>Variante visual de color para el indicador de estado de la nube (exito, advertencia, neutro).</summary>
    public string VarianteEstadoNube
    {
        get
        {
            // The order matters: a missing token is checked before the license and the toggle.
            if (!TieneTokenNube)
            {
                return "neutro"; // Sin vincular
            }

            if (!TieneLicenciaNube || !SyncHabilitado)
            {
                return "neutro"; // Sin licencia o desactivado
            }

            return !EstaEnLinea ? "advertencia" : "exito"; // Verde = En Línea, Naranja = Sin conexión
        }
    }

    /// <summary>Texto corto descriptivo del estado de la nube basado en licencia, toggle y token.</summary>
    public string TextoBadgeEstadoNube
    {
        get
        {
            if (!TieneTokenNube)
            {
                return "SIN VINCULAR";
            }

            if (!TieneLicenciaNube)
            {
                return "SIN LICENCIA";
            }

            if (!SyncHabilitado)
            {
                return "DESACTIVADO";
            }

            return !EstaEnLinea ? "SIN CONEXIÓN" : "CONECTADO";
        }
    }

    /// <summary>Texto formateado para mostrar la cantidad de eventos pendientes de sincronización en el badge.</summary>
    public string TextoEventosPendientesBadge => $"{EventosPendientes} pendientes";

    /// <summary>
    /// The badges are computed properties, so they are raised by hand after the fields are updated.
    /// </summary>
    private void ActualizarEstadoDesdeStream(GalneRen.Nucleo.Contratos.EstadoSyncNubeInfo estado)
    {
        EventosPendientes = estado.EventosPendientes;
        EstaEnLinea = estado.EstaEnLinea;
        EstaSincronizando = estado.EstaSincronizando;

        EstadoConexionTexto = estado.EstaEnLinea ? "Conectado a GalneRen Cloud" : "Sin conexión nube";
        // Without a last-sync time, "Pendiente" is shown.
        UltimaSincronizacionTexto = estado.UltimaSincronizacion.HasValue
            ? estado.UltimaSincronizacion.Value.ToLocalTime().ToString("dd/MM/yyyy hh:mm tt")
            : "Pendiente";
            
        OnPropertyChanged(nameof(VarianteEstadoNube));
        OnPropertyChanged(nameof(TextoBadgeEstadoNube));
        OnPropertyChanged(nameof(TextoEventosPendientesBadge));
    }

    // ========================================================
    // COMANDOS DE RESPALDO Y RESTAURACIÓN
    // ========================================================

    /// <summary>
    /// Comando para generar un respaldo de seguridad (.mixbak).
    /// Abre el diálogo para guardar el archivo y ejecuta el respaldo en segundo plano.
    /// </summary>
    [RelayCommand]
    public async Task CrearRespaldoAsync()
    {
        // Only an ongoing creation blocks this. A restore in progress does not.
        if (EstaGenerandoRespaldo) return;

        var rutaPredeterminada = _servicioRespaldo.ObtenerCarpetaPredeterminadaRespaldos();
        var dialogoSalvar = new SaveFileDialog
        {
            Title = "Guardar Copia de Seguridad GalneRen",
            Filter = "Copia de Seguridad GalneRen (*.mixbak)|*.mixbak|Archivo Comprimido ZIP (*.zip)|*.zip",
            FileName = $"GalneRen_Respaldo_{DateTime.Now:yyyyMMdd_HHmmss}.mixbak",
            InitialDirectory = rutaPredeterminada
        };

        // This returns if the dialog is cancelled or closed, before any busy state is set.
        if (dialogoSalvar.ShowDialog() != true) return;

        EstaGenerandoRespaldo = true;
        MensajeProgresoRespaldo = "Preparando datos del respaldo...";
        // This hides any earlier message before the new result is shown.
        TieneMensaje = false;

        try
        {
            Log.Information("[Respaldo] Iniciando creación de respaldo .mixbak en {Ruta}", dialogoSalvar.FileName);

            var progreso = new Progress<string>(msg =>
            {
                MensajeProgresoRespaldo = msg;
            });

            var resultado = await _servicioRespaldo.CrearRespaldoAsync(dialogoSalvar.FileName, progreso);

            if (resultado.IsExito && resultado.Datos != null)
            {
                Log.Information("[Respaldo] Completado exitosamente en {Ruta}", resultado.Datos.RutaArchivo);
                // The history is reloaded only on success.
                MostrarMensaje($"[OK] Respaldo generado con éxito ({resultado.Datos.TamanoFormateado}). Archivo: {resultado.Datos.NombreArchivo}", true);
                await ActualizarInfoRespaldosAsync();
            }
            else
            {
                Log.Warning("[Respaldo] Error al generar respaldo: {Mensaje}", resultado.Mensaje);
                MostrarMensaje("[ERROR] " + resultado.Mensaje, false);
            }
        }
        catch (Exception ex)
        {
            // The file path is logged with the exception to help diagnose write failures.
            Log.Error(ex, "[Respaldo] Excepción al generar respaldo en {Ruta}", dialogoSalvar.FileName);
            MostrarMensaje("Error al generar respaldo: " + ex.Message, false);
        }
        finally
        {
            EstaGenerandoRespaldo = false;
            MensajeProgresoRespaldo = string.Empty;
        }
    }

    /// <summary>
    /// Comando para restaurar un respaldo desde la ruta local seleccionada.
    /// Realiza validaciones, pide doble confirmación y procesa la restauración.
    /// </summary>
    [RelayCommand]
    public async Task RestaurarRespaldoAsync()
    {
        // This checks both operations, unlike CrearRespaldoAsync, which only checks its own flag.
        if (EstaOcupadoRespaldo) return;

        var dialogoAbrir = new OpenFileDialog
        {
            Title = "Seleccionar Copia de Seguridad GalneRen para Restaurar",
            Filter = "Copia de Seguridad GalneRen (*.mixbak)|*.mixbak|Archivo Comprimido ZIP (*.zip)|*.zip",
            InitialDirectory = _servicioRespaldo.ObtenerCarpetaPredeterminadaRespaldos(),
            CheckFileExists = true
        };

        if (dialogoAbrir.ShowDialog() != true) return;

        await EjecutarRestauracionDesdeRutaAsync(dialogoAbrir.FileName);
    }

    /// <summary>
    /// Restaura la base de datos del negocio a partir de un archivo del historial de respaldos.
    /// </summary>
    [RelayCommand]
    public async Task RestaurarDesdeHistorialAsync(GalneRen.Nucleo.Dominio.DTOs.DtoArchivoRespaldo archivo)
    {
        if (archivo == null || string.IsNullOrWhiteSpace(archivo.RutaCompleta) || EstaOcupadoRespaldo) return;
        await EjecutarRestauracionDesdeRutaAsync(archivo.RutaCompleta);
    }

    private async Task EjecutarRestauracionDesdeRutaAsync(string rutaArchivo)
    {
        // EjecutarRestauracionDesdeRutaAsync does not check the busy flag itself, so each caller
        // must test EstaOcupadoRespaldo before calling it.
        EstaRestaurandoRespaldo = true;
        MensajeProgresoRestauracion = "Verificando archivo de respaldo...";
        TieneMensaje = false;

        try
        {
            // 1. Inspección y Verificación de Manifiesto
            var inspeccion = await _servicioRespaldo.InspeccionarRespaldoAsync(rutaArchivo);
            // This inspection runs before anything is shown to the user, so a damaged or foreign
            // file is rejected without asking for confirmation.
            if (!inspeccion.EsExitoso || inspeccion.Datos == null)
            {
                MostrarMensaje("[ERROR] " + inspeccion.Mensaje, false);
                return;
            }

            var manifiesto = inspeccion.Datos;

            // 2. Confirmación de seguridad con el usuario (Doble Check)
            var avisoRestauracion = $"Estás a punto de restaurar la información de tu negocio desde la copia de seguridad:\n\n" +
                                    $"• Negocio: {manifiesto.NegocioNombre}\n" +
                                    $"• Fecha del Respaldo: {manifiesto.FechaLocal}\n" +
                                    $"• Catálogo: {manifiesto.TotalProductos:N0} productos\n" +
                                    $"• Ventas Registradas: {manifiesto.TotalTickets:N0} tickets\n" +
                                    $"• Tamaño: {manifiesto.TamanoFormateado}\n\n" +
                                    $"AVISO DE SEGURIDAD: Los datos actuales de esta computadora serán reemplazados por la copia seleccionada. " +
                                    $"El sistema creará automáticamente un respaldo preventivo de tu información actual antes de restaurar.\n\n" +
                                    $"¿Deseas proceder con la restauración de datos?";

            var confirmoRestaurar = GalneRen.Interfaz.Controles.ModalConfirmacionGalneRen.Preguntar(
                titulo: "Restaurar Copia de Seguridad",
                mensaje: avisoRestauracion,
                esDestructivo: true,
                textoConfirmar: "Restaurar Ahora",
                textoCancelar: "Cancelar");

            // If the user cancels, the finally block still runs, so the busy flag and the progress
            // text are reset.
            if (!confirmoRestaurar) return;

            // 3. Ejecutar la restauración con reporte de progreso
            var progreso = new Progress<string>(msg =>
            {
                MensajeProgresoRestauracion = msg;
            });

            // The progress callback is raised on the UI thread, because Progress<T> captures the
            // synchronization context that is current when it is created here.
            var resultado = await _servicioRespaldo.RestaurarRespaldoAsync(rutaArchivo, progreso);

            if (resultado.EsExitoso && resultado.Datos != null)
            {
                var restOk = resultado.Datos;
                Log.Information("[Respaldo] Restauracion completada con exito para {Negocio}", restOk.NegocioNombre);

                // 4. Mensaje de éxito y sugerencia de reinicio
                var mensajeExito = $"¡Copia de seguridad restaurada con éxito!\n\n" +
                                   $"• Negocio: {restOk.NegocioNombre}\n" +
                                   $"• Productos: {restOk.TotalProductos:N0}\n" +
                                   $"• Tickets: {restOk.TotalTickets:N0}\n\n" +
                                   $"Se creó una copia preventiva de tus datos anteriores en:\n{System.IO.Path.GetFileName(restOk.RutaCopiaPreventiva)}\n\n" +
                                   $"Para que todas las pantallas y turnos se sincronicen con la información restaurada, es necesario reiniciar GalneRen.\n\n" +
                                   $"¿Deseas reiniciar el programa ahora?";

                var deseaReiniciar = GalneRen.Interfaz.Controles.ModalConfirmacionGalneRen.Preguntar(
                    titulo: "Restauración Completada",
                    mensaje: mensajeExito,
                    esDestructivo: false,
                    textoConfirmar: "Reiniciar Ahora",
                    textoCancelar: "Cerrar y Reiniciar Después");

                // When the user restarts, the history is not reloaded, because the process is
                // about to shut down.
                if (deseaReiniciar)
                {
                    ReiniciarAplicacion();
                }
                else
                {
                    MostrarMensaje("[OK] Copia restaurada exitosamente para '" + restOk.NegocioNombre + "'. Recuerda reiniciar GalneRen para ver los cambios.", true);
                    await ActualizarInfoRespaldosAsync();
                }
            }
            else
            {
                Log.Warning("[Respaldo] Error en restauracion: {Mensaje}", resultado.Mensaje);
                MostrarMensaje("[ERROR] " + resultado.Mensaje, false);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[Respaldo] Excepción al restaurar respaldo desde {Ruta}", rutaArchivo);
            // The exception text is only written to the log. The user sees a generic message here,
            // unlike the backup-creation path, which shows ex.Message.
            MostrarMensaje("No se pudo completar la restauración del respaldo. Revisa el registro técnico.", false);
        }
        finally
        {
            EstaRestaurandoRespaldo = false;
            MensajeProgresoRestauracion = string.Empty;
        }
    }

    /// <summary>
    /// Abre el explorador de archivos de Windows mostrando la carpeta donde se almacenan los respaldos.
    /// </summary>
    [RelayCommand]
    public void AbrirCarpetaRespaldos()
    {
        try
        {
            var carpeta = _servicioRespaldo.ObtenerCarpetaPredeterminadaRespaldos();
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = carpeta,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MostrarMensaje("No se pudo abrir la carpeta de respaldos: " + ex.Message, false);
        }
    }

    /// <summary>
    /// Reinicia la aplicación: lanza una nueva instancia y cierra la actual.
    /// </summary>
    [RelayCommand]
    public void ReiniciarAplicacion()
    {
        try
        {
            var rutaEjecutable = System.Environment.ProcessPath;
            if (!string.IsNullOrEmpty(rutaEjecutable))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = rutaEjecutable,
                    UseShellExecute = true
                });
            }
            
            // Shutdown runs even when the executable path is unknown, so the app can close without
            // a new instance starting.
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            MostrarMensaje("Error al reiniciar la aplicación: " + ex.Message, false);
        }
    }

    /// <summary>
    /// Consulta el historial reciente de respaldos y la fecha del último respaldo.
    /// </summary>
    private async Task ActualizarInfoRespaldosAsync()
    {
        try
        {
            var fechaRes = await _servicioRespaldo.ObtenerFechaUltimoRespaldoAsync();
            // Both a failed query and a missing date give "Sin respaldos previos".
            if (fechaRes.IsExito && fechaRes.Datos.HasValue)
            {
                FechaUltimoRespaldo = fechaRes.Datos.Value.ToString("dd/MM/yyyy hh:mm tt");
            }
            else
            {
                FechaUltimoRespaldo = "Sin respaldos previos";
            }

            // Cargar historial local
            var listRes = await _servicioRespaldo.ListarRespaldosLocalesAsync();
            // On failure the previous history stays in place, but TieneHistorialRespaldos is still
            // raised afterwards.
            if (listRes.IsExito && listRes.Datos != null)
            {
                HistorialRespaldos.Clear();
                // Only the five newest backups are shown.
                foreach (var r in listRes.Datos.OrderByDescending(r => r.FechaCreacion).Take(5))
                {
                    HistorialRespaldos.Add(r);
                }
            }
            OnPropertyChanged(nameof(TieneHistorialRespaldos));
        }
        catch
        {
            // If an exception is thrown, the cloud query below still runs.
            FechaUltimoRespaldo = "No disponible";
        }

        // Actualizar también el estado y el resumen de datos en la nube al abrir/refrescar Configuración
        if (TieneTokenNube)
        {
            await ConsultarEstadoCuentaCloudAsync();
        }
    }

    // ========================================================
    // VINCULACIÓN DE CUENTA EN LA NUBE (GALNEREN-API)
    // ========================================================

    /// <summary>
    /// Abre el asistente de creación de cuenta en la nube con datos prellenados desde el negocio local (nombre, RFC, teléfono, sucursal).
    /// </summary>
    [RelayCommand]
    public async Task RegistrarCuentaNubeAsync()
    {
        var urlApi = GalneRen.Nucleo.Dominio.Constantes.ConfiguracionNubeGalneRen.ResolverUrlApi(ApiUrl);
        var negocioId = _sesion.NegocioId;

        // Without a business id neither lookup is made, and the session values are used as
        // fallbacks.
        var negLocal = string.IsNullOrWhiteSpace(negocioId) ? null : await _repositorioNegocio.ObtenerNegocioAsync(negocioId);
        var sucLocal = string.IsNullOrWhiteSpace(negocioId) ? null : await _repositorioNegocio.ObtenerSucursalPrincipalAsync(negocioId);

        var modal = new ModalVinculacionNubeGalneRen(
            urlApi,
            modoRegistro: true,
            negocioIdDesktop: negLocal?.NegocioId ?? negocioId,
            nombreNegocio: negLocal?.Nombre ?? _sesion.NegocioNombre,
            rfcNegocio: negLocal?.Rfc,
            telefonoNegocio: negLocal?.Telefono,
            nombreSucursal: sucLocal?.Nombre ?? _sesion.SucursalNombre,
            prefijoSucursal: sucLocal?.Prefijo ?? "S01",
            nombreResponsable: _sesion.UsuarioNombre);

        var ok = modal.ShowDialog();
        // The modal is treated as cancelled if it returns without a token, even when the user
        // confirmed.
        if (ok != true || string.IsNullOrWhiteSpace(modal.TokenGenerado)) return;

        await AplicarSesionNubeVinculadaAsync(modal, urlApi);
    }

    /// <summary>
    /// Abre el modal de inicio de sesión para negocios que ya tienen cuenta GalneRen Cloud.
    /// </summary>
    [RelayCommand]
    public async Task VincularCuentaNubeAsync()
    {
        var urlApi = GalneRen.Nucleo.Dominio.Constantes.ConfiguracionNubeGalneRen.ResolverUrlApi(ApiUrl);
        var modal = new ModalVinculacionNubeGalneRen(urlApi, false);
        var ok = modal.ShowDialog();

        if (ok != true || string.IsNullOrWhiteSpace(modal.TokenGenerado)) return;

        await AplicarSesionNubeVinculadaAsync(modal, urlApi);
    }

    private async Task AplicarSesionNubeVinculadaAsync(ModalVinculacionNubeGalneRen modal, string urlApi)
    {
        if (string.IsNullOrWhiteSpace(modal.TokenGenerado)) return;

        ApiToken = modal.TokenGenerado!;
        ApiUrl = !string.IsNullOrWhiteSpace(modal.UrlServidor) ? modal.UrlServidor.Trim() : urlApi;
        if (!string.IsNullOrWhiteSpace(modal.EmailIngresado))
            CuentaNubeEmail = modal.EmailIngresado;

        // Without a business in the session the credentials are saved under "predeterminado".
        var idNegocio = !string.IsNullOrWhiteSpace(_sesion.NegocioId) ? _sesion.NegocioId : "predeterminado";
        // The token is persisted before the account status is queried, so it is stored even if
        // that query fails.
        await _repositorioPreferencias.GuardarPreferenciaAsync(idNegocio, "sync_api_token", ApiToken);
        
        if (!string.IsNullOrWhiteSpace(modal.RefreshTokenGenerado))
        {
            ApiRefreshToken = modal.RefreshTokenGenerado;
            // The refresh token is replaced only when a new one arrives. Otherwise the previously
            // stored value is kept.
            await _repositorioPreferencias.GuardarPreferenciaAsync(idNegocio, "sync_api_refresh_token", ApiRefreshToken);
        }

        await _repositorioPreferencias.GuardarPreferenciaAsync(idNegocio, "sync_api_url", ApiUrl);
        // Any earlier manual stop is reset to "false" when an account is linked.
        await _repositorioPreferencias.GuardarPreferenciaAsync(idNegocio, "sync_vpn_detenido_manual", "false");
        if (!string.IsNullOrWhiteSpace(CuentaNubeEmail))
        {
            await _repositorioPreferencias.GuardarPreferenciaAsync(idNegocio, "sync_api_email", CuentaNubeEmail);
        }

        // Consultar el plan comercial y los datos de la nube recién vinculada
        await ConsultarEstadoCuentaCloudAsync();

        // Si tiene la licencia de nube activa, se habilita la sincronización
        if (TieneLicenciaNube)
        {
            SyncHabilitado = true;
        }
        else
        {
            SyncHabilitado = false;
        }

        OnPropertyChanged(nameof(TieneTokenNube));
        OnPropertyChanged(nameof(TieneEnlaceNubeConfigurado));
        OnPropertyChanged(nameof(VarianteEstadoNube));
        OnPropertyChanged(nameof(TextoBadgeEstadoNube));
        MostrarMensaje("[OK] Cuenta " + CuentaNubeEmail + " vinculada correctamente con GalneRen Cloud.", true);

        // The initial connection test runs only for licensed accounts, after the sync flag has
        // been set.
        if (TieneLicenciaNube)
        {
            // Lanzar la prueba de conexión inicial
            await ProbarConexionAsync();
        }
    }
}
