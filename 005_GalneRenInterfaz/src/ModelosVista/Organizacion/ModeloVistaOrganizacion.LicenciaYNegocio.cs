/*
 * Builds the licensing, business-data and local-hardware parts of the organization view model.
 * ActualizarMetricasLicencia reads the license service and the loaded branch, register and user
 * collections, then fills the display properties. The activation and deactivation commands call it
 * again after a successful change, so the cards show the new state. The clipboard and file
 * commands only fill ClaveLicenciaInput; ActivarLicenciaAsync is what sends the trimmed key to the
 * service. Business data is read from and written to two stores, the business repository and
 * per-business preference keys, and the printer and COM-port loaders rebuild their lists from the
 * operating system.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using GalneRen.Datos;
using GalneRen.Datos.Repositorios;
using GalneRen.Interfaz.Controles;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Interfaz.Servicios;
using GalneRen.Nucleo.Dominio.Constantes;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Dominio.Seguridad;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Seguridad;
using GalneRen.Nucleo.Utilidades;
using GalneRen.Perifericos;

namespace GalneRen.Interfaz.ModelosVista.Organizacion;

public partial class ModeloVistaOrganizacion
{
    #region Licenciamiento

    /// <summary>
    /// Recomputes every license-related display property from the current state of
    /// _servicioLicencia. Exactly one scenario branch runs, checked in priority order: commercial
    /// license, trial with InfoTrial present, Manipulada, Vencida, otherwise pending. So a licensed
    /// machine never shows trial texts, even if the service also reports trial mode.
    /// </summary>
    private void ActualizarMetricasLicencia()
    {
        // 1. Identificador de Hardware y Terminal (Ahora disponible en ambos modos: Trial y Comercial)
        HardwareIdTerminal = _servicioLicencia.HardwareIdActual;
        NombreEquipoFisico = Environment.MachineName;
        UsuarioWindowsFisico = Environment.UserName;
        EsModoPrueba = _servicioLicencia.EsModoPrueba;
        EstaLicenciado = _servicioLicencia.EstaLicenciado;
        // Computed apart from the scenario branches below, so it is true for both Manipulada and
        // Vencida whichever branch later sets the texts.
        LicenciaBloqueada = _servicioLicencia.Estado == EstadoLicencia.Manipulada || _servicioLicencia.Estado == EstadoLicencia.Vencida;

        // 2. Estado Actual, Vigencia y Trial Countdowns
        if (_servicioLicencia.EstaLicenciado)
        {
            // ESCENARIO A: Licencia comercial oficial activada
            PlanNombre = _servicioLicencia.PlanActual;
            SubtextoPlanActivo = _servicioLicencia.EsPerpetua
                ? "Licencia Activa (Permanente)"
                : $"Vigente hasta {ManejadorFechasGalneRen.AFechaLocal(_servicioLicencia.FechaVencimientoUtc):dd/MM/yyyy}";

            EstadoLicenciaTexto = "Licencia Activa";
            VigenciaLicenciaTexto = _servicioLicencia.EsPerpetua
                ? "Permanente (Sin vencimiento)"
                : ManejadorFechasGalneRen.AFechaLocal(_servicioLicencia.FechaVencimientoUtc).ToString("dd/MM/yyyy");

            // Reset trial counters for paid license
            DiasRestantesPrueba = 0;
            TicketsRestantesPrueba = 0;
            // A paid license shows both trial progress bars as full instead of leaving stale trial
            // percentages.
            ProgresoDiasPrueba = 100;
            ProgresoTicketsPrueba = 100;
        }
        else if (_servicioLicencia.EsModoPrueba && _servicioLicencia.InfoTrial is { } trial)
        {
            // ESCENARIO B: Corriendo en modo de prueba gratuito (Trial 30 días)
            var expDt = ManejadorFechasGalneRen.AFechaLocal(trial.FechaExpiracionUtc);
            DiasRestantesPrueba = trial.DiasRestantes;
            TicketsRestantesPrueba = trial.TicketsRestantes;
            TicketsEmitidosPrueba = trial.TicketsEmitidos;
            MaxTicketsPrueba = trial.MaximoTicketsPermitidos;

            // Calcular porcentajes de barras de progreso
            ProgresoDiasPrueba = Math.Clamp(((30.0 - trial.DiasRestantes) / 30.0) * 100.0, 0, 100);
            // Math.Max(1, ...) avoids dividing by zero when the maximum is 0. For example, 150
            // emitted of 500 allowed gives 30%, and any overshoot is clamped to 100.
            ProgresoTicketsPrueba = Math.Clamp(((double)trial.TicketsEmitidos / Math.Max(1, trial.MaximoTicketsPermitidos)) * 100.0, 0, 100);
            FechaExpiracionPruebaTexto = expDt.ToString("dd/MM/yyyy");

            // The plan name and subtitle embed the live counters, so they change each time this
            // method runs.
            PlanNombre = $"Periodo de Prueba ({trial.DiasRestantes} días restantes)";
            SubtextoPlanActivo = $"Expira: {expDt:dd/MM/yyyy} • {trial.TicketsRestantes} tickets restantes";

            EstadoLicenciaTexto = $"Modo de Prueba ({trial.DiasRestantes} días restantes)";
            VigenciaLicenciaTexto = $"Hasta {expDt:dd/MM/yyyy} ({trial.TicketsRestantes} tickets restantes)";
        }
        else if (_servicioLicencia.Estado == EstadoLicencia.Manipulada)
        {
            // ESCENARIO C: Bloqueo por Fraude / Reloj Retrocedido
            PlanNombre = "Prueba Bloqueada";
            SubtextoPlanActivo = "Reloj de Windows alterado";
            EstadoLicenciaTexto = "Manipulación de Fecha/Hora Detectada";
            VigenciaLicenciaTexto = "Bloqueado — Requiere Licencia Oficial";
            DiasRestantesPrueba = 0;
            TicketsRestantesPrueba = 0;
        }
        else if (_servicioLicencia.Estado == EstadoLicencia.Vencida)
        {
            // ESCENARIO D: Periodo de prueba venció
            PlanNombre = "Prueba Finalizada";
            SubtextoPlanActivo = "Requiere Activación Comercial";
            EstadoLicenciaTexto = "Periodo de Prueba Finalizado";
            VigenciaLicenciaTexto = "Requiere Activación Comercial";
            DiasRestantesPrueba = 0;
            TicketsRestantesPrueba = 0;
        }
        else
        {
            // ESCENARIO E: Sin periodo de prueba iniciado
            PlanNombre = _servicioLicencia.PlanActual;
            SubtextoPlanActivo = string.Empty;
            EstadoLicenciaTexto = "Pendiente de Activación";
            VigenciaLicenciaTexto = "Modo Evaluación";
            DiasRestantesPrueba = 0;
            TicketsRestantesPrueba = 0;
        }

        // Métricas de capacidad activa
        CajaAutorizadaTexto = _servicioLicencia.NumeroCajaAutorizado.ToString();

        // Uses the active add-ons list when it has entries. Otherwise the fallback text is chosen
        // in the same order as above: licensed, then trial, then no license.
        AddonsActivosTexto = _servicioLicencia.AddonsActivos.Count > 0
            ? string.Join(", ", _servicioLicencia.AddonsActivos)
            : (_servicioLicencia.EstaLicenciado ? "Estándar" : (_servicioLicencia.EsModoPrueba ? "Trial Caja 1 Completa" : "Ninguno (Requiere Licencia)"));

        // Sucursales
        MaxSucursales = _servicioLicencia.MaxSucursales;
        // Counts only branches that are active and not soft-deleted in the full _todasSucursales
        // list.
        SucursalesUsadas = _todasSucursales.Count(s => s.Activo && !s.EliminadoEn.HasValue);
        // A zero from the full list is retried against the displayed Sucursales collection with
        // the same filter, covering the case where only that collection has been loaded.
        if (SucursalesUsadas == 0) SucursalesUsadas = Sucursales.Count(s => s.Activo && !s.EliminadoEn.HasValue);
        MetricaSucursales = $"{SucursalesUsadas} / {MaxSucursales}";

        // Cajas
        MaxCajas = _servicioLicencia.MaxCajas;
        CajasUsadas = _todasCajas.Count(c => c.Activo && !c.EliminadoEn.HasValue);
        // Same two-step count for registers: the full list first, then the displayed Cajas
        // collection when the first count is zero.
        if (CajasUsadas == 0) CajasUsadas = Cajas.Count(c => c.Activo && !c.EliminadoEn.HasValue);

        // Acoplar campos leídos y vinculados vía binding
        EsCajaAdicional = _servicioLicencia.EstaLicenciado &&
                          _servicioLicencia.EsLicenciaCajaAdicional;
        // EsMonocaja and EsMulticaja both require a licensed server license and split on MaxCajas.
        // A value of 1 (or less) gives monocaja, and 3 gives multicaja, so at most one of the two
        // is true.
        EsMonocaja = _servicioLicencia.EstaLicenciado && _servicioLicencia.EsLicenciaServidor && !(_servicioLicencia.MaxCajas > 1);
        EsMulticaja = _servicioLicencia.EstaLicenciado && _servicioLicencia.EsLicenciaServidor && _servicioLicencia.MaxCajas > 1;

        // An additional-register license shows this terminal's authorized register number instead
        // of a used/max ratio.
        if (EsCajaAdicional)
        {
            EtiquetaTarjetaCajas = "ESTA TERMINAL";
            MetricaCajas = $"Caja #{_servicioLicencia.NumeroCajaAutorizado}";
            ModalidadCajasTexto = "Caja Adicional (Cliente LAN)";
        }
        else
        {
            EtiquetaTarjetaCajas = "CAJAS REGISTRADAS";
            MetricaCajas = $"{CajasUsadas} / {MaxCajas}";

            // The modality text repeats the licensed, trial, unlicensed order used for the
            // scenarios above.
            if (_servicioLicencia.EstaLicenciado)
            {
                ModalidadCajasTexto = _servicioLicencia.MaxCajas > 1
                    ? $"Multicaja ({_servicioLicencia.MaxCajas} cajas en red)"
                    : "Modalidad Monocaja";
            }
            else if (_servicioLicencia.EsModoPrueba)
            {
                ModalidadCajasTexto = $"Modo de Prueba ({_servicioLicencia.MaxCajas} cajas máx)";
            }
            else
            {
                ModalidadCajasTexto = "Sin Licencia";
            }
        }

        // Usuarios
        MaxUsuarios = _servicioLicencia.MaxUsuarios;
        UsuariosUsados = _todosUsuarios.Count(u => u.Activo && !u.EliminadoEn.HasValue);
        // Same fallback as branches and registers: if no active, non-deleted user is found in
        // _todosUsuarios, the displayed Usuarios collection is counted instead.
        if (UsuariosUsados == 0) UsuariosUsados = Usuarios.Count(u => u.Activo && !u.EliminadoEn.HasValue);
        MetricaUsuarios = $"{UsuariosUsados} / {MaxUsuarios}";

        // Soporte, Actualizaciones y Poliza Anual
        if (_servicioLicencia.EstaLicenciado)
        {
            // Support status applies only to licensed machines. A support end date is judged by
            // remaining days; without one, it is judged by whether the license is perpetual.
            if (_servicioLicencia.SoporteHastaUtc.HasValue)
            {
                var vigDt = ManejadorFechasGalneRen.AFechaLocal(_servicioLicencia.SoporteHastaUtc.Value);
                // A null remaining-day count becomes 0. That passes the >= 0 test and counts as
                // current, shown as "Quedan 0 días…", because only exactly 1 uses the singular
                // text.
                var diasSoporte = _servicioLicencia.DiasRestantesSoporte ?? 0;
                if (diasSoporte >= 0)
                {
                    SoporteEsVigente = true;
                    SoporteVigenteTexto = $"Vigente hasta {vigDt:dd/MM/yyyy}";
                    DetalleSoporteTexto = diasSoporte == 1
                        ? "Queda 1 día de soporte y actualizaciones"
                        : $"Quedan {diasSoporte} días de soporte y actualizaciones";
                }
                else
                {
                    SoporteEsVigente = false;
                    SoporteVigenteTexto = $"Póliza Concluida ({vigDt:dd/MM/yyyy})";
                    DetalleSoporteTexto = "Tu software de cobro sigue activo de por vida. Consulta renovación de póliza";
                }
            }
            else
            {
                // With no support date, a perpetual license counts as current and any other
                // licensed plan shows "Sin Póliza".
                SoporteEsVigente = _servicioLicencia.EsPerpetua;
                SoporteVigenteTexto = _servicioLicencia.EsPerpetua ? "Vigente (Base)" : "Sin Póliza";
                DetalleSoporteTexto = "Uso de software comercial garantizado";
            }
        }
        else
        {
            SoporteEsVigente = false;
            SoporteVigenteTexto = "No Aplica (Modo Evaluación)";
            DetalleSoporteTexto = "Soporte exclusivo para licencias comerciales";
        }
    }

    /// <summary>
    /// Copies this machine's hardware ID to the clipboard. It tries three sources in order: the
    /// already loaded property, the license service, then GeneradorHardwareId. The first non-blank
    /// value is kept in HardwareIdTerminal, so later copies skip the lookups.
    /// </summary>
    [RelayCommand]
    public void CopiarHardwareId()
    {
        try
        {
            // Asegurar que tenemos el ID estable cargado antes de copiar
            if (string.IsNullOrWhiteSpace(HardwareIdTerminal))
            {
                HardwareIdTerminal = _servicioLicencia.HardwareIdActual;
            }

            if (string.IsNullOrWhiteSpace(HardwareIdTerminal))
            {
                HardwareIdTerminal = GeneradorHardwareId.ObtenerHardwareId();
            }

            if (!string.IsNullOrWhiteSpace(HardwareIdTerminal))
            {
                // The success flags and message are set only after SetText returns. If the
                // clipboard call throws, the catch shows an error and CopiadoExitoso is left as it
                // was.
                System.Windows.Clipboard.SetText(HardwareIdTerminal);
                CopiadoExitoso = true;
                EsErrorActivacion = false;
                MensajeResultadoActivacion = "Hardware ID copiado al portapapeles. Ya puedes pegarlo (Ctrl+V) para proporcionarlo a tu proveedor.";
                MostrarExito("Hardware ID copiado al portapapeles. Proporciónalo a tu proveedor para emitir tu clave de activación.");
            }
            else
            {
                MostrarError("No se pudo obtener el identificador de esta máquina.");
            }
        }
        catch
        {
            // No romper la UI si el portapapeles está bloqueado por otra app
            MostrarError("No se pudo copiar al portapapeles. Selecciona y copia manualmente.");
        }
    }

    /// <summary>
    /// Fills the key field from clipboard text. A null clipboard result becomes an empty string, so
    /// blank or non-text contents take the error branch instead of throwing.
    /// </summary>
    [RelayCommand]
    public void PegarLicencia()
    {
        try
        {
            // Trimming here removes surrounding whitespace and line breaks picked up when copying
            // the key.
            var textoPortapapeles = System.Windows.Clipboard.GetText()?.Trim() ?? "";
            if (!string.IsNullOrWhiteSpace(textoPortapapeles))
            {
                ClaveLicenciaInput = textoPortapapeles;
                EsErrorActivacion = false;
                MensajeResultadoActivacion = "Clave de activación pegada del portapapeles. Presiona 'Activar Licencia Ahora'.";
            }
            else
            {
                EsErrorActivacion = true;
                MensajeResultadoActivacion = "El portapapeles no contiene texto. Copia primero la clave de activación oficial.";
            }
        }
        catch
        {
            // Control defensivo interno
        }
    }

    /// <summary>
    /// Loads the whole content of a chosen file, trimmed, as the activation key text. Cancelling
    /// the dialog changes nothing, and any read error is shown in the activation message instead of
    /// escaping the command.
    /// </summary>
    [RelayCommand]
    public void CargarArchivoLicencia()
    {
        try
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Seleccionar Archivo de Licencia GalneRen",
                Filter = "Licencia GalneRen (*.lic)|*.lic|Todos los archivos (*.*)|*.*",
                DefaultExt = ".lic"
            };

            if (dialog.ShowDialog() == true)
            {
                var textoArchivo = File.ReadAllText(dialog.FileName).Trim();
                if (!string.IsNullOrWhiteSpace(textoArchivo))
                {
                    ClaveLicenciaInput = textoArchivo;
                    EsErrorActivacion = false;
                    MensajeResultadoActivacion = "Archivo de licencia '" + Path.GetFileName(dialog.FileName) + "' cargado correctamente. Presiona 'Activar Licencia Ahora'.";
                }
                else
                {
                    EsErrorActivacion = true;
                    MensajeResultadoActivacion = "El archivo de licencia seleccionado está vacío.";
                }
            }
        }
        catch (Exception ex)
        {
            EsErrorActivacion = true;
            MensajeResultadoActivacion = "Error al leer el archivo de licencia: " + ex.Message;
        }
    }

    /// <summary>
    /// Refreshes the metrics and clears any previous key, message and error flag before showing the
    /// modal, so a reopened modal never shows the last attempt.
    /// </summary>
    [RelayCommand]
    public void AbrirModalActivarLicencia()
    {
        ActualizarMetricasLicencia();
        ClaveLicenciaInput = string.Empty;
        MensajeResultadoActivacion = string.Empty;
        EsErrorActivacion = false;
        ModalActivarLicenciaVisible = true;
    }

    [RelayCommand]
    public void CerrarModalActivarLicencia()
    {
        ModalActivarLicenciaVisible = false;
    }

    /// <summary>
    /// Sends the trimmed key to the license service. On success it refreshes the metrics and the
    /// main window badge, then closes the modal; on failure it leaves the modal open with the
    /// service message.
    /// </summary>
    [RelayCommand]
    public async Task ActivarLicenciaAsync()
    {
        // 1. Validar el campo de entrada e ignorar espacios de pegado de Windows
        if (string.IsNullOrWhiteSpace(ClaveLicenciaInput))
        {
            EsErrorActivacion = true;
            MensajeResultadoActivacion = "Ingresa o pega tu clave de activación oficial.";
            return;
        }

        // 2. Activar mediante el servicio de licenciamiento
        var resultado = await _servicioLicencia.ActivarLicenciaAsync(ClaveLicenciaInput.Trim());

        if (resultado.IsExito)
        {
            EsErrorActivacion = false;
            // The service's own message is preferred, and a fixed success text is used only when
            // it is null.
            MensajeResultadoActivacion = resultado.Mensaje ?? "Licencia oficial activada con éxito.";

            // Refrescar tarjetas y panel de estado en vivo
            ActualizarMetricasLicencia();

            // Actualizar el indicador de licencia de la ventana principal
            if (System.Windows.Application.Current.MainWindow is VentanaPrincipal vp)
            {
                // The badge is refreshed only when the main window is a VentanaPrincipal; any
                // other main window is skipped without error.
                vp.ActualizarBadgeLicencia();
            }

            MostrarExito(MensajeResultadoActivacion);

            // Cerrar la ventana modal tras 1.2s para que el cajero vea el éxito
            await Task.Delay(1200);
            // The wait happens before hiding, so the success message stays visible in the modal
            // for 1.2 seconds.
            ModalActivarLicenciaVisible = false;
        }
        else
        {
            EsErrorActivacion = true;
            // The error flag switches the message to error styling, and the typed key is kept so
            // it can be corrected.
            MensajeResultadoActivacion = resultado.Mensaje;
        }
    }

    /// <summary>
    /// Removes the license in a fixed order of gates: admin check, open-shift check, user
    /// confirmation, then the service call. Each gate returns early with a notice, so nothing is
    /// changed unless all pass.
    /// </summary>
    [RelayCommand]
    public async Task DesactivarLicenciaAsync()
    {
        // [RBAC] Solo Administradores autorizan remover la licencia de este equipo
        var rolLower = _sesion.RolClave?.ToLowerInvariant();
        // A user counts as admin either through TieneRol for Superadmin or Admin, or when the
        // lower-cased RolClave equals the description of either role. This covers sessions whose
        // role is only known by its text key.
        bool esAdmin = _sesion.TieneRol(RolUsuario.Superadmin) ||
                       _sesion.TieneRol(RolUsuario.Admin) ||
                       rolLower == RolUsuario.Superadmin.ObtenerDescripcion() ||
                       rolLower == RolUsuario.Admin.ObtenerDescripcion();

        if (!esAdmin)
        {
            ModalConfirmacionGalneRen.MostrarAviso(
                "Acción No Permitida", 
                "Solo un usuario con rol de Administrador tiene autorización para desactivar la licencia de este equipo.");
            return;
        }

        // [SEGURIDAD COBRO] Verificar si hay un turno de caja abierto
        if (_servicioCaja != null && !string.IsNullOrWhiteSpace(_sesion.CajaId))
        {
            // The shift check runs only when a register service and a CajaId are present. A failed
            // lookup (IsExito false) does not block deactivation; only a successful lookup that
            // returns an active shift does.
            var resTurno = await _servicioCaja.ObtenerTurnoActivoAsync(_sesion.CajaId);
            if (resTurno.IsExito && resTurno.Datos != null)
            {
                ModalConfirmacionGalneRen.MostrarAviso(
                    "Turno de Cobro Abierto",
                    "Esta computadora tiene un turno de cobro abierto en este momento.\n\n" +
                    "Para poder desactivar la licencia de forma segura, primero debes realizar el Corte de Caja (Corte Z) y cerrar el turno.\n\n" +
                    "Esto garantiza que el dinero en efectivo del cajón y las ventas del turno queden debidamente cuadrados y registrados.");
                return;
            }
        }

        // Construir mensaje de confirmación con contexto del trial si corresponde
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("¿Deseas remover la licencia oficial de esta computadora?");
        sb.AppendLine();
        sb.AppendLine("Al desactivarla:");
        sb.AppendLine("• Toda la información de tu negocio (ventas, catálogo, inventario y clientes) permanece 100% segura y protegida en tu base de datos.");

        var trialInfo = _servicioLicencia.InfoTrial;
        // The "back to trial" line is shown only when trial info exists, is valid, and has both
        // days and tickets left. In every other case the message says the trial has ended.
        if (trialInfo != null && trialInfo.EsValido && trialInfo.DiasRestantes > 0 && trialInfo.TicketsRestantes > 0)
        {
            sb.AppendLine($"• Este equipo volverá temporalmente al modo de prueba ({trialInfo.DiasRestantes} días restantes y hasta {trialInfo.TicketsRestantes} tickets).");
        }
        else
        {
            sb.AppendLine("• El periodo de prueba de 30 días de este equipo ya ha concluido, por lo que la emisión de cobros se detendrá temporalmente hasta activar una nueva licencia.");
        }

        sb.AppendLine("• Esta computadora quedará disponible para ingresar y activar una nueva clave de licencia en cualquier momento.");

        // If the user declines, the method returns before contacting the service and the license
        // stays as it was.
        if (!Confirmar("Desactivar Licencia Oficial", sb.ToString(), true, "Desactivar Licencia", "Conservar Licencia")) return;

        var res = await _servicioLicencia.DesactivarLicenciaAsync();
        if (res.IsExito)
        {
            // Refrescar texto de la ventana y campana en tiempo real
            ActualizarMetricasLicencia();
            // After a successful removal the metrics are recomputed, so the cards fall back to the
            // trial or pending scenario, and the main window badge is refreshed the same way as on
            // activation.
            if (System.Windows.Application.Current.MainWindow is VentanaPrincipal mw) mw.ActualizarBadgeLicencia();

            MostrarExito("[OK] Licencia oficial removida correctamente.");
        }
        else MostrarError(res.Mensaje);
    }


    #endregion

    #region Datos del negocio

    /// <summary>Catálogo de giros de negocio para el selector de Configuración.</summary>
    public IReadOnlyList<GalneRen.Nucleo.Dominio.Constantes.InfoGiroNegocio> GirosNegocioDisponibles
        => GalneRen.Nucleo.Dominio.Constantes.GirosNegocioGalneRen.Lista;

    /// <summary>Indica si hay una imagen de logotipo seleccionada válida en disco.</summary>
    public bool TieneLogo => !string.IsNullOrWhiteSpace(NegocioLogoPath) && File.Exists(NegocioLogoPath);
    /// <summary>
    /// Exposes the regime catalog directly for the fiscal regime selector.
    /// </summary>
    public IReadOnlyList<OpcionCatalogoSat> RegimenesFiscalesDisponibles => CatalogosSatCFDI.RegimenesFiscales;

    /// <summary>
    /// Loads business fields from the repository and then the giro, address and ticket footer from
    /// preferences. _cargandoDatosOrganizacion stays true for the whole load, and the finally block
    /// resets it even if a repository call throws.
    /// </summary>
    private async Task CargarDatosNegocioAsync()
    {
        _cargandoDatosOrganizacion = true;
        try
        {
            var negocioId = _sesion.NegocioId;
            var negocio = await _repositorioNegocio.ObtenerNegocioAsync(negocioId);
            if (negocio != null)
            {
                // Null entity fields become empty strings so the bound text fields never receive
                // null.
                NegocioNombre = negocio.Nombre ?? string.Empty;
                NegocioRazonSocial = negocio.RazonSocial ?? string.Empty;
                NegocioRfc = negocio.Rfc ?? string.Empty;
                NegocioCodigoPostal = negocio.CodigoPostal ?? string.Empty;
                // A blank stored regime is shown as "612" instead of an empty selection.
                NegocioRegimenFiscal = string.IsNullOrWhiteSpace(negocio.RegimenFiscal) ? "612" : negocio.RegimenFiscal;
                NegocioTelefono = negocio.Telefono ?? string.Empty;

                NegocioLogoPath = negocio.LogoPath ?? string.Empty;
                // TieneLogo is computed from NegocioLogoPath and the file on disk, so it must be
                // notified by hand after the path changes.
                OnPropertyChanged(nameof(TieneLogo));
            }

            // Preferences are keyed by business ID, so they are skipped when the session has none,
            // even though the entity lookup above still ran.
            if (!string.IsNullOrEmpty(negocioId))
            {
                // Cargar giro de negocio persistido (default "General" si no existe)
                var giroPersistido = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, "negocio_giro");
                // The stored key is passed through the catalog lookup and its Clave is kept, so
                // the selector always holds a catalog key.
                NegocioGiro = GalneRen.Nucleo.Dominio.Constantes.GirosNegocioGalneRen.ObtenerPorClave(giroPersistido).Clave;

                // Cargar dirección y mensaje pie de ticket
                var direccionPersistida = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, "negocio_direccion");
                NegocioDireccion = direccionPersistida ?? string.Empty;

                var mensajePie = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, "ticket_mensaje_pie");
                // A blank or missing footer falls back to the default thank-you text.
                TicketMensajePie = !string.IsNullOrWhiteSpace(mensajePie)
                    ? mensajePie
                    : "!Gracias por su compra!";
            }

            // Raised again after the preference loads, so it also fires when no business entity
            // was found.
            OnPropertyChanged(nameof(TieneLogo));
        }
        finally
        {
            _cargandoDatosOrganizacion = false;
        }
    }

    /// <summary>
    /// Saves the form back to the same two stores it was loaded from. It first cancels
    /// _ctsAutoGuardadoRegimen, if set, then re-reads the entity and overwrites its fields, so it
    /// writes only when that entity still exists.
    /// </summary>
    [RelayCommand]
    public async Task GuardarDatosNegocioAsync()
    {
        _ctsAutoGuardadoRegimen?.Cancel();
        try
        {
            // GuardandoDatosNegocio is cleared in the finally block, so the saving indicator
            // resets on both success and error.
            GuardandoDatosNegocio = true;

            var negocioId = _sesion.NegocioId;
            var negocio = await _repositorioNegocio.ObtenerNegocioAsync(negocioId);
            if (negocio != null)
            {
                negocio.Nombre = NegocioNombre?.Trim() ?? string.Empty;
                // Si no hay razón social capturada, se usa el nombre comercial.
                negocio.RazonSocial = string.IsNullOrWhiteSpace(NegocioRazonSocial)
                    ? NegocioNombre?.Trim() ?? string.Empty
                    : NegocioRazonSocial.Trim();
                // A blank RFC is stored as null; otherwise it is trimmed and upper-cased, so "
                // abc010101xy1 " is stored as "ABC010101XY1".
                negocio.Rfc = string.IsNullOrWhiteSpace(NegocioRfc) ? null : NegocioRfc.Trim().ToUpperInvariant();
                negocio.CodigoPostal = NegocioCodigoPostal?.Trim();
                negocio.RegimenFiscal = NegocioRegimenFiscal?.Trim();
                negocio.Telefono = NegocioTelefono?.Trim();

                // A blank logo path is stored as null, not as an empty string.
                negocio.LogoPath = string.IsNullOrWhiteSpace(NegocioLogoPath) ? null : NegocioLogoPath.Trim();

                await _repositorioNegocio.ActualizarNegocioAsync(negocio);
            }

            if (!string.IsNullOrEmpty(negocioId))
            {
                // Persistir giro de negocio en catálogo de preferencias
                await _repositorioPreferencias.GuardarPreferenciaAsync(
                    negocioId, "negocio_giro",
                    GalneRen.Nucleo.Dominio.Constantes.GirosNegocioGalneRen.ObtenerPorClave(NegocioGiro).Clave);

                // Persistir dirección y mensaje pie de ticket
                await _repositorioPreferencias.GuardarPreferenciaAsync(
                    negocioId, "negocio_direccion",
                    NegocioDireccion?.Trim() ?? string.Empty);

                await _repositorioPreferencias.GuardarPreferenciaAsync(
                    negocioId, "ticket_mensaje_pie",
                    TicketMensajePie?.Trim() ?? string.Empty);
            }

            // The success message is reached only if every repository and preference call above
            // finished without throwing.
            MostrarExito("[OK] Datos del negocio y pie de ticket guardados exitosamente.");
        }
        catch (Exception ex)
        {
            MostrarError($"Error al guardar datos del negocio: {ex.Message}");
        }
        finally
        {
            GuardandoDatosNegocio = false;
        }
    }

    /// <summary>
    /// Copies the chosen image into a per-user folder under
    /// LocalApplicationData\GalneRen\Imagenes\Negocio and points the business at that copy. It also
    /// stores the copy's bytes as Base64 under "logo_negocio_base64". Cancelling the dialog does
    /// nothing.
    /// </summary>
    [RelayCommand]
    public async Task SeleccionarLogoAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Seleccionar Logotipo del Negocio",
            Filter = "Imágenes (*.png;*.jpg;*.jpeg;*.webp)|*.png;*.jpg;*.jpeg;*.webp|Todos los archivos (*.*)|*.*",
            Multiselect = false
        };

        if (dialog.ShowDialog() == true)
        {
            try
            {
                var rutaOrigen = dialog.FileName;

                // Ruta de destino segura local
                var carpetaNeg = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "GalneRen",
                    "Imagenes",
                    "Negocio");

                // The folder is created on first use, so the copy below does not fail on a new
                // machine.
                if (!Directory.Exists(carpetaNeg))
                {
                    Directory.CreateDirectory(carpetaNeg);
                }

                var extension = Path.GetExtension(rutaOrigen);
                // The name uses the local time to the second plus the original extension, so a
                // ".png" source becomes logo_<timestamp>.png. Overwrite is enabled, so a second
                // pick within the same second with the same extension replaces that file.
                var nombreDestino = $"logo_{DateTime.Now:yyyyMMddHHmmss}{extension}";
                var rutaDestino = Path.Combine(carpetaNeg, nombreDestino);

                // Copiar archivo físico al destino
                File.Copy(rutaOrigen, rutaDestino, true);

                // Actualizar ViewModel y UI
                NegocioLogoPath = rutaDestino;
                // The view model and UI are updated before the database write, so the new logo
                // shows even if the entity is not found.
                OnPropertyChanged(nameof(TieneLogo));

                // Persistir cambio automático en la DB de negocio
                var negocioId = _sesion.NegocioId;
                var negocio = await _repositorioNegocio.ObtenerNegocioAsync(negocioId);
                if (negocio != null)
                {
                    negocio.LogoPath = rutaDestino;
                    await _repositorioNegocio.ActualizarNegocioAsync(negocio);

                    // [LOGO BASE64] Persistir el logo también como Base64
                    // en preferencias locales, sin depender exclusivamente de rutas físicas.
                    try
                    {
                        // The Base64 copy is read from the copied file, not the source. A failure
                        // here is swallowed and does not undo the path saved just above.
                        var bytesLogo = await File.ReadAllBytesAsync(rutaDestino);
                        var logoBase64 = Convert.ToBase64String(bytesLogo);
                        await _repositorioPreferencias.GuardarPreferenciaAsync(negocio.NegocioId, "logo_negocio_base64", logoBase64);
                    }
                    catch
                    {
                        // Fallo silencioso de guardado base64 (no crítico)
                    }
                }

                MostrarExito("[OK] Logotipo actualizado y asociado al negocio.");
            }
            catch (Exception ex)
            {
                MostrarError($"Error al cargar imagen del logotipo: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Clears the logo in three places in order: the view model path, the entity's LogoPath (set to
    /// null), and the Base64 preference (set to an empty string). A failure on the preference write
    /// is ignored.
    /// </summary>
    [RelayCommand]
    public async Task EliminarLogoAsync()
    {
        try
        {
            NegocioLogoPath = string.Empty;
            OnPropertyChanged(nameof(TieneLogo));

            var negocioId = _sesion.NegocioId;
            var negocio = await _repositorioNegocio.ObtenerNegocioAsync(negocioId);
            if (negocio != null)
            {
                negocio.LogoPath = null;
                await _repositorioNegocio.ActualizarNegocioAsync(negocio);

                // [LOGO BASE64] Limpiar también el logo codificado en preferencias locales
                try
                {
                    await _repositorioPreferencias.GuardarPreferenciaAsync(negocio.NegocioId, "logo_negocio_base64", string.Empty);
                }
                catch
                {
                    // Fallo silencioso
                }
            }

            MostrarExito("[OK] Logotipo removido correctamente.");
        }
        catch (Exception ex)
        {
            MostrarError($"Error al eliminar logotipo: {ex.Message}");
        }
    }

    #endregion

    #region Hardware y configuración de red

    /// <summary>
    /// Testing the printer is disabled while a printer test is running.
    /// </summary>
    public bool PuedeProbarImpresora => !ProbandoImpresoraCaja;
    /// <summary>
    /// Both type checks ignore case. Any scale type other than "Ninguna", including an empty value,
    /// counts as active.
    /// </summary>
    public bool FormCajaBasculaEsSerial => string.Equals(FormCajaBasculaTipo, "SerialCOM", StringComparison.OrdinalIgnoreCase);
    public bool FormCajaBasculaEsActiva => !string.Equals(FormCajaBasculaTipo, "Ninguna", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Testing the scale requires an active scale type and no scale test in progress.
    /// </summary>
    public bool PuedeProbarBascula => !ProbandoBasculaCaja && FormCajaBasculaEsActiva;

    /// <summary>
    /// Rebuilds the printer list with a fixed "Predeterminada del Sistema" entry first, then the
    /// installed printers. If enumeration throws, the list keeps only that first entry.
    /// </summary>
    private void CargarImpresorasSistema()
    {
        ImpresorasDisponibles.Clear();
        ImpresorasDisponibles.Add("Predeterminada del Sistema");
        try
        {
            foreach (string impresora in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
            {
                ImpresorasDisponibles.Add(impresora);
            }
        }
        catch { }
    }

    /// <summary>
    /// Rebuilds the COM port list from the ports the system reports. If none are found or
    /// enumeration throws, COM1–COM4 are added so the selector is never empty.
    /// </summary>
    private void CargarPuertosComSistema()
    {
        PuertosComDisponibles.Clear();
        try
        {
            string[] ports = System.IO.Ports.SerialPort.GetPortNames();
            foreach (string port in ports)
            {
                PuertosComDisponibles.Add(port);
            }
        }
        catch { }
        if (PuertosComDisponibles.Count == 0)
        {
            PuertosComDisponibles.Add("COM1");
            PuertosComDisponibles.Add("COM2");
            PuertosComDisponibles.Add("COM3");
            PuertosComDisponibles.Add("COM4");
        }
    }
    #endregion
}
