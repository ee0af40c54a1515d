/*
 * Registers a cash movement for the current till: an entry, a withdrawal to the safe, or an
 * expense. The chosen kind is held as a description string in Tipo, and the title, badge, labels
 * and suggested concepts are all derived from it. The amount is kept in two linked forms: the
 * nullable decimal Monto and the editable text MontoTexto, held in step through a shared
 * reentrancy flag. ConfirmarMovimientoAsync checks the amount and concept, fetches the shift
 * summary to build a confirmation message with projected cash, asks the user, then sends a
 * DtoMovimientoCaja through IServicioCaja and raises MovimientoRegistrado on success.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace GalneRen.Interfaz.ModelosVista.CajaTurnos
{
    public partial class ModeloVistaMovimientoCaja : ModeloVistaBase
    {
        private readonly IServicioCaja _servicioCaja;
        private readonly IAppSesion _sesion;
        /// <summary>
        /// Optional; when it is null, a registered movement makes no attempt to open the cash
        /// drawer.
        /// </summary>
        private readonly IServicioCajonDinero? _servicioCajonDinero;

        /// <summary>
        /// Holds the description text of a TipoMovimientoCaja, not the enum value, and starts as
        /// the Entrada description; each display property derived from it is listed so bindings
        /// refresh when the kind changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Titulo))]
        [NotifyPropertyChangedFor(nameof(Subtitulo))]
        [NotifyPropertyChangedFor(nameof(EsEntrada))]
        [NotifyPropertyChangedFor(nameof(EsSalida))]
        [NotifyPropertyChangedFor(nameof(EsRetiro))]
        [NotifyPropertyChangedFor(nameof(BadgeVariante))]
        [NotifyPropertyChangedFor(nameof(BadgeTexto))]
        [NotifyPropertyChangedFor(nameof(EtiquetaMonto))]
        [NotifyPropertyChangedFor(nameof(PlaceholderConcepto))]
        [NotifyPropertyChangedFor(nameof(TextoBotonConfirmar))]
        [NotifyPropertyChangedFor(nameof(ConceptosSugeridos))]
        private string _tipo = GalneRen.Nucleo.Dominio.Enumeraciones.TipoMovimientoCaja.Entrada.ObtenerDescripcion();
        [ObservableProperty] private bool _tieneError;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(MontoFormato))]
        [NotifyPropertyChangedFor(nameof(TieneMonto))]
        private decimal? _monto = 0m;
        [ObservableProperty] private string _concepto = string.Empty;
        [ObservableProperty] private string _mensajeError = string.Empty;
        [ObservableProperty] private string _montoTexto = "0.00";
        /// <summary>
        /// Shared guard for the text/number sync: while it is true, a change to MontoTexto is not
        /// parsed back into Monto, so the two properties cannot keep updating each other.
        /// </summary>
        private bool _actualizandoMontoInterno;

        // ====================== EFECTIVO EN CAJON ======================
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(EfectivoEnCajonFormato))]
        private decimal _efectivoEnCajon;
        [ObservableProperty] private bool _tieneEfectivoEnCajon;

        /// <summary>
        /// Parses typed text into Monto. It writes the backing field _monto directly, which skips
        /// the generated setter, so the Monto, TieneMonto and MontoFormato notifications are raised
        /// by hand.
        /// </summary>
        partial void OnMontoTextoChanged(string value)
        {
            if (_actualizandoMontoInterno)
            {
                return;
            }

            _actualizandoMontoInterno = true;
            try
            {
                // Blank text gives null. Otherwise it first tries the invariant culture with
                // thousands separators disallowed, and then falls back to the current culture with
                // any number style.
                if (string.IsNullOrWhiteSpace(value))
                {
                    _monto = null;
                }
                else if (decimal.TryParse(value, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var val) ||
                         decimal.TryParse(value, NumberStyles.Any, CultureInfo.CurrentCulture, out val))
                {
                    // Negative input is clamped to zero. For example, "-3" sets Monto to 0 and
                    // "12.5" sets it to 12.5.
                    _monto = Math.Max(0m, val);
                }
                else
                {
                    _monto = null;
                }

                OnPropertyChanged(nameof(Monto));
                OnPropertyChanged(nameof(TieneMonto));
                OnPropertyChanged(nameof(MontoFormato));
                // Any edit to the amount clears an earlier validation message.
                TieneError = false;
                MensajeError = string.Empty;
            }
            finally
            {
                // Reset in finally so the guard cannot stay set if a change handler throws.
                _actualizandoMontoInterno = false;
            }
        }

        /// <summary>
        /// Writes Monto back as invariant text with two decimals, so 150 becomes "150.00" and null
        /// becomes "0.00". Setting the flag first stops OnMontoTextoChanged from parsing the text
        /// again.
        /// </summary>
        private void SincronizarMontoAMontoTexto()
        {
            if (_actualizandoMontoInterno)
            {
                return;
            }

            _actualizandoMontoInterno = true;
            try
            {
                MontoTexto = Monto.GetValueOrDefault().ToString("0.00", CultureInfo.InvariantCulture);
            }
            finally
            {
                _actualizandoMontoInterno = false;
            }
        }

        /// <summary>
        /// Called by the view when the amount box loses focus. It normalises the text in the same
        /// way: "12.5" becomes "12.50", and unparseable text, which left Monto null, becomes
        /// "0.00".
        /// </summary>
        public void FormatearMontoAlPerderFoco()
        {
            if (_actualizandoMontoInterno)
            {
                return;
            }

            _actualizandoMontoInterno = true;
            try
            {
                MontoTexto = Monto.GetValueOrDefault().ToString("0.00", CultureInfo.InvariantCulture);
            }
            finally
            {
                _actualizandoMontoInterno = false;
            }
        }

        /// <summary>
        /// Always formatted as es-MX currency, whatever the current culture.
        /// </summary>
        public string EfectivoEnCajonFormato => EfectivoEnCajon.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

        // ====================== PROPIEDADES DE VISTA ======================
        public string InfoCaja => $"{NombreCaja} — {NombreUsuario}";
        /// <summary>
        /// When the session has no name, a fixed default label is used instead.
        /// </summary>
        public string NombreCaja => string.IsNullOrWhiteSpace(_sesion.CajaNombre) ? "Caja Principal" : _sesion.CajaNombre;
        public string NombreUsuario => string.IsNullOrWhiteSpace(_sesion.UsuarioNombre) ? "Cajero en Turno" : _sesion.UsuarioNombre;
        public string NombreSucursal => string.IsNullOrWhiteSpace(_sesion.SucursalNombre) ? "Sucursal Principal" : _sesion.SucursalNombre;

        /// <summary>
        /// Compared case-insensitively against the enum descriptions. Any Tipo that matches neither
        /// Entrada nor RetiroSeguridad counts as an expense.
        /// </summary>
        public bool EsEntrada => string.Equals(Tipo, TipoMovimientoCaja.Entrada.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase);
        public bool EsRetiro => string.Equals(Tipo, TipoMovimientoCaja.RetiroSeguridad.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase);
        public bool EsSalida => !EsEntrada && !EsRetiro;

        public string Titulo => EsEntrada ? "Entrada de Efectivo (+)" : EsRetiro ? "Retiro a Caja Fuerte (-)" : "Salida / Gasto de Caja (-)";
        public string Subtitulo => EsEntrada ? "Ingresa dinero al cajón para dotar de cambio o aportaciones." : EsRetiro ? "Transfiere excedente de efectivo del cajón hacia la caja fuerte." : "Registra egresos de efectivo por compras menores, pagos o insumos.";
        public string EtiquetaMonto => EsEntrada ? "MONTO A INGRESAR AL CAJÓN" : EsRetiro ? "MONTO A RETIRAR A CAJA FUERTE" : "MONTO DE SALIDA / GASTO";
        public string BadgeTexto => EsEntrada ? "Entrada (+)" : EsRetiro ? "Retiro (-)" : "Salida (-)";
        public string BadgeVariante => EsEntrada ? "exito" : EsRetiro ? "advertencia" : "peligro";
        public string PlaceholderConcepto => EsEntrada ? "Ej. Dotación de morralla, aporte de encargado..." : EsRetiro ? "Ej. Excedente de efectivo a caja fuerte..." : "Ej. Pago Sabritas, Bimbo, refresco, insumos...";
        public string TextoBotonConfirmar => EsEntrada ? "Ingresar Efectivo (Enter)" : EsRetiro ? "Registrar Retiro (Enter)" : "Registrar Salida (Enter)";

        /// <summary>
        /// A new array is built on every read and chosen by the current kind.
        /// </summary>
        public IReadOnlyList<string> ConceptosSugeridos => EsEntrada
            ? new[] { "Fondo adicional", "Cambio de morralla", "Aporte del encargado", "Cobro recuperado" }
            : EsRetiro
                ? new[] { "Excedente en cajón", "Retiro a caja fuerte", "Corte parcial", "Resguardo de efectivo" }
                : new[] { "Sabritas", "Bimbo", "Coca-Cola", "Garrafón", "Hielo", "Pago proveedor" };

        /// <summary>
        /// True only for a positive amount; null and 0 both give false.
        /// </summary>
        public bool TieneMonto => Monto.HasValue && Monto.Value > 0m;
        public string MontoFormato => Monto.GetValueOrDefault().ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

        /// <summary>
        /// Set only after the service reports success. It holds the DTO that was sent, not the data
        /// the service returned.
        /// </summary>
        public DtoMovimientoCaja? UltimoMovimiento { get; private set; }
        /// <summary>
        /// Receives the string the service returned in Datos for the registered movement.
        /// </summary>
        public event Action<string>? MovimientoRegistrado;
        public event Action? CancelarMovimiento;

        // ====================== CONSTRUCTOR ======================

        public ModeloVistaMovimientoCaja(IServicioCaja servicioCaja, IAppSesion sesion, IServicioCajonDinero? servicioCajonDinero = null)
        {
            _servicioCaja = servicioCaja;
            _sesion = sesion;
            _servicioCajonDinero = servicioCajonDinero;
        }

        /// <summary>
        /// Loads the expected cash in the drawer from the current shift summary. A failed result or
        /// any exception is swallowed, so EfectivoEnCajon and TieneEfectivoEnCajon keep their
        /// previous values.
        /// </summary>
        public async Task CargarEfectivoActualAsync()
        {
            try
            {
                var res = await _servicioCaja.ObtenerResumenTurnoActualAsync();
                if (res.IsExito && res.Datos != null)
                {
                    EfectivoEnCajon = res.Datos.EfectivoEsperadoEnCajon;
                    TieneEfectivoEnCajon = true;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Accepts the short keys "entrada", "retiro" and "retiro_seguridad" or the enum
        /// descriptions, ignoring case; anything else, including null, becomes Salida. For example,
        /// "RETIRO" selects RetiroSeguridad, and the default concept becomes "Retiro de efectivo a
        /// caja fuerte".
        /// </summary>
        public void ConfigurarTipo(string tipo)
        {
            if (string.Equals(tipo, "entrada", StringComparison.OrdinalIgnoreCase) || 
                string.Equals(tipo, TipoMovimientoCaja.Entrada.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase))
            {
                Tipo = TipoMovimientoCaja.Entrada.ObtenerDescripcion();
            }
            else if (string.Equals(tipo, "retiro", StringComparison.OrdinalIgnoreCase) || 
                     string.Equals(tipo, "retiro_seguridad", StringComparison.OrdinalIgnoreCase) || 
                     string.Equals(tipo, TipoMovimientoCaja.RetiroSeguridad.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase))
            {
                Tipo = TipoMovimientoCaja.RetiroSeguridad.ObtenerDescripcion();
            }
            else
            {
                Tipo = TipoMovimientoCaja.Salida.ObtenerDescripcion();
            }

            // Monto's setter does not update MontoTexto, so the text is synced explicitly after
            // the reset.
            Monto = 0m;
            SincronizarMontoAMontoTexto();
            // Overwrites the concept with the default for the new kind, so switching kinds
            // discards whatever the user typed.
            Concepto = EsEntrada ? "Ingreso extra para cambio" : EsRetiro ? "Retiro de efectivo a caja fuerte" : "Gasto menor / compra de insumos";
            TieneError = false;
            MensajeError = string.Empty;
        }

        [RelayCommand]
        public void CambiarTipo(string nuevoTipo)
        {
            ConfigurarTipo(nuevoTipo);
        }

        [RelayCommand]
        private void SeleccionarConceptoSugerido(string concepto)
        {
            // A blank suggestion is ignored and leaves the current concept and error state as they
            // are.
            if (!string.IsNullOrWhiteSpace(concepto))
            {
                Concepto = concepto;
                TieneError = false;
                MensajeError = string.Empty;
            }
        }

        [RelayCommand]
        private void EstablecerMonto(object? param)
        {
            // The parameter is turned into text and parsed with invariant Float style, which
            // allows no thousands separators; "500" works but "1,000" fails. A null or unparseable
            // value leaves everything unchanged.
            if (param != null && decimal.TryParse(param.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var val))
            {
                Monto = Math.Max(0m, val);
                SincronizarMontoAMontoTexto();
                TieneError = false;
                MensajeError = string.Empty;
            }
        }

        [RelayCommand]
        private void AgregarMonto(object? param)
        {
            if (param != null && decimal.TryParse(param.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var val))
            {
                // Adds to the current amount, treating null as zero, and clamps at zero. For
                // example, 100 plus "-150" gives 0, not -50.
                Monto = Math.Max(0m, (Monto ?? 0m) + val);
                SincronizarMontoAMontoTexto();
                TieneError = false;
                MensajeError = string.Empty;
            }
        }

        [RelayCommand]
        private void LimpiarMonto()
        {
            Monto = 0m;
            SincronizarMontoAMontoTexto();
            TieneError = false;
            MensajeError = string.Empty;
        }

        [RelayCommand]
        private async Task ConfirmarMovimientoAsync()
        {
            // Null counts as zero here, so an empty or unparseable amount fails the check below.
            decimal montoVal = Monto ?? 0m;
            if (montoVal <= 0m)
            {
                TieneError = true;
                MensajeError = "El monto debe ser mayor a cero.";
                return;
            }

            if (string.IsNullOrWhiteSpace(Concepto))
            {
                TieneError = true;
                MensajeError = "Escriba el concepto o motivo del movimiento.";
                return;
            }

            // The kind is captured once so the message, title and button all follow the same
            // branch.
            bool esEntrada = EsEntrada;
            // The summary is fetched again here rather than read from EfectivoEnCajon, so
            // projections use the latest figures. A failed result leaves resumen null, and the
            // projection lines are left out.
            var resTurno = await _servicioCaja.ObtenerResumenTurnoActualAsync();
            DtoResumenTurno? resumen = resTurno.IsExito ? resTurno.Datos : null;

            // Construir mensaje dinámico de confirmación
            var builder = new System.Text.StringBuilder();
            if (esEntrada)
            {
                builder.AppendLine("¿Confirmas el ingreso de efectivo a la caja registradora?\n");
                builder.AppendLine($"• Monto a ingresar: {montoVal:C2}");
                builder.AppendLine($"• Motivo / Concepto: {Concepto.Trim()}");
                if (resumen != null)
                {
                    // For example, 800 in the drawer plus a 200 entry projects 1,000.
                    decimal proyectado = resumen.EfectivoEsperadoEnCajon + montoVal;
                    builder.AppendLine($"• Efectivo actual en cajón: {resumen.EfectivoEsperadoEnCajon:C2}");
                    builder.AppendLine($"• Efectivo resultante proyectado: {proyectado:C2}");
                }
                builder.AppendLine("\nEste importe sumará directamente al efectivo disponible en el cajón para el turno actual.");
            }
            else
            {
                string tipoTexto = EsRetiro ? "el retiro de efectivo a caja fuerte" : "la salida / gasto de efectivo de la caja";
                builder.AppendLine($"¿Confirmas {tipoTexto}?\n");
                builder.AppendLine($"• Monto a retirar: {montoVal:C2}");
                builder.AppendLine($"• Motivo / Concepto: {Concepto.Trim()}");
                if (resumen != null)
                {
                    // For example, 500 in the drawer and a 700 withdrawal gives -200, which
                    // triggers the critical warning. With 500 in the drawer, an opening fund of
                    // 300 and a 250 withdrawal, 250 remains, below the fund, so the fund warning
                    // is added instead.
                    decimal restante = resumen.EfectivoEsperadoEnCajon - montoVal;
                    builder.AppendLine($"• Efectivo actual en cajón: {resumen.EfectivoEsperadoEnCajon:C2}");
                    builder.AppendLine($"• Efectivo restante proyectado: {restante:C2}");

                    // The insufficient-cash warning takes precedence; the opening-fund warning
                    // appears only when there is enough cash and a positive fund.
                    if (montoVal > resumen.EfectivoEsperadoEnCajon)
                    {
                        builder.AppendLine("\n[AVISO CRITICO: EFECTIVO INSUFICIENTE EN CAJÓN]");
                        builder.AppendLine($"El monto a retirar ({montoVal:C2}) excede el efectivo actual disponible en el cajón ({resumen.EfectivoEsperadoEnCajon:C2}). Si continúas, la caja quedará con un saldo negativo de {restante:C2} y generará un faltante en el corte de caja.");
                    }
                    else if (restante < resumen.FondoInicial && resumen.FondoInicial > 0m)
                    {
                        builder.AppendLine("\n[AVISO DE FONDO DE CAMBIO]");
                        builder.AppendLine($"El efectivo restante ({restante:C2}) quedará por debajo del fondo inicial de apertura ({resumen.FondoInicial:C2}). Asegúrate de conservar suficiente morralla para dar cambio en mostrador.");
                    }
                }
                else
                {
                    // For withdrawals and expenses, this generic note appears only when no summary
                    // was available.
                    builder.AppendLine("\nEste importe se descontará del efectivo disponible en el turno de cobro.");
                }
            }

            string tituloDialogo = esEntrada ? "Confirmar Entrada de Efectivo" : EsRetiro ? "Confirmar Retiro a Caja Fuerte" : "Confirmar Salida de Efectivo";
            // Withdrawals and expenses share the same accept button label.
            string botonAceptar = esEntrada ? "Sí, Ingresar Efectivo" : "Sí, Registrar Salida";

            // Withdrawals and expenses pass true as the third argument, entries false. If the user
            // declines, the method returns before anything is sent or any state changes.
            if (!Confirmar(tituloDialogo, builder.ToString().TrimEnd(), !esEntrada, botonAceptar, "Revisar"))
            {
                return;
            }

            // The busy flag is set only after confirmation and is always cleared in finally.
            EstaProcesando = true;
            TieneError = false;
            MensajeError = string.Empty;

            try
            {
                // The concept is trimmed, and Tipo is sent as its description string.
                var dto = new DtoMovimientoCaja
                {
                    CajaId = _sesion.CajaId,
                    UsuarioId = _sesion.UsuarioId,
                    Tipo = Tipo,
                    Monto = montoVal,
                    Concepto = Concepto.Trim()
                };

                var res = await _servicioCaja.RegistrarMovimientoAsync(dto);
                // Success needs both IsExito and non-null Datos; otherwise the service's message
                // is shown as the error.
                if (res.IsExito && res.Datos != null)
                {
                    UltimoMovimiento = dto;

                    // Reaccionar del lado de la interfaz disparando la apertura física de forma asíncrona y no bloqueante
                    if (_servicioCajonDinero != null)
                    {
                        // Runs on the thread pool without being awaited, so the command ends and
                        // the event fires without waiting for the drawer. Any exception is logged
                        // as a warning and never reaches the user.
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                await _servicioCajonDinero.AbrirCajonAsync(null, null);
                            }
                            catch (Exception ex)
                            {
                                Serilog.Log.Warning(ex, "No se pudo abrir el cajon de dinero tras registrar movimiento de caja");
                            }
                        });
                    }

                    // Raised once the drawer opening has been started, which may be before it
                    // finishes.
                    MovimientoRegistrado?.Invoke(res.Datos);
                }
                else
                {
                    TieneError = true;
                    MensajeError = res.Mensaje;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the registration call are shown to the user instead of
                // propagating out of the command.
                TieneError = true;
                MensajeError = $"Error al registrar movimiento: {ex.Message}";
            }
            finally
            {
                EstaProcesando = false;
            }
        }

        [RelayCommand]
        private void Cancelar()
        {
            // Only raises the event; the amount, concept and error state are left as they are.
            CancelarMovimiento?.Invoke();
        }
    }
}
