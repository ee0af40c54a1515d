/*
 * Runs part of the settings screen's view model. It lets the user switch how inventory cost and
 * sale margins are calculated, pick or remove the business logo, restore default keyboard
 * shortcuts, and turn payment methods on or off. It also loads this machine's network role,
 * license mode and VPN link state. Most commands change a bound property first, then save it
 * through a repository or service, and then tell other screens through the notifier or a cache
 * reset. Many properties here are computed and never raise change events on their own, so the
 * methods raise OnPropertyChanged for them by name after changing what they depend on.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using GalneRen.Datos.Repositorios;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;
using Serilog;

namespace GalneRen.Interfaz.ModelosVista.Configuracion;

/// <summary>
/// ViewModel para la pantalla de Configuración.
/// </summary>
public partial class ModeloVistaConfiguracion : ModeloVistaBase, IDisposable, IActivableVista
{
    /// <summary>
    /// Runs when the user picks a cost method radio button. The new value is only written after the
    /// user confirms; on cancel, the bindings are refreshed so the radio buttons return to the
    /// current method.
    /// </summary>
    [RelayCommand]
    public async Task CambiarMetodoCosteoAsync(string nuevoMetodo)
    {
        // Ignores calls made while settings are loading, so setting the bound values during a load
        // does not open a dialog. It also blocks a second call while the confirmation dialog of
        // the first call is still open.
        if (_cargandoConfiguracion || _cambiandoMetodoCosteo) return;
        // Choosing the method that is already active does nothing. The comparison ignores case, so
        // "Costo_Promedio" counts as the same as "costo_promedio".
        if (string.Equals(MetodoCosteo, nuevoMetodo, StringComparison.OrdinalIgnoreCase)) return;

        _cambiandoMetodoCosteo = true;
        try
        {
            // Any value other than "costo_promedio" gets the last-purchase wording in the dialog
            // and the success message.
            bool esCostoPromedio = string.Equals(nuevoMetodo, "costo_promedio", StringComparison.OrdinalIgnoreCase);
            var mensajeConfirmacion = new System.Text.StringBuilder();
            if (esCostoPromedio)
            {
                mensajeConfirmacion.AppendLine("¿Deseas que tus ganancias se calculen con Costo Promedio?");
                mensajeConfirmacion.AppendLine();
                mensajeConfirmacion.AppendLine("¿Cómo funciona este cálculo?");
                mensajeConfirmacion.AppendLine("• El sistema saca un promedio parejo entre el precio de la mercancía que ya tenías en tu negocio y la nueva que vas comprando.");
                mensajeConfirmacion.AppendLine("• Ejemplo: Si te quedaban 5 piezas que compraste a $10 y compraste 5 más a $12, tus ganancias se calcularán como si cada una te hubiera costado $11.");
                mensajeConfirmacion.AppendLine("• Te protege para que tus ganancias no se desbalanceen de golpe si un proveedor te sube o baja los precios repentinamente.");
                mensajeConfirmacion.AppendLine("• Los precios sugeridos y reportes de ganancia en tu catálogo se actualizarán usando este promedio.");
                mensajeConfirmacion.AppendLine();
                mensajeConfirmacion.Append("¿Deseas activar el Costo Promedio?");
            }
            else
            {
                mensajeConfirmacion.AppendLine("¿Deseas que tus ganancias se calculen con el Precio de la Última Compra?");
                mensajeConfirmacion.AppendLine();
                mensajeConfirmacion.AppendLine("¿Cómo funciona este cálculo?");
                mensajeConfirmacion.AppendLine("• Tus ganancias se calcularán tomando en cuenta únicamente el precio que pagaste en la compra más reciente registrada de cada producto.");
                mensajeConfirmacion.AppendLine("• Ejemplo: Si antes compraste a $10 y tu nuevo pedido te llegó a $12, a partir de ese momento tus ganancias se contarán como si todo te hubiera costado $12.");
                mensajeConfirmacion.AppendLine("• Es el método más directo si en tu negocio los precios de los proveedores cambian seguido todos los días.");
                mensajeConfirmacion.AppendLine("• Las compras anteriores ya no se tomarán en cuenta en cuanto registres una compra con precio nuevo.");
                mensajeConfirmacion.AppendLine();
                mensajeConfirmacion.Append("¿Deseas activar el cálculo por Última Compra?");
            }

            // Blocking modal: the method only continues once the user answers. The fourth and
            // fifth arguments are the accept and cancel button captions.
            bool confirmar = Controles.ModalConfirmacionGalneRen.Preguntar(esCostoPromedio ? "Cambiar a Costo Promedio" : "Cambiar a Última Compra", mensajeConfirmacion.ToString(), false, esCostoPromedio ? "Sí, Usar Costo Promedio" : "Sí, Usar Última Compra", "Cancelar");

            if (!confirmar)
            {
                // Refrescar los RadioButtons de vuelta a como estaban
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    OnPropertyChanged(nameof(EsMetodoUltimoCosto));
                    OnPropertyChanged(nameof(EsMetodoCostoPromedio));
                    OnPropertyChanged(nameof(DescripcionMetodoCosteoActivo));
                }, DispatcherPriority.Loaded);
                return;
            }

            // The in-memory value changes before saving. If GuardarPreferenciaAsync throws, the
            // screen keeps the new method while the catch shows the error message.
            MetodoCosteo = nuevoMetodo;
            OnPropertyChanged(nameof(EsMetodoUltimoCosto));
            OnPropertyChanged(nameof(EsMetodoCostoPromedio));
            OnPropertyChanged(nameof(DescripcionMetodoCosteoActivo));

            // With an empty business id, nothing is saved and no notification is sent, but the
            // success message below is still shown.
            string negocioId = _sesion.NegocioId;
            if (!string.IsNullOrEmpty(negocioId))
            {
                await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, "inventario_metodo_costeo", nuevoMetodo);
                // Raises both events, because the cost method affects saved preferences and the
                // profits shown in the catalog.
                _notificador?.NotificarPreferenciasModificadas();
                _notificador?.NotificarCatalogoModificado();
            }

            if (esCostoPromedio)
            {
                MostrarExito("[OK] Se activó Costo Promedio. Tus ganancias ahora se calculan promediando lo que compras con lo que ya tenías en tienda.");
            }
            else
            {
                MostrarExito("[OK] Se activó Última Compra. Tus ganancias ahora se calculan con el precio más reciente pagado a tus proveedores.");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al cambiar método de costeo de inventario");
            MostrarMensaje($"Error al cambiar método de costeo: {ex.Message}", false);
        }
        finally
        {
            // Cleared on every path, including cancel and errors, so later radio button changes
            // are handled again.
            _cambiandoMetodoCosteo = false;
        }
    }
    #region Margen Strategy Toggles

    /// <summary>
    /// Returns true for any MetodoCalculoMargen other than "sobre_venta", including an empty value,
    /// so markup on cost is the default selection. The setter reacts only to true, which is what a
    /// radio button sends when it is checked.
    /// </summary>
    public bool EsMetodoMargenSobreCosto
    {
        get => MetodoCalculoMargen != "sobre_venta";
        // Starts the command without awaiting it, because property setters cannot be async. Its
        // errors are handled inside the command through MostrarMensaje.
        set { if (value && MetodoCalculoMargen != "sobre_costo") _ = CambiarMetodoCalculoMargenAsync("sobre_costo"); }
    }

    public bool EsMetodoMargenSobreVenta
    {
        get => MetodoCalculoMargen == "sobre_venta";
        set { if (value && MetodoCalculoMargen != "sobre_venta") _ = CambiarMetodoCalculoMargenAsync("sobre_venta"); }
    }

    /// <summary>
    /// Worked example with other numbers: a cost of $50 with 20% gives $50 / 0.80 = $62.50 with
    /// margin on sale, and $50 * 1.20 = $60.00 with markup on cost.
    /// </summary>
    public string DescripcionMetodoCalculoMargenActivo =>
        EsMetodoMargenSobreVenta
            ? "Fórmula activa: Margen Real sobre Venta (Precio = Costo / (1 - Margen%)). Si un producto te cuesta $70 y deseas 30% de margen real, se venderá a $100.00 (ganarás exactamente el 30% del dinero cobrado en caja)."
            : "Fórmula activa: Markup sobre Costo (Precio = Costo * (1 + Margen%)). Si un producto te cuesta $100 y le sumas 30% de ganancia, se venderá a $130.00.";

    [RelayCommand]
    public async Task CambiarMetodoCalculoMargenAsync(string nuevoMetodo)
    {
        // Same guards as the cost method command. Unlike that command, this one does not ask for
        // confirmation.
        if (_cargandoConfiguracion || _cambiandoMetodoCalculoMargen) return;
        if (string.Equals(MetodoCalculoMargen, nuevoMetodo, StringComparison.OrdinalIgnoreCase)) return;

        _cambiandoMetodoCalculoMargen = true;
        try
        {
            // The value is set before saving, so a failed save leaves the new formula on screen
            // while the error is reported.
            MetodoCalculoMargen = nuevoMetodo;
            // When there is no session, the preference is saved under the fixed id written here
            // rather than being skipped.
            string negocioId = _sesion?.NegocioId ?? "NEG01";
            await _repositorioPreferencias.GuardarPreferenciaAsync(
                negocioId, "catalogo_metodo_calculo_margen", nuevoMetodo);

            // Only the catalog is notified, because prices derived from the margin depend on this
            // formula.
            _notificador?.NotificarCatalogoModificado();
            MostrarExito("[OK] Fórmula de cálculo de margen actualizada.");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al guardar preferencia de calculo de margen");
            MostrarMensaje($"Error al actualizar método de cálculo de margen: {ex.Message}", false);
        }
        finally
        {
            _cambiandoMetodoCalculoMargen = false;
        }
    }
    #endregion
    #region Logo de Tienda

    [RelayCommand]
    public async Task SeleccionarLogoAsync()
    {
        // Only single-file selection is allowed. The second filter entry lets the user pick any
        // file, and the extension is copied as-is either way.
        var dialog = new OpenFileDialog
        {
            Title = "Seleccionar Logotipo del Negocio",
            Filter = "Imágenes (*.png;*.jpg;*.jpeg;*.webp)|*.png;*.jpg;*.jpeg;*.webp|Todos los archivos (*.*)|*.*",
            Multiselect = false
        };

        if (dialog.ShowDialog() == true)
        {
            try
            {
                string origen = dialog.FileName;
                // Copies the chosen image into a per-user folder under local application data, so
                // the saved path does not depend on where the original file is kept.
                string carpetaLogos = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalneRen", "Imagenes", "Negocio");
                if (!Directory.Exists(carpetaLogos))
                {
                    Directory.CreateDirectory(carpetaLogos);
                }

                string extension = Path.GetExtension(origen);
                // The name is built from the local time to the second plus the source extension.
                // Two picks within the same second produce the same name, and the overwrite flag
                // on File.Copy lets the second copy replace the first.
                string nombreDestino = $"logo_{DateTime.Now:yyyyMMddHHmmss}{extension}";
                string rutaDestino = Path.Combine(carpetaLogos, nombreDestino);

                File.Copy(origen, rutaDestino, true);

                // TieneLogo is computed from LogoPath, so it is notified by hand right after the
                // path changes.
                LogoPath = rutaDestino;
                OnPropertyChanged(nameof(TieneLogo));

                // Guardar automáticamente en la base de datos
                var negocioModel = await _repositorioNegocio.ObtenerNegocioAsync();
                // If no business record exists, the logo stays copied and shown on screen but is
                // not saved to the database. The success message is still shown.
                if (negocioModel != null)
                {
                    negocioModel.LogoPath = rutaDestino;
                    await _repositorioNegocio.ActualizarNegocioAsync(negocioModel);

                    try
                    {
                        // Reads back the copied file and saves its Base64 text as the
                        // "logo_negocio_base64" preference for the business. Any failure here is
                        // swallowed, so the path update above still counts as done.
                        byte[] rawData = await File.ReadAllBytesAsync(rutaDestino);
                        string b64 = Convert.ToBase64String(rawData);
                        await _repositorioPreferencias.GuardarPreferenciaAsync(negocioModel.NegocioId, "logo_negocio_base64", b64);
                    }
                    catch { }
                }

                MostrarMensaje("[OK] Logotipo actualizado y guardado correctamente.", true);
            }
            catch (Exception ex)
            {
                MostrarMensaje($"Error al cargar imagen del logo: {ex.Message}", false);
            }
        }
    }

    [RelayCommand]
    public async Task EliminarLogoAsync()
    {
        // The third argument is true here, unlike the cost method dialog; it is passed to
        // Preguntar as is.
        bool confirmar = Controles.ModalConfirmacionGalneRen.Preguntar(
            "Quitar Logotipo",
            "¿Deseas quitar el logotipo de tu negocio?\n\nYa no aparecerá impreso en los tickets ni comprobantes de venta.",
            true,
            "Sí, Quitar",
            "Cancelar");

        if (!confirmar) return;

        try
        {
            // The view model uses an empty string while the entity gets null, so TieneLogo updates
            // at once and the database column is cleared.
            LogoPath = string.Empty;
            OnPropertyChanged(nameof(TieneLogo));

            var negocioModel = await _repositorioNegocio.ObtenerNegocioAsync();
            if (negocioModel != null)
            {
                negocioModel.LogoPath = null;
                await _repositorioNegocio.ActualizarNegocioAsync(negocioModel);

                try
                {
                    // Clears the Base64 copy by saving an empty string rather than deleting the
                    // key. Failures are ignored, as they are when the logo is saved.
                    await _repositorioPreferencias.GuardarPreferenciaAsync(negocioModel.NegocioId, "logo_negocio_base64", string.Empty);
                }
                catch { }
            }

            MostrarMensaje("Logotipo removido y guardado.", true);
        }
        catch (Exception ex)
        {
            MostrarMensaje($"Error al quitar logo: {ex.Message}", false);
        }
    }
    #endregion

    #region Atajos de Teclado

    [RelayCommand]
    public async Task RestablecerAtajosPredeterminadosAsync()
    {
        bool confirmar = Controles.ModalConfirmacionGalneRen.Preguntar(
            "Restablecer Atajos de Teclado",
            "¿Deseas restaurar todos los atajos de teclado del punto de venta a sus teclas predeterminadas de fábrica?",
            false,
            "Sí, Restaurar",
            "Cancelar");

        if (!confirmar) return;

        // The service returns the restored set of shortcuts. The 15 fields below are copied only
        // when the call succeeds and carries data; otherwise the service's message is shown and
        // the current values stay.
        var resp = await _servicioAtajosCobro.RestablecerPredeterminadosAsync(_sesion.NegocioId);
        if (resp.EsExitoso && resp.Datos != null)
        {
            AtajoCobrar = resp.Datos.Cobrar;
            AtajoBuscar = resp.Datos.BuscarArticulo;
            AtajoArticuloComun = resp.Datos.ArticuloComun;
            AtajoHistorialTickets = resp.Datos.HistorialTickets;
            AtajoEnEspera = resp.Datos.EnEspera;
            AtajoEntradaEfectivo = resp.Datos.EntradaEfectivo;
            AtajoSalidaGasto = resp.Datos.SalidaGasto;
            AtajoBascula = resp.Datos.Bascula;
            AtajoVerificadorPrecios = resp.Datos.VerificadorPrecios;
            AtajoCancelarTicket = resp.Datos.CancelarTicket;
            AtajoBloquear = resp.Datos.Bloquear;
            AtajoAbrirCajon = resp.Datos.AbrirCajon;
            AtajoModalTarjeta = resp.Datos.ModalTarjeta;
            AtajoModalCredito = resp.Datos.ModalCredito;
            // The source field has a different name from the property it fills.
            AtajoConfirmarCobro = resp.Datos.ModalConfirmar;
            // Tells other screens that preferences changed, so they can pick up the new key
            // bindings.
            _notificador?.NotificarPreferenciasModificadas();
            MostrarExito("Atajos de teclado restablecidos por defecto.");
        }
        else
        {
            MostrarMensaje(resp.Mensaje, false);
        }
    }

    /// <summary>
    /// Alias for the command above. It asks for the same confirmation and gives the same result.
    /// </summary>
    [RelayCommand]
    public Task RestaurarAtajosPorDefectoAsync()
    {
        return RestablecerAtajosPredeterminadosAsync();
    }
    #endregion

    #region Formas de Pago Configurables (CRUD)
    /// <summary>
    /// Without a payment-method service this returns at once. On a failed response or an exception
    /// the current list is left as it is, because the collection is only cleared after a successful
    /// result with data.
    /// </summary>
    public async Task CargarFormasPagoConfiguracionAsync()
    {
        if (_servicioFormaPago == null) return;
        try
        {
            // Passes false to ListarFormasPagoAsync as is, for the configuration list.
            var resp = await _servicioFormaPago.ListarFormasPagoAsync(false);
            if (resp.IsExito && resp.Datos != null)
            {
                FormasPagoConfigurables.Clear();
                foreach (var fp in resp.Datos)
                {
                    FormasPagoConfigurables.Add(fp);
                }
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error al cargar formas de pago en configuración: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Called after the toggle has already flipped formaPago.Activo, so Activo holds the state the
    /// user asked for, and the code below reads it that way.
    /// </summary>
    [RelayCommand]
    public async Task AlternarActivoFormaPagoAsync(FormaPagoPersonalizada formaPago)
    {
        if (formaPago == null || _servicioFormaPago == null) return;

        // The system Cash method cannot be turned off. The flag is forced back to true, and the
        // list is reloaded from the service so the toggle matches what was saved.
        if (formaPago.EsSistema && formaPago.Clave.Equals(FormaPago.Efectivo.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase))
        {
            formaPago.Activo = true;
            Controles.ModalConfirmacionGalneRen.MostrarAviso(
                "Operación no permitida",
                "El cobro en Efectivo es fundamental para el Punto de Venta y debe permanecer activo.",
                false,
                "Entendido");
            await CargarFormasPagoConfiguracionAsync();
            return;
        }

        // Only turning a method off asks for confirmation; turning one on saves straight away.
        if (!formaPago.Activo)
        {
            bool confirmar = Controles.ModalConfirmacionGalneRen.Preguntar(
                "Desactivar Método de Pago",
                $"¿Deseas desactivar el método de cobro '{formaPago.Nombre}' en el punto de venta?\n\nAl desactivarlo, los cajeros ya no podrán elegir esta opción al cobrar en caja.\n\n¿Deseas desactivar '{formaPago.Nombre}'?",
                true,
                "Sí, Desactivar",
                "Cancelar");

            if (!confirmar)
            {
                // On cancel, the flag goes back to active locally and nothing is saved.
                formaPago.Activo = true;
                return;
            }
        }

        var resp = await _servicioFormaPago.GuardarFormaPagoAsync(formaPago);
        if (resp.IsExito)
        {
            // Clears the payment modal's cached list, so the next checkout shows the method's new
            // state.
            Cobro.ModeloVistaModalCobro.InvalidarCacheFormasPago();
            MostrarExito($"[OK] Método de cobro '{formaPago.Nombre}' {(formaPago.Activo ? "activado" : "desactivado")}.");
        }
        else
        {
            MostrarError(resp.Mensaje);
            // On a failed save, reloads from the service so the toggle matches what was saved
            // instead of the local change.
            await CargarFormasPagoConfiguracionAsync();
        }
    }
    #endregion

    #region Control de Cajas / Multicaja (Red local)

    /// <summary>Indica si el rol de estación local es Caja Principal (Servidor LAN).</summary>
    public bool EsCajaPrincipal => ConfiguracionConexionLocal.EsServidor(RolEstacion, ServidorFirebird);

    /// <summary>Indica si el rol de estación local es Caja Secundaria (Cliente LAN).</summary>
    public bool EsCajaSecundaria => ConfiguracionConexionLocal.EsCliente(RolEstacion, ServidorFirebird);

    // Propiedades de radio compatibles
    public bool EsRolServidor => EsCajaPrincipal;
    /// <summary>
    /// Aliases for radio bindings that use the older names; they have the same values as
    /// EsCajaPrincipal and EsCajaSecundaria.
    /// </summary>
    public bool EsRolCliente => EsCajaSecundaria;

    /// <summary>Valida si la IP asignada como Caja Principal es un host local estando la estación como cliente.</summary>
    public bool EsIpServidorInvalida => EsCajaSecundaria && !string.IsNullOrWhiteSpace(ServidorFirebird) && ConfiguracionConexionLocal.EsHostLocal(ServidorFirebird);

    /// <summary>
    /// Fixed value; this view model only works with Firebird.
    /// </summary>
    public string MotorBd => "firebird";

    /// <summary>Indica si la caja tiene configurado un token de nube.</summary>
    public bool TieneTokenNube => !string.IsNullOrWhiteSpace(ApiToken);

    /// <summary>Indica si se encuentran configurados los datos de enlace de malla VPN (Clave de Nube, Subred de VPN o IP Fija asignada) localmente.</summary>
    public bool TieneEnlaceNubeConfigurado => TieneTokenNube || !string.IsNullOrWhiteSpace(IpMatrizVpn) || !string.IsNullOrWhiteSpace(SubredVpnTienda) || !string.IsNullOrWhiteSpace(IpVpnAsignada);

    /// <summary>Obtiene la IP asignada en la malla VPN segura local para la caja activa; si no corresponde a una IP VPN, devuelve "No enlazada".</summary>
    public string EquipoIpVpn => !string.IsNullOrWhiteSpace(IpVpnAsignada)
        ? IpVpnAsignada
        : (!string.IsNullOrWhiteSpace(IpMatrizVpn) && EsCajaPrincipal && EsEnlaceVpnActivo ? IpMatrizVpn : "No enlazada");

    /// <summary>Determina si esta caja tiene una IP asignada en la VPN o es la Computadora Principal con el enlace activo.</summary>
    public bool TieneIpVpn => !string.IsNullOrWhiteSpace(IpVpnAsignada) || (!string.IsNullOrWhiteSpace(IpMatrizVpn) && EsCajaPrincipal && EsEnlaceVpnActivo);

    // Colores dinámicos para los Badges y notificaciones de estado del enlace
    public string ColorEstadoMatrizBrushKey => EstadoEnlaceMatriz switch
    {
        GalneRen.Nucleo.Dominio.DTOs.EstadoEnlaceMatriz.EnLinea => "ExitoBrush",
        GalneRen.Nucleo.Dominio.DTOs.EstadoEnlaceMatriz.ServidorApagado => "AlertaBrush",
        GalneRen.Nucleo.Dominio.DTOs.EstadoEnlaceMatriz.SinInternetLocal => "PeligroBrush",
        _ => "TextoSecundarioBrush"
    };

    /// <summary>
    /// The three brush keys and the icon map each link state to a resource name. Any state not
    /// listed, such as Desconectado, gets the neutral entry.
    /// </summary>
    public string FondoEstadoMatrizBrushKey => EstadoEnlaceMatriz switch
    {
        GalneRen.Nucleo.Dominio.DTOs.EstadoEnlaceMatriz.EnLinea => "BadgeExitoFondoBrush",
        GalneRen.Nucleo.Dominio.DTOs.EstadoEnlaceMatriz.ServidorApagado => "AcentoSoftBrush",
        GalneRen.Nucleo.Dominio.DTOs.EstadoEnlaceMatriz.SinInternetLocal => "BadgePeligroFondoBrush",
        _ => "FondoElevadoBrush"
    };

    public string BordeEstadoMatrizBrushKey => EstadoEnlaceMatriz switch
    {
        GalneRen.Nucleo.Dominio.DTOs.EstadoEnlaceMatriz.EnLinea => "BadgeExitoBordeBrush",
        GalneRen.Nucleo.Dominio.DTOs.EstadoEnlaceMatriz.ServidorApagado => "BordeBrush",
        GalneRen.Nucleo.Dominio.DTOs.EstadoEnlaceMatriz.SinInternetLocal => "BadgePeligroBordeBrush",
        _ => "BordeBrush"
    };

    public string IconoEstadoMatriz => EstadoEnlaceMatriz switch
    {
        GalneRen.Nucleo.Dominio.DTOs.EstadoEnlaceMatriz.EnLinea => "CheckmarkCircle24",
        GalneRen.Nucleo.Dominio.DTOs.EstadoEnlaceMatriz.ServidorApagado => "Warning24",
        GalneRen.Nucleo.Dominio.DTOs.EstadoEnlaceMatriz.SinInternetLocal => "GlobeProhibited24",
        _ => "CloudOff24"
    };

    /// <summary>Notifica cambios visuales del estado de conexión a la Computadora Principal (Matriz).</summary>
    public void NotificarEstadoEnlaceMatriz()
    {
        // These values are computed from EstadoEnlaceMatriz, IpVpnAsignada, IpMatrizVpn and
        // EsEnlaceVpnActivo and raise no events of their own. Call this after changing any of
        // those values.
        OnPropertyChanged(nameof(ColorEstadoMatrizBrushKey));
        OnPropertyChanged(nameof(FondoEstadoMatrizBrushKey));
        OnPropertyChanged(nameof(BordeEstadoMatrizBrushKey));
        OnPropertyChanged(nameof(IconoEstadoMatriz));
        OnPropertyChanged(nameof(EquipoIpVpn));
        OnPropertyChanged(nameof(TieneIpVpn));
    }

    // ── Propiedades de Gestión de Licencias (Monocaja, Multicaja, Caja Adicional y Prueba) ──

    /// <summary>Indica si el equipo tiene una licencia de Caja Adicional.</summary>
    public bool EsLicenciaCajaAdicional => _servicioLicencia != null && _servicioLicencia.EstaLicenciado && _servicioLicencia.EsLicenciaCajaAdicional;

    /// <summary>Indica si el equipo tiene una licencia firmada como Monocaja/Pyme exclusiva.</summary>
    public bool EsLicenciaMonocaja => _servicioLicencia != null && _servicioLicencia.EstaLicenciado && _servicioLicencia.EsLicenciaServidor && _servicioLicencia.MaxCajas <= 1;

    /// <summary>Indica si el equipo tiene una licencia firmada como Multicaja principal.</summary>
    public bool EsLicenciaMulticaja => _servicioLicencia != null && _servicioLicencia.EstaLicenciado && _servicioLicencia.EsLicenciaServidor && _servicioLicencia.MaxCajas > 1;

    /// <summary>Indica si la aplicación corre bajo el periodo de prueba.</summary>
    public bool EsLicenciaPrueba => _servicioLicencia != null && _servicioLicencia.EsModoPrueba;

    /// <summary>Indica si el equipo tiene licencia válida o prueba activa.</summary>
    public bool TieneLicenciaOModoPrueba => _servicioLicencia != null && (_servicioLicencia.EstaLicenciado || _servicioLicencia.EsModoPrueba);

    /// <summary>Obtiene el número máximo de estaciones autorizadas bajo la licencia actual.</summary>
    public int MaxCajasLicencia => _servicioLicencia?.MaxCajas ?? 1;

    /// <summary>Título descriptivo de la modalidad autorizada.</summary>
    public string TituloModalidadLicencia
    {
        // Trial mode is checked before any license type. With a server license where MaxCajas is
        // 1, the title is the single-station one; with MaxCajas 3, it reads "Licencia Multicaja
        // (Hasta 3 Cajas en Red)".
        get
        {
            if (_servicioLicencia == null) return "Licencia Estándar";
            if (_servicioLicencia.EsModoPrueba) return "Modo de Prueba (Evaluación en Red)";
            if (EsLicenciaCajaAdicional) return $"Licencia de Caja Adicional (Caja #{_servicioLicencia.NumeroCajaAutorizado})";
            if (EsLicenciaMonocaja) return "Licencia Monocaja (1 Estación)";
            return $"Licencia Multicaja (Hasta {_servicioLicencia.MaxCajas} Cajas en Red)";
        }
    }

    /// <summary>Descripción explicativa de la modalidad autorizada.</summary>
    public string DescripcionModalidadLicencia
    {
        // Same order of checks as the title: no service, then trial, then additional register,
        // then single register, and the multi-register text for everything else.
        get
        {
            if (_servicioLicencia == null) return string.Empty;
            if (_servicioLicencia.EsModoPrueba)
            {
                return $"Esta computadora opera en periodo de prueba de 30 días con capacidad para evaluar hasta {_servicioLicencia.MaxCajas} cajas en red local.";
            }

            if (EsLicenciaCajaAdicional)
            {
                return $"Esta computadora cuenta con una licencia oficial autorizada exclusivamente como Caja Adicional de cobro en red local (Caja #{_servicioLicencia.NumeroCajaAutorizado}). Debe permanecer enlazada a la Caja Principal de tu negocio. Si deseas utilizar este equipo como Caja Principal (Servidor Central), puedes actualizar tu licencia pagando únicamente la diferencia de precio.";
            }

            if (EsLicenciaMonocaja)
            {
                return "Esta computadora está licenciada como caja única independiente. Para conectar terminales adicionales en mostrador o almacén a través de tu red local, actualiza tu plan a Multicaja.";
            }

            return $"Esta computadora opera como Caja Principal y autoriza hasta {_servicioLicencia.MaxCajas} terminales de cobro conectadas simultáneamente en tu red local LAN.";
        }
    }

    /// <summary>Descripción dinámica para el radio selector de la Caja Principal según la licencia.</summary>
    public string DescripcionOpcionCajaPrincipal => EsLicenciaCajaAdicional
        ? "Requiere licencia Servidor. Puedes actualizarla pagando únicamente la diferencia."
        : "Computadora central que almacena la información del negocio y atiende a las demás cajas en red local.";

    /// <summary>Carga la configuración de conexión local en red de forma completamente síncrona en el hilo de la UI.</summary>
    public void CargarConfiguracionRedSincrona()
    {
        // Works out the station role, server address and port from the saved local config. When
        // the config has gaps, it fills them from the live connection service. It then takes a
        // snapshot of the result and refreshes every dependent binding.
        var config = ConfiguracionConexionLocal.Cargar();
        // A saved role is lowercased. Without one, the role comes from whether the current
        // connection is a LAN client.
        string rol = !string.IsNullOrWhiteSpace(config.RolEstacion)
            ? config.RolEstacion.ToLowerInvariant()
            : (_servicioEstadoConexion.EsClienteLan ? "cliente" : "servidor");

        string ip = config.ServidorFirebird;
        // A port of zero or less in the config is replaced by the class's default Firebird port.
        int puerto = config.PuertoFirebird > 0 ? config.PuertoFirebird : ConfiguracionConexionLocal.PuertoFirebirdPorDefecto;

        // Treated as a client if either the live connection or the saved role says so, even when
        // the two disagree.
        if (_servicioEstadoConexion.EsClienteLan || string.Equals(rol, "cliente", StringComparison.OrdinalIgnoreCase))
        {
            if ((string.IsNullOrWhiteSpace(ip) || ConfiguracionConexionLocal.EsHostLocal(ip)) && !string.IsNullOrWhiteSpace(_servicioEstadoConexion.NombreServidor))
            {
                var partes = _servicioEstadoConexion.NombreServidor.Split(':');
                // A live server name that is itself local is ignored, so a client never ends up
                // pointing at itself this way.
                if (!ConfiguracionConexionLocal.EsHostLocal(partes[0]))
                {
                    ip = partes[0];
                    // The port is only replaced when the part after the colon parses to a positive
                    // number; otherwise the configured port stays.
                    if (partes.Length > 1 && int.TryParse(partes[1], out int p) && p > 0)
                    {
                        puerto = p;
                    }
                }
            }
        }
        else if (config.EsServidorPrincipal)
        {
            // A config marked as the main server always connects to the loopback address, whatever
            // address was saved.
            ip = "127.0.0.1";
        }

        // Restricción estricta de tipo de licencia: Cajas Adicionales no pueden operar como servidores centrales
        if (EsLicenciaCajaAdicional && string.Equals(rol, "servidor", StringComparison.OrdinalIgnoreCase))
        {
            // The forced client role is written back to the config file. A local address is
            // cleared there, so the station must be pointed at a real server.
            rol = "cliente";
            config.RolEstacion = "cliente";
            if (ConfiguracionConexionLocal.EsHostLocal(ip))
            {
                ip = string.Empty;
                config.ServidorFirebird = string.Empty;
            }
            config.Guardar();
        }

        RolEstacion = rol;
        ServidorFirebird = !string.IsNullOrWhiteSpace(ip) ? ip : "127.0.0.1";
        PuertoFirebird = puerto;
        RutaBdFirebird = !string.IsNullOrWhiteSpace(config.RutaBdFirebird) ? config.RutaBdFirebird : @"C:\GalneRen\Datos\galneren_server.fdb";
        // Credenciales Firebird del servidor
        UsuarioFirebird = !string.IsNullOrWhiteSpace(config.UsuarioFirebird) ? config.UsuarioFirebird : "SYSDBA";
        PasswordFirebird = !string.IsNullOrWhiteSpace(config.PasswordFirebird) ? config.PasswordFirebird : "<FIREBIRD_PASSWORD>";

        // Snapshot taken after defaults and overrides are applied, so the values match what the
        // screen shows right after loading.
        _rolEstacionOriginal = RolEstacion;
        _servidorFirebirdOriginal = ServidorFirebird;
        _puertoFirebirdOriginal = PuertoFirebird;
        _rutaBdFirebirdOriginal = RutaBdFirebird;

        // The role, address and license values changed without going through their change events
        // here, so every property that depends on them is notified by name.
        OnPropertyChanged(nameof(RolEstacion));
        OnPropertyChanged(nameof(ServidorFirebird));
        OnPropertyChanged(nameof(PuertoFirebird));
        OnPropertyChanged(nameof(RutaBdFirebird));
        OnPropertyChanged(nameof(EsCajaPrincipal));
        OnPropertyChanged(nameof(EsCajaSecundaria));
        OnPropertyChanged(nameof(EsRolServidor));
        OnPropertyChanged(nameof(EsRolCliente));
        OnPropertyChanged(nameof(EsIpServidorInvalida));
        OnPropertyChanged(nameof(EsLicenciaCajaAdicional));
        OnPropertyChanged(nameof(EsLicenciaMonocaja));
        OnPropertyChanged(nameof(EsLicenciaMulticaja));
        OnPropertyChanged(nameof(EsLicenciaPrueba));
        OnPropertyChanged(nameof(TieneLicenciaOModoPrueba));
        OnPropertyChanged(nameof(TituloModalidadLicencia));
        OnPropertyChanged(nameof(DescripcionModalidadLicencia));
        OnPropertyChanged(nameof(DescripcionOpcionCajaPrincipal));
        OnPropertyChanged(nameof(MaxCajasLicencia));

        // Notificar actualización de propiedades estáticas de esta PC
        OnPropertyChanged(nameof(EquipoNombrePc));
        OnPropertyChanged(nameof(EquipoIpLocal));
        OnPropertyChanged(nameof(EquipoSistemaOperativo));
        OnPropertyChanged(nameof(EquipoProcesador));
        OnPropertyChanged(nameof(EquipoMemoriaRam));
        OnPropertyChanged(nameof(EquipoProcesadorYRam));
        OnPropertyChanged(nameof(EquipoTiempoActividad));

        OnPropertyChanged(nameof(NombreNegocio));
        OnPropertyChanged(nameof(NombreSucursal));
        OnPropertyChanged(nameof(NombreCaja));
        OnPropertyChanged(nameof(UsuarioActivo));

        // Cargar estado del enlace VPN
        if (_servicioEnlaceVpn != null)
        {
            // Tests the tunnel through this station's assigned VPN address when it has one, and
            // through the main computer's address otherwise.
            string ipConsulta = !string.IsNullOrWhiteSpace(IpVpnAsignada) ? IpVpnAsignada : IpMatrizVpn;
            EsEnlaceVpnActivo = _servicioEnlaceVpn.ValidarTunelRealmenteActivo(ipConsulta);

            // The service's canonical address only fills IpMatrizVpn when it is blank; a value
            // that is already set is kept.
            if (!string.IsNullOrWhiteSpace(_servicioEnlaceVpn.IpMatrizCanonica) && string.IsNullOrWhiteSpace(IpMatrizVpn))
            {
                IpMatrizVpn = _servicioEnlaceVpn.IpMatrizCanonica;
            }

            // Only EnLinea or Desconectado is set here; the other link states come from elsewhere.
            // EsEnlaceVpnActivo must be set before this line and before the notification below,
            // because EquipoIpVpn and TieneIpVpn read it.
            EstadoEnlaceMatriz = EsEnlaceVpnActivo
                ? GalneRen.Nucleo.Dominio.DTOs.EstadoEnlaceMatriz.EnLinea
                : GalneRen.Nucleo.Dominio.DTOs.EstadoEnlaceMatriz.Desconectado;

            TextoDiagnosticoMatriz = EsEnlaceVpnActivo
                ? (EsCajaPrincipal ? $"Computadora Principal lista ({IpMatrizVpn})" : "Enlace activo con la Computadora Principal")
                : "Túnel detenido o pendiente de iniciar";

            NotificarEstadoEnlaceMatriz();
        }
        // Raised even without a VPN service, because it depends only on the token and VPN address
        // properties.
        OnPropertyChanged(nameof(TieneEnlaceNubeConfigurado));
    }
    #endregion

    #region Alias de compatibilidad

    /// <summary>
    /// Compatibility aliases that read and write the same underlying properties, so bindings with
    /// either name stay in sync.
    /// </summary>
    public bool HabilitarArqueoCiegas
    {
        get => CorteCiegas;
        set => CorteCiegas = value;
    }

    public bool AdvertirStockInsuficiente
    {
        get => AlertaStockInsuficiente;
        set => AlertaStockInsuficiente = value;
    }

    public string AtajoBloquearPantalla
    {
        get => AtajoBloquear;
        set => AtajoBloquear = value;
    }

    public bool ReinicioRequerido => RequiereReinicio;

    public string EquipoNombrePc => Environment.MachineName;
    /// <summary>
    /// Computed on every read with no caching, so each binding refresh queries the machine again.
    /// </summary>
    public string EquipoIpLocal => ObtenerIpLocal();
    public string EquipoSistemaOperativo => ObtenerSistemaOperativo();
    public string EquipoProcesador => ObtenerNombreProcesador();
    public string EquipoMemoriaRam => ObtenerMemoriaRam();
    public string EquipoProcesadorYRam => ObtenerProcesadorYRam();
    public string EquipoUsuarioWindows => Environment.UserName;
    public string EquipoTiempoActividad => ObtenerTiempoActividad();

    #endregion
}
