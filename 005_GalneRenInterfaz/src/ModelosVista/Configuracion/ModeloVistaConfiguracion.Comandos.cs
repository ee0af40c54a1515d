using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Nucleo.Aplicacion.AplicacionOrquestadores;
using GalneRen.Nucleo.Aplicacion.Comandos;
using GalneRen.Nucleo.Dominio.Entidades;
using Wpf.Ui.Controls;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace GalneRen.Interfaz.ModelosVista.Configuracion;

/// <summary>
/// Comandos de ModeloVistaConfiguracion, agrupados por área funcional.
/// </summary>
public partial class ModeloVistaConfiguracion
{
    // =======================================================================
    //  Impuestos
    // =======================================================================

    [RelayCommand]
    private void AbrirCarpetaPublicidad()
    {
        // The folder lives next to the executable and is created on demand, so opening it never
        // fails for a missing directory.
        var carpeta = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            "Publicidad");

        Directory.CreateDirectory(carpeta);

        // UseShellExecute is required to open a folder path; without it Process.Start tries to run
        // the directory as a program.
        Process.Start(new ProcessStartInfo
        {
            FileName = carpeta,
            UseShellExecute = true
        });
    }

    [RelayCommand]
    private void AplicarPlantillaRapidaImpuesto(string? claveClasificacion)
    {
        if (string.IsNullOrWhiteSpace(claveClasificacion))
        {
            AgregarMensaje("Selecciona una plantilla válida de impuesto.", "Impuestos", TipoMensajeInfoBar.Warning);
            return;
        }

        // The message list is refreshed even on failure, because the attempt itself may have added
        // or cleared tax messages.
        var aplicadas = TryAplicarTasaClasificacion(claveClasificacion);
        RaisePropertyChanged(nameof(MensajesImpuestoVisual));

        if (!aplicadas)
        {
            AgregarMensaje("No se encontró una clasificación de impuesto vigente para la plantilla seleccionada.",
                "Impuestos", TipoMensajeInfoBar.Warning);
            return;
        }

        // A missing business tax counts as 0%, which then goes through the range check like any
        // other rate.
        var tasaNegocio = ImpuestoNegocioPorClasificacion?.TasaPorcentaje ?? 0m;
        var fueraDeRango = TasaImpuestoFueraDeRango(tasaNegocio);
        // The template stays applied even when out of range; the user only gets a warning and must
        // correct it before saving.
        if (fueraDeRango)
        {
            AgregarMensaje(
                $"Plantilla aplicada ({tasaNegocio}%), pero la tasa está fuera del rango permitido ({MinRangoTasaIva}% - {MaxRangoTasaIva}%). Corrígela antes de guardar.",
                "Impuestos", TipoMensajeInfoBar.Warning);
            return;
        }

        AgregarMensaje("Plantilla rápida aplicada correctamente.", "Impuestos", TipoMensajeInfoBar.Success);
    }

    [RelayCommand]
    private void IniciarEdicionImpuesto(Impuesto? impuesto)
    {
        if (impuesto is null)
        {
            AgregarMensaje("El impuesto seleccionado no es válido.", "Impuestos", TipoMensajeInfoBar.Error);
            return;
        }

        // Catalog taxes are read-only here; only manual taxes can enter edit mode.
        if (!impuesto.EsManual)
        {
            AgregarMensaje("Solo los impuestos manuales pueden editarse. Los impuestos de catálogo SAT se actualizan automáticamente.",
                "Impuestos", TipoMensajeInfoBar.Warning);
            return;
        }

        impuesto.EnEdicion = true;
        RaisePropertyChanged(nameof(ImpuestosVisuales));
    }

    [RelayCommand]
    private void CancelarEdicionImpuesto()
    {
        // Cancelling discards unsaved edits by reloading the collection instead of undoing field
        // by field.
        RecargarColeccionImpuestos();
        RaisePropertyChanged(nameof(ImpuestosVisuales));
    }

    [RelayCommand]
    private async Task GuardarNuevoImpuestoAsync()
    {
        NombreNuevoImpuesto = NombreNuevoImpuesto?.Trim() ?? "";
        // The rate is rounded to 4 decimals before validation, so 12.34565 becomes 12.3457 and is
        // checked at that value.
        TasaNuevoImpuesto = decimal.Round(TasaNuevoImpuesto, 4, MidpointRounding.AwayFromZero);

        var minVal = TasaMinimaImpuestoManual;
        var maxVal = TasaMaximaImpuestoManual;

        if (string.IsNullOrWhiteSpace(NombreNuevoImpuesto))
        {
            AgregarMensaje("Debes capturar el nombre del impuesto manual.", "Impuestos", TipoMensajeInfoBar.Warning);
            return;
        }

        // Zero means no mode was chosen; it falls back to a flat percentage rate, which is also
        // written back to the bound property.
        if (ModoNuevoImpuesto == 0)
        {
            ModoNuevoImpuesto = (int)ModoImpuesto.TasaPorcentajePlano;
        }

        switch ((ModoImpuesto)ModoNuevoImpuesto)
        {
            case ModoImpuesto.TasaPorcentajePlano:
                // Only the flat percentage mode checks the rate against the manual min/max; the
                // other modes accept any rate value.
                if (TasaNuevoImpuesto < minVal || TasaNuevoImpuesto > maxVal)
                {
                    AgregarMensaje(
                        $"La tasa del impuesto manual debe estar entre {minVal.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)} y {maxVal.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)} para su categoría.",
                        "Impuestos",
                        TipoMensajeInfoBar.Warning);
                    return;
                }
                break;

            case ModoImpuesto.TasaPorUnidad:
                if (string.IsNullOrWhiteSpace(NuevoUnidadMedidaImpuesto))
                {
                    AgregarMensaje("Debes especificar la unidad de medida (ej. Litro, Paquete).", "Impuestos", TipoMensajeInfoBar.Warning);
                    return;
                }
                break;

            case ModoImpuesto.Porcentajes:
                if (string.IsNullOrWhiteSpace(NuevoMapOperacionesImpuesto))
                {
                    AgregarMensaje("Debes especificar los porcentajes por tipo de operación.", "Impuestos", TipoMensajeInfoBar.Warning);
                    return;
                }
                try
                {
                    // The parse only checks that the text is valid JSON; the document is thrown
                    // away and its shape is not checked.
                    var _ = System.Text.Json.JsonDocument.Parse(NuevoMapOperacionesImpuesto);
                }
                catch
                {
                    AgregarMensaje("El mapa de operaciones debe ser un JSON válido (ej. {\"SalidaVenta\": 0.08}).", "Impuestos", TipoMensajeInfoBar.Warning);
                    return;
                }
                break;

            case ModoImpuesto.FactorPrecioIva:
                if (string.IsNullOrWhiteSpace(NuevoMapFactoresImpuesto))
                {
                    AgregarMensaje("Debes especificar la tabla de factores por rango.", "Impuestos", TipoMensajeInfoBar.Warning);
                    return;
                }
                try
                {
                    var _ = System.Text.Json.JsonDocument.Parse(NuevoMapFactoresImpuesto);
                }
                catch
                {
                    AgregarMensaje("La tabla de factores debe tener un formato JSON válido.", "Impuestos", TipoMensajeInfoBar.Warning);
                    return;
                }
                break;

            // Exempt taxes need no extra data, so they pass straight through.
            case ModoImpuesto.Exento:
                break;
        }

        // A blank operations map is sent as null rather than as an empty string.
        var mapConfigJson = string.IsNullOrWhiteSpace(NuevoMapOperacionesImpuesto)
            ? null
            : NuevoMapOperacionesImpuesto;

        // A new Guid is created on every save, so each successful call stores a separate tax.
        var ok = await _crearImpuestoManual.EjecutarAsync(
            Guid.NewGuid(),
            NombreNuevoImpuesto,
            NuevoDescripcionImpuesto,
            TasaNuevoImpuesto,
            (ModoImpuesto)ModoNuevoImpuesto,
            NuevoUnidadMedidaImpuesto,
            MapToJsonOrNull(NuevoMapOperacionesImpuesto),
            NuevoMapFactoresImpuesto,
            mapConfigJson);

        if (!ok)
        {
            AgregarMensaje("No se pudo guardar el impuesto manual.", "Impuestos", TipoMensajeInfoBar.Error);
            return;
        }

        AgregarMensaje("Impuesto manual guardado correctamente.", "Impuestos", TipoMensajeInfoBar.Success);
        // Reload before clearing the form, so the list shows the new tax while the inputs reset.
        RecargarImpuestos();
        LimpiarNuevoImpuesto();
    }

    [RelayCommand]
    private async Task EstablecerPredeterminadoAsync(Impuesto? impuesto)
    {
        if (impuesto is null)
        {
            AgregarMensaje("El impuesto seleccionado no es válido.", "Impuestos", TipoMensajeInfoBar.Error);
            return;
        }

        var ok = await _establecerImpuestoPredeterminado.EjecutarAsync(impuesto);

        if (!ok)
        {
            AgregarMensaje("No se pudo establecer el impuesto como predeterminado. Verifica que esté activo y que su tasa sea válida.",
                "Impuestos", TipoMensajeInfoBar.Error);
            return;
        }

        AgregarMensaje("Impuesto predeterminado actualizado correctamente.", "Impuestos", TipoMensajeInfoBar.Success);
        RecargarImpuestos();
    }

    [RelayCommand]
    private async Task CambiarEstadoActivoImpuestoAsync(Impuesto? impuesto)
    {
        if (impuesto is null)
        {
            AgregarMensaje("El impuesto seleccionado no es válido.", "Impuestos", TipoMensajeInfoBar.Error);
            return;
        }

        // The range check applies only when activating; an active tax with an out-of-range rate
        // can still be deactivated.
        if (!impuesto.Activo && impuesto.PorcentajeTasa is < MinRangoTasaIva or > MaxRangoTasaIva)
        {
            AgregarMensaje("La tasa del impuesto está fuera del rango permitido y no puede activarse.",
                "Impuestos", TipoMensajeInfoBar.Warning);
            return;
        }

        var ok = await _cambiarEstadoActivoImpuesto.EjecutarAsync(impuesto);

        if (!ok)
        {
            AgregarMensaje("No se pudo cambiar el estado del impuesto. Verifica que no sea el predeterminado o que sea personalizado.",
                "Impuestos", TipoMensajeInfoBar.Error);
            return;
        }

        AgregarMensaje("Estado del impuesto actualizado.", "Impuestos", TipoMensajeInfoBar.Success);
        RecargarImpuestos();
    }

    [RelayCommand]
    private async Task EliminarImpuestoAsync(Impuesto? impuesto)
    {
        if (impuesto is null)
        {
            AgregarMensaje("El impuesto seleccionado no es válido.", "Impuestos", TipoMensajeInfoBar.Error);
            return;
        }

        if (!impuesto.EsManual)
        {
            AgregarMensaje("Solo se pueden eliminar impuestos manuales. Los de catálogo SAT se gestionan automáticamente.",
                "Impuestos", TipoMensajeInfoBar.Warning);
            return;
        }

        // Deletion needs explicit Yes; closing the dialog counts as a refusal.
        var confirm = System.Windows.MessageBox.Show(
            $"¿Estás seguro de eliminar el impuesto '{impuesto.Nombre}'?",
            "Confirmar eliminación",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);

        if (confirm != System.Windows.MessageBoxResult.Yes)
            return;

        var ok = await _eliminarImpuesto.EjecutarAsync(impuesto);

        if (!ok)
        {
            AgregarMensaje("No se pudo eliminar el impuesto. Es posible que sea predeterminado o no sea manual.",
                "Impuestos", TipoMensajeInfoBar.Error);
            return;
        }

        AgregarMensaje("Impuesto manual eliminado.", "Impuestos", TipoMensajeInfoBar.Success);
        RecargarImpuestos();
    }

    // =======================================================================
    //  Impuestos de Negocio y Métodos
    // =======================================================================

    [RelayCommand]
    private async Task CambiarMetodoCosteoAsync(string? metodo)
    {
        // Blank values are ignored so a stray command parameter does not clear the current method.
        if (string.IsNullOrWhiteSpace(metodo)) return;
        MetodoCosteoSeleccionado = metodo;
        // Setting the property first matters: the follow-up call reads MetodoCosteoSeleccionado.
        await CambiarMetodoCosteoSeleccionadoAsync();
    }

    [RelayCommand]
    private async Task CambiarMetodoCalculoMargenAsync(string? metodo)
    {
        if (string.IsNullOrWhiteSpace(metodo)) return;
        MetodoCalculoMargenSeleccionado = metodo;
    }

    // =======================================================================
    //  Negocio y datos fiscales
    // =======================================================================

    [RelayCommand]
    private async Task SeleccionarLogoAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Imágenes|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.ico",
            Title = "Seleccionar logotipo del negocio"
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            // Only IOException is caught here; other exceptions from the logo update propagate to
            // the command.
            await _actualizarLogo.EjecutarAsync(dialog.FileName);
        }
        catch (IOException ioEx)
        {
            AgregarMensaje($"No se pudo actualizar el logo: {ioEx.Message}");
            return;
        }

        // Success is judged by TieneLogo after refreshing, not by the update call, so a file that
        // loads as no logo is reported as an error.
        ActualizarInformacionLogo();

        if (TieneLogo)
            AgregarMensaje("Logo actualizado correctamente.", "N/A", TipoMensajeInfoBar.Success);
        else
            AgregarMensaje("El archivo seleccionado no es un logo válido o no se pudo cargar.", "N/A", TipoMensajeInfoBar.Error);
    }

    [RelayCommand]
    private async Task EliminarLogoAsync()
    {
        await _eliminarLogo.EjecutarAsync();
        ActualizarInformacionLogo();
        AgregarMensaje("Logo eliminado correctamente.", "N/A", TipoMensajeInfoBar.Success);
    }

    // =======================================================================
    //  General y atajos
    // =======================================================================

    [RelayCommand]
    private async Task RestablecerAtajosPredeterminadosAsync()
        => await RestablecerAtajosPredeterminadosEnMemoriaAsync();

    [RelayCommand]
    private async Task RestaurarAtajosPorDefectoAsync()
        => await RestaurarAtajosPorDefectoEnMemoriaAsync();

    // =======================================================================
    //  Formas de pago
    // =======================================================================

    [RelayCommand]
    private async Task AlternarActivoFormaPagoAsync(FormaPagoPersonalizada? forma)
    {
        if (forma is null) return;

        // The whole list is passed so the rule check can judge the toggle against the other
        // payment methods.
        var impacto = await _alternarActivoFormaPago.EjecutarAsync(forma, FormasPagoPersonalizadas);

        if (!impacto.Puede)
        {
            System.Windows.MessageBox.Show(
                impacto.Mensaje,
                "Errores de reglas de forma de pago",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        // The local flag is flipped only after the rule check allows it, then the list is reloaded
        // for display.
        forma.Activo = !forma.Activo;
        RecargarFormasPagoPersonalizadas();
        AgregarMensaje($"La forma de pago '{forma.Descripcion}' se actualizó correctamente.", "Configuración", TipoMensajeInfoBar.Success);
    }

    // =======================================================================
    //  Terminal
    // =======================================================================

    [RelayCommand]
    private async Task CambiarRolEstacionAsync(string? modoDestino)
    {
        // An empty target or the local mode is ignored without any message.
        if (string.IsNullOrEmpty(modoDestino) || modoDestino == MonitoreoRed.ModoLocal)
        {
            return;
        }

        var confirm = System.Windows.MessageBox.Show(
            "¿Estás seguro de querer cambiar el rol de esta estación? " +
            "Se reiniciará la aplicación de forma automática.",
            "Confirmar Cambio de Rol",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        if (confirm != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        // Traditional network configuration is forced on whenever a role is chosen.
        ModoRed = modoDestino;
        UsarConfiguracionTradicional = true;

        // The app restarts only if saving succeeded; on failure the new values stay in memory
        // without a restart.
        var guardado = await GuardarConfiguracionRedAsync();
        if (guardado)
        {
            // Espera breve para asegurar la escritura en disco antes de reiniciar.
            await Task.Delay(1500);
            _reiniciarAplicacion.Ejecutar();
        }
    }

    [RelayCommand]
    private async Task SeleccionarRolAsync(string? modoDestino)
    {
        if (string.IsNullOrEmpty(modoDestino)) return;
        // Cloud-only stations are blocked before the confirmation dialog, so they never see the
        // restart prompt.
        if (ModoRed == MonitoreoRed.ModoSoloNube)
        {
            AgregarMensaje("Este equipo es SoloCaja y no opera roles de red tradicionales.", "Terminal", TipoMensajeInfoBar.Error);
            return;
        }

        await CambiarRolEstacionAsync(modoDestino);
    }

    // =======================================================================
    //  Conexión
    // =======================================================================

    [RelayCommand]
    private async Task ProbarConexionServidorAsync()
    {
        IpServidor = IpServidor.Trim();
        // The port is clamped to 1..65535 and written back, so 0 becomes 1 and 70000 becomes
        // 65535.
        PuertoComunicacion = Math.Clamp(PuertoComunicacion, 1, 65535);

        if (string.IsNullOrWhiteSpace(IpServidor))
        {
            EscribirLogSeguro("PROBAR SERVIDOR BLOQUEADO | Debes capturar la IP/Host del servidor.");
            AgregarMensaje("Debes capturar la IP/Host del servidor.", "Conexión", TipoMensajeInfoBar.Error);
            return;
        }

        // When the hybrid engine is enabled, an invalid local URL blocks the server test as well.
        if (UsarMotorHibridoSincronizacion
            && !GalneRen.Infraestructura.Red.UrlLocalSegura.Validar(UrlMotorHibridoSincronizacion, esServidor: false, out var motivoUrlHibrido))
        {
            EscribirLogSeguro($"PROBAR SERVIDOR BLOQUEADO | URL del motor híbrida insegura: {motivoUrlHibrido}");
            AgregarMensaje(motivoUrlHibrido, "Conexión", TipoMensajeInfoBar.Warning);
            return;
        }

        IndicadorEstadoConexion = EstadoIndicador.Verificando;
        EscribirLogSeguro($"PROBAR SERVIDOR INICIO | Origen=ConfiguracionScreen | IP={IpServidor} | Puerto={PuertoComunicacion}");

        // The port override is global; the finally block always clears it so later connections go
        // back to the normal port.
        GalneRen.Nucleo.Evento.PuertoOverride = PuertoComunicacion;
        EstadoConexion estado;
        try
        {
            estado = await GalneRen.Nucleo.Evento.Cliente.ProbarConexionAsync(IpServidor, incluirEstadoVpn: true);
        }
        finally
        {
            GalneRen.Nucleo.Evento.PuertoOverride = null;
        }

        var desc = estado.Conectado ? "Correcto" : $"Fallido ({estado.Mensaje})";
        EscribirLogSeguro($"PROBAR SERVIDOR | IP={IpServidor} | Puerto={PuertoComunicacion} | Resultado={desc}");

        if (estado.Conectado)
        {
            // Blank VPN hosts are dropped before auto-connect, so auto-connect receives only
            // usable host names.
            var hosts = TerminalesVpn.Select(t => t.HostVpn)
                .Where(h => !string.IsNullOrWhiteSpace(h))
                .Select(h => h!)
                .ToList();
            // VPN auto-connect runs only after a successful test and before the indicator turns
            // green.
            await GalneRen.Infraestructura.Vpn.IsVpnService.Instance.AutoConnectIfNeededAsync(IpServidor, hosts);

            IndicadorEstadoConexion = EstadoIndicador.Correcto;
            TextoEstadoEvento = "Conexión OK";
            ColorEstadoEvento = CorrectoBrush;
            AgregarMensaje("Conexión con el servidor exitosa.", "Conexión", TipoMensajeInfoBar.Success);
        }
        else
        {
            IndicadorEstadoConexion = EstadoIndicador.Fallido;
            TextoEstadoEvento = "Sin conexión";
            ColorEstadoEvento = CriticoBrush;
            AgregarMensaje($"No fue posible conectar con el servidor. {estado.Mensaje}", "Conexión", TipoMensajeInfoBar.Error);
        }
    }

    [RelayCommand]
    private async Task ProbarConexionFirebirdAsync()
    {
        RutaBaseDatos = ConfiguracionBdLocal.AsegurarAlias(RutaBaseDatos);

        // The password is read from the PasswordBox directly; any other kind of control gives an
        // empty password.
        var contrasena = _etaContrasena is System.Windows.Controls.PasswordBox pb ? pb.Password : "";

        // Uses the process path, falls back to the assembly location, and ends as an empty string
        // if neither resolves.
        var directorioApp = System.IO.Path.GetDirectoryName(System.Environment.ProcessPath ?? System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "";
        
        var (exito, mensaje) = await GalneRen.Nucleo.Evento.Servicio.Operacion.ProbarConexionFirebirdAsync(
            Configuracion.Ruta,
            directorioApp,
            configBool: false,
            contrasena: contrasena);

        var fullMsg = $"[PROBAR FIREBIRD] | Host={FirebirdConsola.SecretosVisiblesExito(Configuracion.Host, contrasena)} | Resultado={(exito ? "OK" : "FAIL")} | {mensaje}";
        // The password is masked before logging; failures go through the exception sanitizer,
        // which also receives the database path.
        EscribirLogSeguro(exito ? FirebirdConsola.SanitizarMensajeVisible(fullMsg, contrasena) : FirebirdConsola.SanitizarExcepcion(fullMsg, contrasena, RutaBaseDatos));

        // Success shows no message; only failures prompt the user.
        if (exito) return;

        if (MessageBox.Show(
            $"{mensaje}\n\nEste error indica que Firebird no está disponible o que el firewall esté bloqueando el puerto.\n¿Desea ir a Solución de Problemas para indicaciones exactas?",
            "Conexión Firebird fallida",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            OsSolucion().AbrirEntrada("firebird-sin-conexion");
        }
    }

    // =======================================================================
    //  VPN
    // =======================================================================

    [RelayCommand]
    private async Task EnlazarSucursalVpnAsync()
    {
        var cajaEquipo = Caja.Caja.Instance;
        // Main stations and servers are excluded; linking applies only to branch or secondary
        // stations.
        if (cajaEquipo.EsCajaPrincipal() || cajaEquipo.EsServidor())
        {
            AgregarMensaje("Esta función solo para terminales sucursal o cajas secundarias.", "Enlace de Sucursal", TipoMensajeInfoBar.Warning);
            return;
        }

        AgregarMensaje("Iniciando fusión de credenciales VPN...", "Enlace de Sucursal", TipoMensajeInfoBar.Info);

        var vpn = GalneRen.Infraestructura.Vpn.IsVpnService.Instance;
        var resultado = await vpn.InstalarYConfigurarDesdeCloudAsync();

        if (resultado.exito)
        {
            AgregarMensaje("Fusión de VPN completada con éxito. La conexión se está estableciendo.", "Enlace de Sucursal", TipoMensajeInfoBar.Success);
        }
        else
        {
            AgregarMensaje($"Ocurrió un error al fusionar la VPN: {resultado.mensaje}", "Enlace de Sucursal", TipoMensajeInfoBar.Error);
        }
    }

    [RelayCommand]
    private async Task CambiarCuentaNubeAsync()
    {
        // The unlink result is discarded; the restart happens whether or not it succeeded.
        _ = await _eliminarRegistroNube.EjecutarAsync();

        System.Windows.MessageBox.Show(
            "Se ha limpiado el registro de esta caja. Se reiniciará la interfaz a modo individual (SoloCaja).\n" +
            "Para volver a enlazar con otra cuenta, inicia sesión con su llave y selecciona o crea su red.",
            "Caja desvinculada", MessageBoxButton.OK, MessageBoxImage.Information);

        // Shutdown is requested first and the new process is launched after that call returns.
        Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
        System.Diagnostics.Process.Start(Environment.ProcessPath!);
    }

    [RelayCommand]
    private async Task DetenerEnlaceVpnAsync()
    {
        var vpn = GalneRen.Infraestructura.Vpn.IsVpnService.Instance;
        var (exito, mensaje) = await vpn.DisconnectAsync();

        if (exito)
        {
            AgregarMensaje("Enlace VPN detenido correctamente.", "Enlace VPN", TipoMensajeInfoBar.Success);
            // The VPN status refresh runs without being awaited.
            _ = ActualizarEstadoVpnAsync();
        }
        else
        {
            AgregarMensaje($"Error al detener VPN: {mensaje}", "Enlace VPN", TipoMensajeInfoBar.Error);
        }
    }

    [RelayCommand] private void AbrirGestionWireGuard() => _gestionarWireGuard.Ejecutar();
    [RelayCommand] private void AbrirEquiposYCodigosVpn() => _abrirEquiposYCodigosVpn.Ejecutar();

    [RelayCommand]
    private async Task VincularCajaPorCodigoAsync()
    {
        // The code is trimmed and upper-cased, so input with different case or surrounding spaces
        // matches the same code.
        var codigoVinculacion = (CodigoVpnEsperado ?? "").Trim().ToUpper();
        if (string.IsNullOrWhiteSpace(codigoVinculacion))
        {
            AgregarMensaje("Ingresa un código de vinculación válido.", "Vinculación de caja", TipoMensajeInfoBar.Warning);
            return;
        }

        AgregarMensaje("Vinculando caja de forma segura...", "Vinculación de caja", TipoMensajeInfoBar.Info);

        var vpn = GalneRen.Infraestructura.Vpn.IsVpnService.Instance;
        var (exitoVpn, msgVpn) = await vpn.InstalarYConfigurarDesdeCloudAsync(codigoVinculacion);

        if (exitoVpn)
        {
            AgregarMensaje("Vinculación de caja completada exitosamente. La conexión VPN se ha activado.",
                "Vinculación de caja", TipoMensajeInfoBar.Success);
        }
        else
        {
            AgregarMensaje($"Error al vincular caja: {msgVpn}", "Vinculación de caja", TipoMensajeInfoBar.Error);
        }
    }

    // =======================================================================
    //  Nube
    // =======================================================================

    [RelayCommand]
    private async Task GuardarTokenNubeAsync()
    {
        // A success message is always shown once the call returns; failures surface only as
        // exceptions.
        await _configurarServidorHibrido.ConectarConApiKeyAsync(TokenSincronizacion);

        AgregarMensaje("API Key de la nube guardada y motor híbrido actualizado.",
            "API Key de la nube", TipoMensajeInfoBar.Success);
    }

    [RelayCommand]
    private async Task DiagnosticarEnlaceMatrizAsync()
    {
        // The diagnosis needs cloud sync enabled, because otherwise there is no link to verify.
        if (!_sincronizacionNubeHabilitada())
        {
            AgregarMensaje(
                "Activa primero la sincronización con la nube y ejecuta el enlace (registrar o vincular) antes del diagnóstico.",
                "API Key de la nube",
                TipoMensajeInfoBar.Warning);
            return;
        }

        var ok = await VerificarEnlaceNubeAsync();

        if (ok)
        {
            AgregarMensaje(
                "Matriz verificada con cifrado activo. La caja ya recibe actualizaciones de los archivos de la nube cuando los hay.",
                "API Key de la nube",
                TipoMensajeInfoBar.Success);
        }
        else
        {
            AgregarMensaje(
                "No hay enlace seguro con la Matriz. Revisa que la caja esté vinculada y que la Matriz cuente con su Token asignado.",
                "API Key de la nube",
                TipoMensajeInfoBar.Warning);
        }
    }

    [RelayCommand]
    private async Task BuscarServidorHibridoAsync()
    {
        // Guards against re-entry while a search is already running; the finally block always
        // clears the flag.
        if (BuscandoServidorHibrido) return;

        BuscandoServidorHibrido = true;
        AgregarMensaje("Buscando cuentas disponibles...", "API Key de la nube", TipoMensajeInfoBar.Info);

        try
        {
            // Mínimo visual de 1.2 s para que el usuario perciba que la búsqueda ocurrió,
            // aunque la respuesta de red haya sido inmediata.
            var minimoVisual = Task.Delay(1200);
            var token = TokenSincronizacion?.Trim();
            // Only tokens with a "mpos_live_" or "mpos_anon_" prefix are sent to the web backend;
            // the LAN path uses the raw token.
            var tokenValido = !string.IsNullOrWhiteSpace(token)
                              && (token.StartsWith("mpos_live_", StringComparison.Ordinal)
                                  || token.StartsWith("mpos_anon_", StringComparison.Ordinal));

            // Paso 1: validar conectividad con el backend web antes de llamar
            // a endpoints autenticados.
            var backendDisponible = await EstaBackendTemporalDisponibleAsync();

            if (!backendDisponible)
            {
                // Paso 2 (fallback offline): backend web no respondió; intentar descubrimiento
                // local en red LAN.
                AgregarMensaje("Backend web no disponible. Buscando en red LAN...", "API Key de la nube", TipoMensajeInfoBar.Info);
                var baseDiscovery = await _configurarServidorHibrido.InicializarAsync();
                var localDisponible = await GalneRen.Sincronizacion.Cliente.ServicioSincronizacionNubeSeguroCliente.EstaDisponibleAsync(baseDiscovery);

                // The minimum delay is awaited before any result message, so every outcome takes
                // at least 1.2 s.
                await minimoVisual;
                if (!localDisponible)
                {
                    AgregarMensaje(
                        "No se encontraron cuentas. Valida tu llave solo cuando tengas internet disponible.",
                        "API Key de la nube",
                        TipoMensajeInfoBar.Warning);
                    return;
                }

                // Servidor local encontrado; intentar obtener cuentas (puede ser nulo si es Token global)
                var cuentasInternas = await _configurarServidorHibrido.ObtenerCuentasPorApiKeyAsync(token, baseDiscovery);
                if (cuentasInternas == null || cuentasInternas.Count == 0)
                {
                    AgregarMensaje("La API Key ya es válida, pero no hay cuentas o redes para este token en el motor actual. Revisa en la pantalla de Nube o selecciona 'Activación Única' al registrar la caja.", "API Key de la nube", TipoMensajeInfoBar.Info);
                    return;
                }

                AgregarMensaje($"Se encontró el motor y {cuentasInternas.Count} cuenta(s). API Key válida. Radio LAN: {baseDiscovery}",
                    "API Key de la nube", TipoMensajeInfoBar.Success);
                return;
            }

            // Backend web disponible: intentar obtener cuentas (puede ser nulo si key válida pero sin cuentas asignadas)
            List<EstacionCaja>? cuentas = null;
            // The accounts found on the web path are not used; the same success message is shown
            // whatever is returned.
            if (tokenValido)
            {
                cuentas = await _configurarServidorHibrido.ObtenerCuentasPorApiKeyAsync(token!);
            }

            await minimoVisual;
            AgregarMensaje("Conexión OK. API Key válida. (Aún no tienes cuentas asignadas).", "API Key de la nube", TipoMensajeInfoBar.Success);
        }
        finally
        {
            BuscandoServidorHibrido = false;
        }
    }

    // =======================================================================
    //  Respaldo y restauración
    // =======================================================================

    [RelayCommand]
    private async Task CrearRespaldoAsync()
    {
        var ruta = await _crearRespaldo.EjecutarAsync();
        AgregarMensaje($"Respaldo creado en: {ruta}", "Respaldo y restauración", TipoMensajeInfoBar.Success);
        await CargarHistorialRespaldosAsync();
        return;
    }

    [RelayCommand]
    private async Task RestaurarRespaldoAsync()
    {
        // Refreshes the history before opening the restore window.
        await CargarHistorialRespaldosAsync();

        await GalneRen.Interfaz.Ventanas.Configuracion.Restaurar.VentanaRestaurar.ShowDialogWithCaptureAsync();
        AgregarMensaje("Proceso de restauración iniciado.", "Respaldo y restauración", TipoMensajeInfoBar.Info);
    }

    [RelayCommand]
    private async Task RestaurarDesdeHistorialAsync(GalneRen.Nucleo.Dominio.DTOs.DtoArchivoRespaldo? registro)
    {
        if (registro is null)
        {
            AgregarMensaje("Selecciona un respaldo válido del historial para restaurar.",
                "Respaldo y restauración", TipoMensajeInfoBar.Warning);
            return;
        }

        // A missing file also triggers a history reload so the stale entry disappears.
        if (!registro.Existe || string.IsNullOrWhiteSpace(registro.RutaCompleta))
        {
            AgregarMensaje($"El archivo '{registro.NombreArchivo}' ya no existe en disco. No se puede restaurar.",
                "Respaldo y restauración", TipoMensajeInfoBar.Error);
            await CargarHistorialRespaldosAsync();
            return;
        }

        var confirmacion = System.Windows.MessageBox.Show(
            $"Restaurar una base de datos reemplaza la actual.\n\nArchivo: {registro.NombreArchivo}\n" +
            $"Tamaño: {registro.TamanoTexto}\nAntigüedad: {registro.AntiguedadTexto}\n\n¿Desea continuar?",
            "Confirmar restauración",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        if (confirmacion != System.Windows.MessageBoxResult.Yes) return;

        // The selected backup path is passed to the restore window; without an argument it opens
        // for free choice.
        await GalneRen.Interfaz.Ventanas.Configuracion.Restaurar.VentanaRestaurar.ShowDialogWithCaptureAsync(registro.RutaCompleta);
        AgregarMensaje($"Proceso de restauración iniciado con '{registro.NombreArchivo}'.",
            "Respaldo y restauración", TipoMensajeInfoBar.Info);
    }

    [RelayCommand]
    private void AbrirCarpetaRespaldos()
    {
        var carpeta = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Respaldos");

        // This does not create the folder; it only opens an existing one.
        if (Directory.Exists(carpeta))
        {
            Process.Start("explorer.exe", carpeta);
            AgregarMensaje("Se abrió la carpeta de respaldos.", "Respaldo y restauración", TipoMensajeInfoBar.Info);
            return;
        }

        AgregarMensaje("Todavía no existe una carpeta de respaldos.", "Respaldo y restauración", TipoMensajeInfoBar.Warning);
    }

    [RelayCommand]
    private void ReiniciarAplicacion()
    {
        var rutaExe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(rutaExe))
        {
            AgregarMensaje("No se pudo localizar el ejecutable para reiniciar.", "Respaldo y restauración", TipoMensajeInfoBar.Error);
            return;
        }

        try
        {
            var inicio = new ProcessStartInfo
            {
                FileName = rutaExe,
                UseShellExecute = false
            };

            // The new instance starts before shutdown; if starting fails, the current app keeps
            // running and reports the error.
            Process.Start(inicio);

            Application.Current.Dispatcher.Invoke(() =>
            {
                Application.Current.Shutdown();
            });
        }
        catch (Exception ex)
        {
            AgregarMensaje($"No se pudo reiniciar la aplicación: {ex.Message}", "Respaldo y restauración", TipoMensajeInfoBar.Error);
        }
    }
    
    // =======================================================================
    //  Registro de cuenta y red
    // =======================================================================

    [RelayCommand]
    private async Task RegistrarCuentaNubeAsync()
    {
        try
        {
            var modelo = new GalneRen.Sincronizacion.Modelos.SolicitudRegistroNube
            {
                ApiKey = RegistroLlaveApi?.Trim() ?? "",
                Email = RegistroCorreoAdmin?.Trim() ?? "",
                Password = RegistroContrasena ?? "",
                NombreRed = RegistroNombreRed?.Trim() ?? "",
                CodigoRed = RegistroCodigoRed?.Trim() ?? ""
            };

            // The same validator is used for registration and for linking; linking leaves ApiKey
            // empty.
            var validacion = new GalneRen.Nucleo.Funciones.ModosActivacion.SolicitudRegistroNubeValidator().Validar(modelo);
            if (!validacion.EsValido)
            {
                AgregarMensaje(validacion.PrimerError!, "Registro de cuenta en la nube", TipoMensajeInfoBar.Error);
                return;
            }

            AgregarMensaje("Conectando con el motor de la nube...", "Registro de cuenta en la nube", TipoMensajeInfoBar.Info);

            // Registrar la cuenta a través del orquestador del motor híbrido
            var respuesta = await _configurarServidorHibrido.RegistrarCuentaSaaSAsync(modelo);

            if (respuesta != null && respuesta.Exito)
            {
                // Guardar la base derivada del Endpoint que devolvió el servidor; NUNCA usar
                // UrlMotorHibridoSincronizacion en su lugar, porque arrastra el path completo
                // (/api/sincronizacion) y provoca URLs dobladas (/api/sincronizacion/api/sincronizacion/...).
                var endpoint = string.IsNullOrWhiteSpace(respuesta.EndpointBase)
                    ? respuesta.UrlServidor
                    : respuesta.EndpointBase;

                // A successful response with no endpoint changes nothing and shows no message.
                if (!string.IsNullOrWhiteSpace(endpoint))
                {
                    // The URL is committed before the in-memory properties and clients are
                    // reconfigured.
                    using var tx = _control.BeginTransaction();
                    _control.Put(CfgKeys.UrlServidor, endpoint, tx);
                    tx.Commit();

                    // The token is taken from the response, not from the key the user typed.
                    TokenSincronizacion = respuesta.Descriptor.Token;
                    SincronizacionNubeHabilitada = true;
                    UsaMotorHibrido = true;
                    UrlMotorHibridoSincronizacion = endpoint;
                    OnPropertyChanged(nameof(SincronizacionNubeHabilitada));
                    
                    // Both sync clients must be reconfigured to the new endpoint, or they keep
                    // calling the old server.
                    GalneRen.Sincronizacion.Cliente.ServicioSincronizacionNubeSeguroCliente.Reconfigurar(endpoint);
                    _configurarServidorHibrido.Reconfigurar(endpoint);

                    AgregarMensaje($"Cuenta registrada exitosamente. Bienvenido: {RegistroCorreoAdmin}.",
                        "Registro de cuenta en la nube", TipoMensajeInfoBar.Success);

                    // Limpiar campos sensibles
                    RegistroLlaveApi = "";
                    RegistroCorreoAdmin = "";
                    RegistroContrasena = "";

                    // Ofrecer abrir el portal web de administración en navegador predeterminado
                    var adminDashboardUrl = "https://portal.example/app/admin";
                    if (MessageBox.Show(
                        "Cuenta creada exitosamente. Te llevaremos al portal web para que puedas gestionar sucursales, usuarios y reportes en la nube.\n¿Deseas abrirlo ahora?",
                        "Registro Exitoso",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        try
                        {
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = adminDashboardUrl,
                                UseShellExecute = true
                            });
                        }
                        catch { /* Ignorar fallo si no tiene navegador predeterminado */ }
                    }
                }
            }
            else
            {
                // A missing connection gives a warning and other errors give an error, so users
                // can tell a network outage from a rejection.
                if (respuesta?.ErrorCodigo == "SIN_CONEXION")
                {
                    AgregarMensaje("No hay conexión a internet o el servidor no respondió. Revisa tu red y vuelve a intentar.", "Registro de cuenta en la nube", TipoMensajeInfoBar.Warning);
                }
                else
                {
                    AgregarMensaje(respuesta?.Error ?? "Error desconocido al registrar en la Matriz.", "Registro de cuenta en la nube", TipoMensajeInfoBar.Error);
                }
            }
        }
        catch (Exception ex)
        {
            AgregarMensaje($"Excepción al registrar en la nube: {ex.Message}", "Registro de cuenta en la nube", TipoMensajeInfoBar.Error);
        }
    }

    [RelayCommand]
    private async Task VincularCuentaNubeAsync()
    {
        try
        {
            var modelo = new GalneRen.Sincronizacion.Modelos.SolicitudRegistroNube
            {
                Email = RegistroCorreoAdmin?.Trim() ?? "",
                Password = RegistroContrasena ?? "",
                NombreRed = RegistroNombreRed?.Trim() ?? "",
                CodigoRed = RegistroCodigoRed?.Trim() ?? ""
            };

            var validacion = new GalneRen.Nucleo.Funciones.ModosActivacion.SolicitudRegistroNubeValidator().Validar(modelo);
            if (!validacion.EsValido)
            {
                AgregarMensaje(validacion.PrimerError!, "Vincular cuenta existente", TipoMensajeInfoBar.Error);
                return;
            }

            AgregarMensaje("Validando credenciales...", "Vincular cuenta existente", TipoMensajeInfoBar.Info);

            var respuesta = await _configurarServidorHibrido.IniciarSesionSaaSAsync(modelo.Email, modelo.Password);

            if (respuesta != null && respuesta.Exito)
            {
                // Guardar la base derivada del Endpoint que devolvió el servidor (ver bloque
                // de registro): evita URLs dobladas (/api/sincronizacion/api/sincronizacion/...).
                var endpoint = string.IsNullOrWhiteSpace(respuesta.EndpointBase)
                    ? respuesta.UrlServidor
                    : respuesta.EndpointBase;

                if (!string.IsNullOrWhiteSpace(endpoint))
                {
                    using var tx = _control.BeginTransaction();
                    _control.Put(CfgKeys.UrlServidor, endpoint, tx);
                    tx.Commit();

                    TokenSincronizacion = respuesta.Descriptor.Token;
                    SincronizacionNubeHabilitada = true;
                    UsaMotorHibrido = true;
                    UrlMotorHibridoSincronizacion = endpoint;
                    OnPropertyChanged(nameof(SincronizacionNubeHabilitada));
                    
                    GalneRen.Sincronizacion.Cliente.ServicioSincronizacionNubeSeguroCliente.Reconfigurar(endpoint);
                    _configurarServidorHibrido.Reconfigurar(endpoint);

                    // The resulting token is shown in the success message.
                    AgregarMensaje($"Sesión iniciada y red sincronizada exitosamente. Llave API: {respuesta.Descriptor.Token}",
                        "Vincular cuenta existente", TipoMensajeInfoBar.Success);

                    // Limpiar password sensible
                    RegistroContrasena = "";
                }
            }
            else
            {
                if (respuesta?.ErrorCodigo == "SIN_CONEXION")
                {
                    AgregarMensaje("No hay conexión a internet o el servidor no respondió. Revisa tu red y vuelve a intentar.", "Vincular cuenta existente", TipoMensajeInfoBar.Warning);
                }
                else
                {
                    AgregarMensaje(respuesta?.Error ?? "Error desconocido al iniciar sesión.", "Vincular cuenta existente", TipoMensajeInfoBar.Error);
                }
            }
        }
        catch (Exception ex)
        {
            AgregarMensaje($"Excepción al vincular cuenta: {ex.Message}", "Vincular cuenta existente", TipoMensajeInfoBar.Error);
        }
    }

    [RelayCommand]
    private async Task DesvincularCuentaNubeAsync()
    {
        if (MessageBox.Show(
            "Se desvinculará la caja de tu cuenta actual en la nube. Tus catálogos locales y ventas se conservarán intactos pero dejarán de sincronizarse. ¿Deseas continuar?",
            "Desvincular cuenta en la nube",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            var resultado = await _desvincularCuentaNube.EjecutarAsync();
            if (resultado.Exito)
            {
                // Local sync state is cleared only when the unlink call reports success.
                SincronizacionNubeHabilitada = false;
                UsaMotorHibrido = false;
                TokenSincronizacion = "";
                UrlMotorHibridoSincronizacion = "";
                OnPropertyChanged(nameof(SincronizacionNubeHabilitada));
                AgregarMensaje(
                    resultado.Mensaje + " La caja regresa al modo independiente y conserva sus datos locales. La matriz mantiene el respaldo en su historial para una posterior compactación.",
                    "Desvincular cuenta en la nube",
                    TipoMensajeInfoBar.Success);
            }
            else
            {
                AgregarMensaje(resultado.Mensaje, "Desvincular cuenta en la nube", TipoMensajeInfoBar.Warning);
            }
        }
        catch (Exception ex)
        {
            AgregarMensaje($"Excepción al desvincular cuenta: {ex.Message}", "Desvincular cuenta en la nube", TipoMensajeInfoBar.Error);
        }
    }

    [RelayCommand]
    private async Task SubirCatalogoNubeAsync()
    {
        AgregarMensaje("Iniciando sincronización manual...", "Subir catálogo a la nube", TipoMensajeInfoBar.Info);
        // Upload, download and manual sync all run the same full synchronization.
        await EjecutarSincronizacionAsync();
    }

    [RelayCommand]
    private async Task BajarCambiosNubeAsync()
    {
        AgregarMensaje("Iniciando descarga de cambios...", "Bajar cambios de la nube", TipoMensajeInfoBar.Info);
        await EjecutarSincronizacionAsync();
    }

    // =======================================================================
    //  Motor y E/S
    // =======================================================================

    [RelayCommand]
    private async Task ProbarConexionAsync()
    {
        await ProbarConexionMotorHibridoCommand();
    }

    [RelayCommand]
    private async Task SincronizarAhoraAsync()
    {
        AgregarMensaje("Iniciando sincronización manual...", "Motor y E/S", TipoMensajeInfoBar.Info);
        await EjecutarSincronizacionAsync();
    }
}
