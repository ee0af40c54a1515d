using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Constantes;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Wpf.Ui.Controls;

namespace GalneRen.Interfaz.ModelosVista.Configuracion;

/// <summary>
/// ViewModel del asistente inicial de configuración (activación del sistema) de GalneRen.
/// Valida formularios en vivo, detecta el país del sistema y vincula terminales al Servidor Principal.
/// </summary>
public partial class ModeloVistaActivacion : ModeloVistaBase
{
    private readonly IServicioConfiguracion _servicioConfiguracion;
    private readonly IServicioSincronizacionLan? _servicioSincronizacionLan;
    private readonly IServicioEnlaceVpn? _servicioEnlaceVpn;
    private readonly IRepositorioPreferencias? _repositorioPreferencias;

    [ObservableProperty]
    private bool _enlazandoNubeActivacion;

    private string? _tokenNubeActivacion;
    private string? _urlApiActivacion;
    private string? _emailNubeActivacion;
    private string? _ipVpnAsignadaActivacion;
    private string? _subredVpnActivacion;
    private string? _ipMatrizVpnActivacion;

    /// <summary>
    /// Lista de países soportados.
    /// </summary>
    public IReadOnlyList<InfoPaisLATAM> ListaPaises { get; } = PaisesLATAM.Lista;

    /// <summary>
    /// Lista de giros o tipos de negocio (nativos o extensiones futuras).
    /// </summary>
    public IReadOnlyList<InfoGiroNegocio> ListaGirosNegocio { get; } = GirosNegocioGalneRen.Lista;

    /// <summary>
    /// Obtiene o establece el giro de negocio seleccionado para la activación.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ResumenCategoriasGiro))]
    private InfoGiroNegocio _giroSeleccionado = GirosNegocioGalneRen.Lista[0];

    /// <summary>
    /// País seleccionado, detectado inicialmente a partir del sistema.
    /// </summary>
    [ObservableProperty]
    private InfoPaisLATAM _paisSeleccionado = PaisesLATAM.DetectarPaisDeSistema();

    /// <summary>
    /// Nombre del identificador fiscal del país seleccionado.
    /// </summary>
    [ObservableProperty]
    private string _nombreIdFiscal = PaisesLATAM.DetectarPaisDeSistema().NombreIdFiscal;

    /// <summary>
    /// Ejemplo de identificador fiscal del país seleccionado.
    /// </summary>
    [ObservableProperty]
    private string _ejemploIdentificacion = PaisesLATAM.DetectarPaisDeSistema().EjemploIdFiscal;

    /// <summary>
    /// Resumen de categorías/subrubros para mostrar en la UI amigable.
    /// </summary>
    public string ResumenCategoriasGiro => GiroSeleccionado?.ResumenCategorias ?? "General";

    /// <summary>
    /// Indica si la estación es caja secundaria (requiere enlazarse a un servidor principal existente).
    /// </summary>
    public bool EsCajaSecundaria => !EsServidorPrincipal;

    private void ActualizarCajasPorSucursalSeleccionada()
    {
        CajasServidorDisponibles.Clear();
        // In new-branch mode no existing registers are listed, since the branch does not exist on
        // the server yet.
        if (SucursalServidorSeleccionada == null || ModoNuevaSucursal)
        {
            TieneCajasServidor = false;
            return;
        }

        // The full register list is kept apart so that changing branch only filters it again, with
        // no new query to the server.
        var cajasDeSucursal = _todasLasCajasServidor.Where(c => c.SucursalId == SucursalServidorSeleccionada.SucursalId).ToList();
        foreach (var c in cajasDeSucursal)
        {
            CajasServidorDisponibles.Add(c);
        }

        TieneCajasServidor = CajasServidorDisponibles.Count > 0;

        if (TieneCajasServidor)
        {
            // The default is the first register that is neither linked nor has an open shift. If
            // every register is taken, the first one is selected anyway, but the mode switches to
            // creating a new register with the next number.
            var cajaPredeterminada = CajasServidorDisponibles.FirstOrDefault(c => !c.EstaVinculada && !c.TieneTurnoAbierto);
            CajaServidorSeleccionada = cajaPredeterminada ?? CajasServidorDisponibles.FirstOrDefault();

            ModoEnlazarCajaExistente = cajaPredeterminada != null;
            if (cajaPredeterminada != null)
            {
                NombreCaja = cajaPredeterminada.Nombre;
            }
            else
            {
                // The next number comes from all registers in the branch, free or linked. For
                // example, with "Caja 1" and "Caja 3" the helper in DtoCajaServidorResumen decides
                // the result, and this method only formats it as "Caja N".
                var siguienteNumero = CalcularSiguienteNumeroCaja();
                NombreCaja = $"Caja {siguienteNumero}";
                PlaceholderCajaNueva = $"Ej. Caja {siguienteNumero}";
            }
        }
        else
        {
            ModoEnlazarCajaExistente = false;
            NombreCaja = "Caja 1";
            PlaceholderCajaNueva = "Ej. Caja 1";
        }
    }

    /// <summary>
    /// Calcula el siguiente número secuencial de caja en la sucursal seleccionada (independientemente de si están vinculadas o libres).
    /// </summary>
    public int CalcularSiguienteNumeroCaja()
    {
        return DtoCajaServidorResumen.CalcularSiguienteNumeroCaja(CajasServidorDisponibles);
    }

    /// <summary>
    /// Indica si el usuario ya configuró el flujo correspondiente al modo seleccionado.
    /// </summary>
    public bool PuedeConfigurarCaja => ModoNuevaSucursal || SucursalServidorSeleccionada != null;

    /// <summary>
    /// Indica si se debe mostrar el aviso recomendando probar la conexión antes de configurar.
    /// </summary>
    public bool MostrarAvisoProbarConexion => !ConexionExitosa && !TieneSucursalesServidor && !TieneCajasServidor;

    /// <summary>
    /// Indica si se debe mostrar el campo de texto libre para el nombre de caja (cuando no hay cajas existentes en Firebird).
    /// </summary>
    public bool MostrarCampoNombreCajaManual => ConexionExitosa && !TieneCajasServidor && !ModoNuevaSucursal && SucursalServidorSeleccionada != null;

    public event Action? ActivacionCompletada;

    #region Validaciones Reactivas y Propiedades de Error UI

    /// <summary>
    /// Error de validación en vivo para el nombre del negocio.
    /// </summary>
    public string ErrorNombreNegocio => _tocoNombreNegocio && string.IsNullOrWhiteSpace(NombreNegocio) ? "Obligatorio: ingresa el nombre de tu negocio" : string.Empty;
    public bool TieneErrorNombreNegocio => !string.IsNullOrEmpty(ErrorNombreNegocio);

    /// <summary>
    /// Error de validación en vivo para el teléfono o WhatsApp (mínimo 10 dígitos).
    /// </summary>
    private int ContarDigitosTelefono()
    {
        return string.IsNullOrWhiteSpace(Telefono) ? 0 : Telefono.Count(char.IsDigit);
    }

    /// <summary>
    /// A valid number has 10 to 15 digits after removing the allowed separators.
    /// </summary>
    private bool TelefonoFormatoValido()
    {
        if (string.IsNullOrWhiteSpace(Telefono)) return false;
        var digitos = ContarDigitosTelefono();
        return Telefono.All(c => char.IsDigit(c) || c == ' ' || c == '-' || c == '+' || c == '(' || c == ')')
            && digitos >= 10
            && digitos <= 15;
    }

    /// <summary>
    /// The messages are checked in a fixed order: required, allowed characters, then digit count.
    /// Only the first failing rule is shown. Spaces, '-', '+' and parentheses are allowed but do
    /// not count as digits. For example, "+52 (55) 1234-5678" has 12 digits.
    /// </summary>
    public string ErrorTelefono
    {
        get
        {
            // Before the field is first edited, an empty value shows no error, so a fresh form
            // does not start in red.
            if (!_tocoTelefono && string.IsNullOrEmpty(Telefono)) return string.Empty;
            if (string.IsNullOrWhiteSpace(Telefono)) return "Obligatorio: ingresa tu número";
            if (!Telefono.All(c => char.IsDigit(c) || c == ' ' || c == '-' || c == '+' || c == '(' || c == ')'))
                return "Solo números (ej. 55 1234 5678)";
            var digitos = ContarDigitosTelefono();
            if (digitos < 10) return $"Mín. 10 dígitos ({digitos}/10)";
            if (digitos > 15) return "Máximo 15 dígitos";
            return string.Empty;
        }
    }
    public bool TieneErrorTelefono => !string.IsNullOrEmpty(ErrorTelefono);

    /// <summary>
    /// Error de validación en vivo para el nombre de la sucursal.
    /// </summary>
    public string ErrorNombreSucursal => _tocoNombreSucursal && string.IsNullOrWhiteSpace(NombreSucursal) ? "Obligatorio: ingresa el nombre de sucursal" : string.Empty;
    public bool TieneErrorNombreSucursal => !string.IsNullOrEmpty(ErrorNombreSucursal);

    /// <summary>
    /// Error de validación en vivo para el nombre de la caja local del servidor (cuando se reserva una caja).
    /// </summary>
    public string ErrorNombreCaja => _tocoNombreCaja && OperarComoCajaLocal && string.IsNullOrWhiteSpace(NombreCaja) ? "Obligatorio: ingresa el nombre de caja" : string.Empty;
    public bool TieneErrorNombreCaja => !string.IsNullOrEmpty(ErrorNombreCaja);

    /// <summary>
    /// Error de validación en vivo para el nombre del administrador.
    /// </summary>
    public string ErrorNombreAdmin => _tocoNombreAdmin && string.IsNullOrWhiteSpace(NombreAdmin) ? "Obligatorio: ingresa el nombre del administrador" : string.Empty;
    public bool TieneErrorNombreAdmin => !string.IsNullOrEmpty(ErrorNombreAdmin);

    /// <summary>
    /// Error de validación en vivo para el nombre de usuario.
    /// </summary>
    public string ErrorUsernameAdmin => _tocoUsernameAdmin && string.IsNullOrWhiteSpace(UsernameAdmin) ? "Obligatorio: ingresa el usuario" : string.Empty;
    public bool TieneErrorUsernameAdmin => !string.IsNullOrEmpty(ErrorUsernameAdmin);

    /// <summary>
    /// Error de validación en vivo para la contraseña (longitud mínima de 8 caracteres).
    /// </summary>
    public string ErrorPasswordAdmin
    {
        get
        {
            // The length check counts characters as typed, and a value made only of spaces always
            // fails. The same applies to the PIN below.
            if (!_tocoPasswordAdmin && string.IsNullOrEmpty(PasswordAdmin)) return string.Empty;
            if (string.IsNullOrWhiteSpace(PasswordAdmin) || PasswordAdmin.Length < 8)
                return $"Mínimo 8 caracteres (llevas {(PasswordAdmin?.Length ?? 0)}/8)";
            // Password and PIN are compared after trimming and ignoring case. This rule appears in
            // both error properties so that the message shows under whichever field was edited
            // last.
            if (!string.IsNullOrWhiteSpace(PinAdmin) && string.Equals(PasswordAdmin.Trim(), PinAdmin.Trim(), StringComparison.OrdinalIgnoreCase))
                return "La contraseña no debe ser igual al PIN";
            return string.Empty;
        }
    }
    public bool TieneErrorPasswordAdmin => !string.IsNullOrEmpty(ErrorPasswordAdmin);

    /// <summary>
    /// Error de validación en vivo para el PIN rápido (4 a 6 dígitos numéricos).
    /// </summary>
    public string ErrorPinAdmin
    {
        get
        {
            if (!_tocoPinAdmin && string.IsNullOrEmpty(PinAdmin)) return string.Empty;
            if (string.IsNullOrWhiteSpace(PinAdmin) || !PinAdmin.All(char.IsDigit)) return "Solo números (4 a 6 dígitos)";
            // The counter shows "/4" even when the PIN is too long, for example "7/4".
            if (PinAdmin.Length < 4 || PinAdmin.Length > 6) return $"De 4 a 6 dígitos (llevas {PinAdmin.Length}/4)";
            if (!string.IsNullOrWhiteSpace(PasswordAdmin) && string.Equals(PasswordAdmin.Trim(), PinAdmin.Trim(), StringComparison.OrdinalIgnoreCase))
                return "El PIN no debe ser igual a la contraseña";
            return string.Empty;
        }
    }
    public bool TieneErrorPinAdmin => !string.IsNullOrEmpty(ErrorPinAdmin);

    /// <summary>
    /// Error de validación en vivo para la IP del servidor cliente.
    /// </summary>
    public string ErrorIpServidor => _tocoIpServidor && string.IsNullOrWhiteSpace(IpServidor) ? "Obligatorio: ingresa la IP o nombre del servidor" : string.Empty;
    public bool TieneErrorIpServidor => !string.IsNullOrEmpty(ErrorIpServidor);

    /// <summary>
    /// Error de validación en vivo para el nombre de la nueva sucursal.
    /// </summary>
    public string ErrorNombreNuevaSucursal => _tocoNombreNuevaSucursal && ModoNuevaSucursal && string.IsNullOrWhiteSpace(NombreNuevaSucursal) ? "Obligatorio: ingresa el nombre de la nueva sucursal" : string.Empty;
    public bool TieneErrorNombreNuevaSucursal => !string.IsNullOrEmpty(ErrorNombreNuevaSucursal);

    /// <summary>
    /// Indica si el formulario completo de instalación como Servidor Principal es válido.
    /// </summary>
    public bool FormularioServidorValido =>
        !string.IsNullOrWhiteSpace(NombreNegocio) &&
        TelefonoFormatoValido() &&
        !string.IsNullOrWhiteSpace(NombreSucursal) &&
        (!OperarComoCajaLocal || !string.IsNullOrWhiteSpace(NombreCaja)) &&
        !string.IsNullOrWhiteSpace(NombreAdmin) &&
        !string.IsNullOrWhiteSpace(UsernameAdmin) &&
        !string.IsNullOrWhiteSpace(PasswordAdmin) && PasswordAdmin.Length >= 8 &&
        !string.IsNullOrWhiteSpace(PinAdmin) && PinAdmin.Length >= 4 && PinAdmin.Length <= 6 && PinAdmin.All(char.IsDigit) &&
        !string.Equals(PasswordAdmin.Trim(), PinAdmin.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Mensaje resumen de validación en vivo para mostrar estado al usuario.
    /// </summary>
    public string MensajeEstadoValidacionServidor
    {
        get
        {
            if (FormularioServidorValido)
                return "Todo listo: se configurarán impuestos oficiales, unidades de medida y categorías de tu giro.";

            var faltantes = new List<string>();
            if (string.IsNullOrWhiteSpace(NombreNegocio)) faltantes.Add("Nombre del negocio");
            if (!TelefonoFormatoValido()) faltantes.Add("Teléfono / WhatsApp (10 dígitos)");
            if (string.IsNullOrWhiteSpace(NombreSucursal)) faltantes.Add("Sucursal");
            if (OperarComoCajaLocal && string.IsNullOrWhiteSpace(NombreCaja)) faltantes.Add("Caja");
            if (string.IsNullOrWhiteSpace(NombreAdmin)) faltantes.Add("Nombre del administrador");
            if (string.IsNullOrWhiteSpace(UsernameAdmin)) faltantes.Add("Usuario");
            if (string.IsNullOrWhiteSpace(PasswordAdmin) || PasswordAdmin.Length < 8) faltantes.Add("Contraseña (mín. 8 caracteres)");
            // The same-credentials message is added only when the PIN itself is valid, so the list
            // never names the PIN twice.
            if (string.IsNullOrWhiteSpace(PinAdmin) || PinAdmin.Length < 4 || PinAdmin.Length > 6 || !PinAdmin.All(char.IsDigit))
                faltantes.Add("PIN numérico (4 a 6 dígitos)");
            else if (!string.IsNullOrWhiteSpace(PasswordAdmin) && string.Equals(PasswordAdmin.Trim(), PinAdmin.Trim(), StringComparison.OrdinalIgnoreCase))
                faltantes.Add("Contraseña y PIN deben ser distintos");

            return "Completa los campos obligatorios (*) para continuar: " + string.Join(" · ", faltantes);
        }
    }

    /// <summary>
    /// Indica si el formulario como Caja Secundaria/Terminal Extra es válido.
    /// </summary>
    public bool FormularioTerminalValido
    {
        get
        {
            // A successful connection test is required before anything else counts. Editing the IP
            // resets ConexionExitosa, so the new address must be tested again.
            if (string.IsNullOrWhiteSpace(IpServidor) || !ConexionExitosa)
            {
                return false;
            }

            if (ModoNuevaSucursal)
            {
                return !string.IsNullOrWhiteSpace(NombreNuevaSucursal) && !string.IsNullOrWhiteSpace(NombreCaja);
            }

            if (SucursalServidorSeleccionada == null)
            {
                return false;
            }

            // A terminal joining an existing branch without its own register only needs the
            // branch.
            if (!OperarTerminalComoCaja)
            {
                return true;
            }

            if (ModoEnlazarCajaExistente)
            {
                // Link mode accepts only a register that is not linked to another machine.
                return CajaServidorSeleccionada != null && !CajaServidorSeleccionada.EstaVinculada;
            }

            return !string.IsNullOrWhiteSpace(NombreCaja);
        }
    }

    /// <summary>
    /// Mensaje resumen de validación en vivo del formulario como terminal.
    /// </summary>
    public string MensajeEstadoValidacionTerminal
    {
        get
        {
            if (FormularioTerminalValido)
            {
                if (ModoNuevaSucursal || OperarTerminalComoCaja)
                    return "Conexión verificada y estación lista. Se solicitará autorización del Administrador para vincular.";
                return "Conexión verificada. Se vinculará como Equipo Administrativo en Red (requiere PIN/Contraseña de Administrador).";
            }

            if (string.IsNullOrWhiteSpace(IpServidor))
                return "Paso 1: Ingresa la dirección IP o nombre de red del Servidor Principal (*).";
            if (!ConexionExitosa)
                return "Paso 1: Pulsa 'Probar Conexión' para verificar la red y cargar las sucursales disponibles.";
            if (ModoNuevaSucursal && string.IsNullOrWhiteSpace(NombreNuevaSucursal))
                return "Paso 2: Ingresa el nombre de la nueva sucursal (*).";
            if (!ModoNuevaSucursal && SucursalServidorSeleccionada == null)
                return "Paso 2: Selecciona la sucursal a la cual vincular esta computadora (*).";
            // These steps follow the same order as FormularioTerminalValido, so the first unmet
            // condition is the one described.
            if (!ModoNuevaSucursal && ModoEnlazarCajaExistente && CajaServidorSeleccionada == null)
                return "Paso 3: Selecciona la caja a enlazar (*).";
            if (!ModoNuevaSucursal && ModoEnlazarCajaExistente && CajaServidorSeleccionada != null && CajaServidorSeleccionada.EstaVinculada)
                return "La caja seleccionada ya está en uso en otro equipo. Elige 'Crear una nueva Caja' o selecciona otra disponible.";
            if (string.IsNullOrWhiteSpace(NombreCaja))
                return "Paso 3: Ingresa el nombre de esta caja / terminal (*).";

            return "Completa los pasos indicados para vincular la terminal.";
        }
    }

    /// <summary>
    /// Every error and summary property is computed rather than stored. Each input change must
    /// raise all of them again, or the bound UI shows stale results.
    /// </summary>
    private void NotificarValidacionReactiva()
    {
        OnPropertyChanged(nameof(ErrorNombreNegocio));
        OnPropertyChanged(nameof(TieneErrorNombreNegocio));
        OnPropertyChanged(nameof(ErrorTelefono));
        OnPropertyChanged(nameof(TieneErrorTelefono));
        OnPropertyChanged(nameof(ErrorNombreSucursal));
        OnPropertyChanged(nameof(TieneErrorNombreSucursal));
        OnPropertyChanged(nameof(ErrorNombreCaja));
        OnPropertyChanged(nameof(TieneErrorNombreCaja));
        OnPropertyChanged(nameof(ErrorNombreAdmin));
        OnPropertyChanged(nameof(TieneErrorNombreAdmin));
        OnPropertyChanged(nameof(ErrorUsernameAdmin));
        OnPropertyChanged(nameof(TieneErrorUsernameAdmin));
        OnPropertyChanged(nameof(ErrorPasswordAdmin));
        OnPropertyChanged(nameof(TieneErrorPasswordAdmin));
        OnPropertyChanged(nameof(ErrorPinAdmin));
        OnPropertyChanged(nameof(TieneErrorPinAdmin));
        OnPropertyChanged(nameof(ErrorIpServidor));
        OnPropertyChanged(nameof(TieneErrorIpServidor));
        OnPropertyChanged(nameof(ErrorNombreNuevaSucursal));
        OnPropertyChanged(nameof(TieneErrorNombreNuevaSucursal));
        OnPropertyChanged(nameof(FormularioServidorValido));
        OnPropertyChanged(nameof(MensajeEstadoValidacionServidor));
        OnPropertyChanged(nameof(FormularioTerminalValido));
        OnPropertyChanged(nameof(MensajeEstadoValidacionTerminal));
    }

    #endregion

    #region Propiedades Bindeables de Instalación Terminal

    /// <summary>
    /// Indica si la instalación actual es para operar en el Servidor Principal (true) o unirse como Caja Secundaria (false).
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EsCajaSecundaria))]
    private bool _esServidorPrincipal = true;

    /// <summary>
    /// IP o nombre de red del equipo donde está instalado el Servidor Principal.
    /// </summary>
    [ObservableProperty]
    private string _ipServidor = string.Empty;

    /// <summary>
    /// Puerto donde escucha el Servidor Principal (por defecto 3051).
    /// </summary>
    [ObservableProperty]
    private string _puertoServidorTexto = "3051";

    /// <summary>
    /// Ruta o directorio compartido del Servidor Principal (por defecto C:\GalneRen\Datos\galneren_server.fdb).
    /// </summary>
    [ObservableProperty]
    private string _rutaRedServidor = @"C:\GalneRen\Datos\galneren_server.fdb";

    /// <summary>
    /// Indica si se está probando la conexión de red.
    /// </summary>
    [ObservableProperty]
    private bool _probandoConexion;

    /// <summary>
    /// Mensaje de retorno de la prueba de red (éxito o error).
    /// </summary>
    [ObservableProperty]
    private string _mensajeConexion = string.Empty;

    /// <summary>
    /// Indica si se debe mostrar el mensaje informativo de la conexión.
    /// </summary>
    [ObservableProperty]
    private bool _mostrarMensajeConexion;

    /// <summary>
    /// Severidad del mensaje informativo (Éxito, Advertencia, Error).
    /// </summary>
    [ObservableProperty]
    private InfoBarSeverity _severidadMensajeConexion;

    /// <summary>
    /// Indica si la conexión de red logró consultarse exitosamente.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MostrarAvisoProbarConexion))]
    [NotifyPropertyChangedFor(nameof(MostrarCampoNombreCajaManual))]
    [NotifyPropertyChangedFor(nameof(FormularioTerminalValido))]
    [NotifyPropertyChangedFor(nameof(MensajeEstadoValidacionTerminal))]
    private bool _conexionExitosa;

    /// <summary>
    /// Colección de sucursales disponibles en el Servidor Principal para cuando la computadora actúa como Caja Secundaria.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<DtoSucursalServidorResumen> SucursalesServidorDisponibles { get; } = new();

    /// <summary>
    /// Sucursal seleccionada por el operador (ya sea existente o nueva).
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PuedeConfigurarCaja))]
    [NotifyPropertyChangedFor(nameof(MostrarCampoNombreCajaManual))]
    private DtoSucursalServidorResumen? _sucursalServidorSeleccionada;

    /// <summary>
    /// Indica si el servidor remoto devolvió nombres de sucursales en su lista.
    /// </summary>
    [ObservableProperty]
    private bool _tieneSucursalesServidor;

    /// <summary>
    /// Indica si el operador marcó "+ Crear una nueva sucursal" para la nueva estación.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PuedeConfigurarCaja))]
    [NotifyPropertyChangedFor(nameof(MostrarCampoNombreCajaManual))]
    private bool _modoNuevaSucursal;

    /// <summary>
    /// Nombre de la nueva sucursal a inicializar en el servidor.
    /// </summary>
    [ObservableProperty]
    private string _nombreNuevaSucursal = string.Empty;

    /// <summary>
    /// Prefijo opcional de folios para la nueva sucursal.
    /// </summary>
    [ObservableProperty]
    private string _prefijoNuevaSucursal = string.Empty;

    /// <summary>
    /// Dirección física de la nueva sucursal.
    /// </summary>
    [ObservableProperty]
    private string _direccionNuevaSucursal = string.Empty;

    /// <summary>
    /// Colección de cajas filtradas de la sucursal seleccionada obtenidas consultando directamente en Firebird.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<DtoCajaServidorResumen> CajasServidorDisponibles { get; } = new();

    private readonly System.Collections.Generic.List<DtoCajaServidorResumen> _todasLasCajasServidor = new();

    /// <summary>
    /// Caja seleccionada por el operador (ya sea existente o nueva).
    /// </summary>
    [ObservableProperty]
    private DtoCajaServidorResumen? _cajaServidorSeleccionada;

    /// <summary>
    /// Indica si el servidor remoto devolvió nombres de cajas en su lista.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MostrarAvisoProbarConexion))]
    [NotifyPropertyChangedFor(nameof(MostrarCampoNombreCajaManual))]
    private bool _tieneCajasServidor;

    /// <summary>
    /// Indica si el operador eligió enlazarse a una caja existente (en lugar de crear una nueva).
    /// </summary>
    [ObservableProperty]
    private bool _modoEnlazarCajaExistente = true;

    /// <summary>
    /// Indica si el terminal opera cobro como caja propia (true) o no (false, no materializa caja).
    /// </summary>
    [ObservableProperty]
    private bool _operarTerminalComoCaja = true;

    /// <summary>
    /// Placeholder para el campo de texto libre del nombre de la caja nueva.
    /// </summary>
    [ObservableProperty]
    private string _placeholderCajaNueva = "Ej. Caja 2, Caja Mostrador";

    /// <summary>
    /// Indica si se muestra el modal de autorización admin al unirse como caja secundaria.
    /// </summary>
    [ObservableProperty]
    private bool _mostrarModalAutorizacionAdmin;

    /// <summary>
    /// PIN o Contraseña del Administrador ingresado en el modal de autorización.
    /// </summary>
    [ObservableProperty]
    private string _pinOContrasenaAdmin = string.Empty;

    /// <summary>
    /// Indica si el PIN del administrador ingresado en el modal de autorización ocurrió con error.
    /// </summary>
    [ObservableProperty]
    private bool _tieneErrorAutorizacion;

    /// <summary>
    /// Mensaje de error descriptivo en el modal de autorización.
    /// </summary>
    [ObservableProperty]
    private string _mensajeErrorAutorizacion = string.Empty;

    /// <summary>
    /// Indica si se están validando las credenciales del administrador.
    /// </summary>
    [ObservableProperty]
    private bool _validandoAutorizacion;

    /// <summary>
    /// Hardware ID local de la máquina actual.
    /// </summary>
    [ObservableProperty]
    private string _hardwareIdLocal = string.Empty;

    /// <summary>
    /// Clave de licencia ingresada por el cliente manualmente (opcional).
    /// </summary>
    [ObservableProperty]
    private string _claveLicenciaCliente = string.Empty;

    #endregion

    #region Propiedades de Errores de Validación Tocados

    private bool _tocoNombreNegocio;
    private bool _tocoTelefono;
    private bool _tocoNombreSucursal;
    private bool _tocoNombreCaja;
    private bool _tocoNombreAdmin;
    private bool _tocoUsernameAdmin;
    private bool _tocoPasswordAdmin;
    private bool _tocoPinAdmin;
    private bool _tocoIpServidor;
    private bool _tocoNombreNuevaSucursal;

    /// <summary>
    /// Indica si el usuario quiere forzar la transferencia de control de la caja a la terminal actual.
    /// </summary>
    [ObservableProperty]
    private bool _forzarTransferenciaCaja;

    #endregion

    #region Propiedades Bindeables de Instalación Servidor

    /// <summary>
    /// Nombre del negocio (obligatorio).
    /// </summary>
    [ObservableProperty]
    private string _nombreNegocio = string.Empty;

    /// <summary>
    /// Registro Federal de Contribuyentes (opcional).
    /// </summary>
    [ObservableProperty]
    private string _rfc = string.Empty;

    /// <summary>
    /// Teléfono o WhatsApp del negocio (obligatorio).
    /// </summary>
    [ObservableProperty]
    private string _telefono = string.Empty;

    /// <summary>
    /// Nombre de la sucursal principal (por defecto 'Sucursal Principal').
    /// </summary>
    [ObservableProperty]
    private string _nombreSucursal = "Sucursal Principal";

    /// <summary>
    /// Dirección física de la sucursal (opcional).
    /// </summary>
    [ObservableProperty]
    private string _direccionSucursal = string.Empty;

    /// <summary>
    /// Nombre de la caja de cobro (por defecto 'Caja 1').
    /// </summary>
    [ObservableProperty]
    private string _nombreCaja = "Caja 1";

    /// <summary>
    /// Indica si el Servidor Principal es también Caja de cobros local (true).
    /// </summary>
    [ObservableProperty]
    private bool _operarComoCajaLocal = true;

    /// <summary>
    /// Nombre completo del usuario administrador principal (obligatorio).
    /// </summary>
    [ObservableProperty]
    private string _nombreAdmin = string.Empty;

    /// <summary>
    /// Nombre de usuario/login del administrador principal (por defecto 'admin').
    /// </summary>
    [ObservableProperty]
    private string _usernameAdmin = "admin";

    /// <summary>
    /// Contraseña/Password del administrador principal (obligatoria).
    /// </summary>
    [ObservableProperty]
    private string _passwordAdmin = string.Empty;

    /// <summary>
    /// PIN numérico rápido para autorizar operaciones sensibles (obligatorio).
    /// </summary>
    [ObservableProperty]
    private string _pinAdmin = string.Empty;

    #endregion

    #region Propiedades de Manejo de Errores y Modales

    /// <summary>
    /// Indica si ocurrió un error durante la configuración.
    /// </summary>
    [ObservableProperty]
    private bool _tieneError;

    /// <summary>
    /// Mensaje de error descriptivo para mostrar de forma amigable.
    /// </summary>
    [ObservableProperty]
    private string _mensajeError = string.Empty;

    /// <summary>
    /// Indica si se debe mostrar el modal de error crítico.
    /// </summary>
    [ObservableProperty]
    private bool _mostrarModalError;

    /// <summary>
    /// Título del modal de error.
    /// </summary>
    [ObservableProperty]
    private string _tituloModalError = "No se pudo completar la inicialización";

    /// <summary>
    /// Subtítulo descriptivo del modal de error.
    /// </summary>
    [ObservableProperty]
    private string _subtituloModalError = "Ocurrió un problema durante la configuración inicial";

    /// <summary>
    /// Detalle técnico opcional del error.
    /// </summary>
    [ObservableProperty]
    private string _detalleTecnicoError = string.Empty;

    /// <summary>
    /// Indica si existe un detalle técnico disponible.
    /// </summary>
    [ObservableProperty]
    private bool _tieneDetalleTecnico;

    /// <summary>
    /// Indica si se está inicializando o verificando el servidor.
    /// </summary>
    [ObservableProperty]
    private bool _estaOcupado;

    /// <summary>
    /// Indica si se está mostrando la ventana de carga visual animada (fullscreen) durante la vinculación.
    /// </summary>
    [ObservableProperty]
    private bool _mostrarModalProgresoInicializacion;

    /// <summary>
    /// Título descriptivo de la tarea actual de la barra de carga animada.
    /// </summary>
    [ObservableProperty]
    private string _tituloProgreso = "Inicializando Terminal...";

    /// <summary>
    /// Etiqueta del paso actual en ejecución de la inicialización.
    /// </summary>
    [ObservableProperty]
    private string _pasoProgreso = "Preparando estación de trabajo...";

    /// <summary>
    /// Detalle de la acción técnica en curso o registro activo.
    /// </summary>
    [ObservableProperty]
    private string _detalleProgreso = "Estableciendo conexión con el Servidor Principal...";

    /// <summary>
    /// Porcentaje de avance de la inicialización (0 a 100).
    /// </summary>
    [ObservableProperty]
    private int _porcentajeProgreso;

    #endregion

    public ModeloVistaActivacion(IServicioConfiguracion servicioConfiguracion, IServicioSincronizacionLan? servicioSincronizacionLan = null, IServicioEnlaceVpn? servicioEnlaceVpn = null, IRepositorioPreferencias? repositorioPreferencias = null)
    {
        _servicioConfiguracion = servicioConfiguracion;
        _servicioSincronizacionLan = servicioSincronizacionLan;
        _servicioEnlaceVpn = servicioEnlaceVpn;
        _repositorioPreferencias = repositorioPreferencias;
        try
        {
            // The hardware id is read once. If reading it fails, the fixed value "MPOS-LOCAL" is
            // used so the view model can still be built.
            HardwareIdLocal = GalneRen.Nucleo.Seguridad.GeneradorHardwareId.ObtenerHardwareId();
        }
        catch
        {
            HardwareIdLocal = "MPOS-LOCAL";
        }
    }

    [RelayCommand]
    private async Task EnlazarSucursalNubeAsync()
    {
        // The VPN service is optional. Without it, both remote-link commands show a warning and do
        // nothing else.
        if (_servicioEnlaceVpn == null)
        {
            SeveridadMensajeConexion = InfoBarSeverity.Warning;
            MensajeConexion = "El servicio de enlace entre sucursales no está disponible en este momento.";
            MostrarMensajeConexion = true;
            return;
        }

        string urlApi = "https://api.enlace-sucursales.example";
        var modal = new GalneRen.Interfaz.Controles.ModalVinculacionNubeGalneRen(urlApi);
        bool? resultado = modal.ShowDialog();

        // Cancelling the dialog, or closing it without a token, changes no state.
        if (resultado != true || string.IsNullOrWhiteSpace(modal.TokenGenerado))
        {
            return;
        }

        EnlazandoNubeActivacion = true;
        MostrarMensajeConexion = true;
        SeveridadMensajeConexion = InfoBarSeverity.Informational;
        MensajeConexion = "Consultando la Computadora Principal de tu negocio...";

        try
        {
            string token = modal.TokenGenerado!;
            // An address the user typed in the dialog replaces the default API URL. The value used
            // is the one saved later as sync_api_url.
            string urlEfectiva = !string.IsNullOrWhiteSpace(modal.UrlServidor) ? modal.UrlServidor.Trim() : urlApi;

            // 1. Consultar el pool VPN
            var poolRes = await _servicioEnlaceVpn.ConsultarMiPoolAsync(urlEfectiva, token);
            if (!poolRes.IsExito || poolRes.Datos == null)
            {
                SeveridadMensajeConexion = InfoBarSeverity.Error;
                MensajeConexion = "No se pudo localizar la red de tu negocio: " + poolRes.Mensaje;
                return;
            }

            MensajeConexion = "Autorizando esta Caja Adicional en la red privada...";
            var dispRes = await _servicioEnlaceVpn.RegistrarOEvaluarDispositivoAsync(urlEfectiva, token, Environment.MachineName, "terminal_caja");
            if (!dispRes.IsExito || dispRes.Datos == null)
            {
                SeveridadMensajeConexion = InfoBarSeverity.Error;
                MensajeConexion = "No se pudo registrar esta terminal: " + dispRes.Mensaje;
                return;
            }

            if (!string.IsNullOrWhiteSpace(dispRes.Datos.ConfigTexto))
            {
                MensajeConexion = "Activando enlace privado seguro en Windows...";
                var vpnRes = await _servicioEnlaceVpn.IniciarTunelVpnAsync(dispRes.Datos.ConfigTexto, "GalneRen-VPN", true, false);
                // A failed tunnel start is accepted if the tunnel is already up at the assigned
                // address. Only a tunnel that is actually down stops the flow.
                if (!vpnRes.IsExito && !_servicioEnlaceVpn.ValidarTunelRealmenteActivo(dispRes.Datos.IpAsignada))
                {
                    SeveridadMensajeConexion = InfoBarSeverity.Warning;
                    MensajeConexion = vpnRes.Mensaje;
                    return;
                }
            }

            // Persistir datos para guardarlos al completar la vinculación
            _tokenNubeActivacion = token;
            _urlApiActivacion = urlEfectiva;
            _emailNubeActivacion = modal.EmailIngresado;
            _ipVpnAsignadaActivacion = dispRes.Datos.IpAsignada;
            _subredVpnActivacion = poolRes.Datos.Subred;
            _ipMatrizVpnActivacion = poolRes.Datos.IpMatrizFirebird;
            
            // The server address becomes the main computer's address inside the VPN, and the
            // connection test below runs against it.
            IpServidor = poolRes.Datos.IpMatrizFirebird;
            PuertoServidorTexto = "3051";

            NotificarValidacionReactiva();

            // Disparar prueba de conexión automáticamente para descargar sucursales/cajas existentes del servidor
            await ProbarConexionAsync();
        }
        catch (Exception)
        {
            SeveridadMensajeConexion = InfoBarSeverity.Error;
            MensajeConexion = "No se pudo establecer el enlace remoto con la Computadora Principal. Verifica tu internet e intenta nuevamente.";
        }
        finally
        {
            EnlazandoNubeActivacion = false;
        }
    }

    [RelayCommand]
    private async Task VincularSucursalPorCodigoAsync()
    {
        if (_servicioEnlaceVpn == null)
        {
            SeveridadMensajeConexion = InfoBarSeverity.Warning;
            MensajeConexion = "El servicio de enlace entre sucursales no está disponible en este momento.";
            MostrarMensajeConexion = true;
            return;
        }

        string urlApi = "https://api.enlace-sucursales.example";
        var modal = new GalneRen.Interfaz.Controles.ModalVincularPorCodigoGalneRen(urlApi);
        bool? resultado = modal.ShowDialog();

        if (resultado != true || string.IsNullOrWhiteSpace(modal.ConfigTexto))
        {
            return;
        }

        EnlazandoNubeActivacion = true;
        MostrarMensajeConexion = true;
        SeveridadMensajeConexion = InfoBarSeverity.Informational;
        MensajeConexion = "Activando enlace privado seguro en Windows...";

        try
        {
            // Iniciar el túnel VPN con los datos del código duradero
            var vpnRes = await _servicioEnlaceVpn.IniciarTunelVpnAsync(modal.ConfigTexto, "GalneRen-VPN", true, false);
            if (!vpnRes.IsExito)
            {
                // A missing assigned address is replaced by an empty string before the tunnel is
                // checked.
                if (!_servicioEnlaceVpn.ValidarTunelRealmenteActivo(modal.IpAsignada ?? string.Empty))
                {
                    SeveridadMensajeConexion = InfoBarSeverity.Warning;
                    MensajeConexion = vpnRes.Mensaje;
                    return;
                }
            }

            // Persistir datos para guardarlos al completar la vinculación
            _tokenNubeActivacion = null; // Token consumido
            _emailNubeActivacion = null;
            _urlApiActivacion = urlApi;
            _ipVpnAsignadaActivacion = modal.IpAsignada;
            _subredVpnActivacion = modal.Subred;
            _ipMatrizVpnActivacion = modal.IpMatriz;
            
            // The server address is replaced only when the code includes one. Otherwise the test
            // below uses whatever IP is already in the field.
            if (!string.IsNullOrWhiteSpace(modal.IpMatriz))
            {
                IpServidor = modal.IpMatriz;
                PuertoServidorTexto = "3051";
                NotificarValidacionReactiva();
            }

            // Disparar prueba de conexión automáticamente para descargar sucursales/cajas existentes del servidor
            await ProbarConexionAsync();
        }
        catch (Exception)
        {
            SeveridadMensajeConexion = InfoBarSeverity.Error;
            MensajeConexion = "No se pudo establecer el enlace con la Computadora Principal. Verifica tu conexión e intenta nuevamente.";
        }
        finally
        {
            EnlazandoNubeActivacion = false;
        }
    }

    [RelayCommand]
    private void CopiarHardwareId()
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(HardwareIdLocal))
            {
                // Clipboard access can throw an exception when another process holds the
                // clipboard. The catch makes copying a best-effort action.
                System.Windows.Clipboard.SetText(HardwareIdLocal);
                MostrarExito("[OK] Hardware ID copiado al portapapeles. Envíalo a tu proveedor para emitir tu licencia.");
            }
        }
        catch
        {
            // Ignorar errores de portapapeles
        }
    }

    /// <summary>
    /// Establece el modo de la instalación (Servidor o Caja Secundaria).
    /// </summary>
    [RelayCommand]
    private void EstablecerModo(string modo)
    {
        // Any value other than "Servidor" selects secondary-terminal mode.
        EsServidorPrincipal = modo == "Servidor";
        
        // Switching mode drops the connection state and the server lists, so that data from one
        // mode can never satisfy the other mode's form.
        ConexionExitosa = false;
        MostrarMensajeConexion = false;
        MensajeConexion = string.Empty;
        SeveridadMensajeConexion = InfoBarSeverity.Informational;
        
        CajasServidorDisponibles.Clear();
        _todasLasCajasServidor.Clear();
        SucursalesServidorDisponibles.Clear();
        TieneSucursalesServidor = false;
        TieneCajasServidor = false;
        ModoNuevaSucursal = false;
        NombreNuevaSucursal = string.Empty;
        PrefijoNuevaSucursal = string.Empty;
        DireccionNuevaSucursal = string.Empty;
        
        // Restaurar valores por defecto de nombres de caja según modo
        NombreCaja = EsServidorPrincipal ? "Caja 1" : string.Empty;

        TieneError = false;
        MensajeError = string.Empty;
        MostrarModalError = false;
        MostrarModalAutorizacionAdmin = false;
        PinOContrasenaAdmin = string.Empty;

        NotificarValidacionReactiva();
    }

    [RelayCommand]
    private void CerrarModalError()
    {
        MostrarModalError = false;
    }

    [RelayCommand]
    private void CerrarModalAutorizacionAdmin()
    {
        // Closing the modal also clears the credential that was entered, so it is not shown again
        // when the modal reopens.
        MostrarModalAutorizacionAdmin = false;
        PinOContrasenaAdmin = string.Empty;
        TieneErrorAutorizacion = false;
        MensajeErrorAutorizacion = string.Empty;
    }

    [RelayCommand]
    private void CopiarDetalleError()
    {
        try
        {
            // The copied text contains the title and message, plus the technical detail when there
            // is one.
            string textoFinal = !string.IsNullOrWhiteSpace(DetalleTecnicoError) 
                ? $"{TituloModalError}\n{MensajeError}\n\nDetalle técnico:\n{DetalleTecnicoError}"
                : $"{TituloModalError}\n{MensajeError}";
            System.Windows.Clipboard.SetText(textoFinal);
        }
        catch
        {
            // Ignorar errores de portapapeles
        }
    }

    /// <summary>
    /// This sets the modal fields and also calls the base error display directly. It does not call
    /// the override, so the modal is not opened a second time.
    /// </summary>
    public void MostrarErrorModal(string titulo, string mensaje, string? detalleTecnico = null)
    {
        TituloModalError = string.IsNullOrWhiteSpace(titulo) ? "Error del Sistema" : titulo;
        MensajeError = mensaje;
        TieneError = true;
        
        DetalleTecnicoError = detalleTecnico ?? string.Empty;
        TieneDetalleTecnico = !string.IsNullOrWhiteSpace(detalleTecnico);
        
        MostrarModalError = true;
        
        base.MostrarError(mensaje);
    }

    /// <summary>
    /// Prueba la conexión de red con el Servidor Principal configurado.
    /// </summary>
    [RelayCommand]
    private async Task ProbarConexionAsync()
    {
        // All server lists are cleared before the test. A failed attempt then leaves no branches
        // or registers from an earlier server that FormularioTerminalValido could accept.
        ProbandoConexion = true;
        MensajeConexion = string.Empty;
        MostrarMensajeConexion = false;
        ConexionExitosa = false;
        SeveridadMensajeConexion = InfoBarSeverity.Informational;

        CajasServidorDisponibles.Clear();
        _todasLasCajasServidor.Clear();
        SucursalesServidorDisponibles.Clear();
        TieneSucursalesServidor = false;
        TieneCajasServidor = false;

        try
        {
            if (string.IsNullOrWhiteSpace(IpServidor))
            {
                ConexionExitosa = false;
                SeveridadMensajeConexion = InfoBarSeverity.Warning;
                MensajeConexion = "[AVISO] Ingresa la dirección IP o nombre del Servidor Principal.";
                MostrarMensajeConexion = true;
                return;
            }

            int puerto;
            // A port that is blank, not numeric, zero or negative falls back to 3051. For example,
            // "abc" gives 0 from TryParse, and then 3051 is used.
            int.TryParse(PuertoServidorTexto, out puerto);
            if (puerto <= 0) puerto = ConfiguracionConexionLocal.PuertoFirebirdPorDefecto;

            var resultado = await _servicioConfiguracion.ProbarConexionServidorAsync(IpServidor.Trim(), puerto, RutaRedServidor);
            if (resultado.IsExito)
            {
                ConexionExitosa = true;
                SeveridadMensajeConexion = InfoBarSeverity.Success;
                MensajeConexion = resultado.Mensaje;
                MostrarMensajeConexion = true;

                var sucursalesRes = await _servicioConfiguracion.ObtenerSucursalesServidorAsync(IpServidor.Trim(), puerto, RutaRedServidor);
                if (sucursalesRes.IsExito && sucursalesRes.Datos != null && sucursalesRes.Datos.Count > 0)
                {
                    foreach (var su in sucursalesRes.Datos)
                    {
                        SucursalesServidorDisponibles.Add(su);
                    }
                    TieneSucursalesServidor = true;
                    // The branch flagged EsPrincipal is preselected, otherwise the first one.
                    // Setting it runs OnSucursalServidorSeleccionadaChanged, which filters the
                    // registers, but at that moment _todasLasCajasServidor is still empty.
                    SucursalServidorSeleccionada = SucursalesServidorDisponibles.FirstOrDefault(s => s.EsPrincipal) ?? SucursalesServidorDisponibles.FirstOrDefault();
                    ModoNuevaSucursal = false;
                }
                else
                {
                    TieneSucursalesServidor = false;
                    // A server with no branches, or a failed branch query, forces new-branch mode
                    // because there is nothing to link to.
                    ModoNuevaSucursal = true;
                }

                var cajasRes = await _servicioConfiguracion.ObtenerCajasServidorAsync(IpServidor.Trim(), puerto, RutaRedServidor);
                if (cajasRes.IsExito && cajasRes.Datos != null && cajasRes.Datos.Count > 0)
                {
                    _todasLasCajasServidor.AddRange(cajasRes.Datos);
                }

                // The filter runs again once all registers have loaded, because the run started by
                // selecting the branch saw an empty list.
                ActualizarCajasPorSucursalSeleccionada();
                NotificarValidacionReactiva();
            }
            else
            {
                ConexionExitosa = false;
                SeveridadMensajeConexion = InfoBarSeverity.Error;
                MensajeConexion = resultado.Mensaje;
                MostrarMensajeConexion = true;
            }
        }
        catch (Exception ex)
        {
            ConexionExitosa = false;
            SeveridadMensajeConexion = InfoBarSeverity.Error;
            MensajeConexion = $"[ERROR] No se pudo conectar con el servidor: {ex.Message}";
            MostrarMensajeConexion = true;
        }
        finally
        {
            ProbandoConexion = false;
            // Running validation again in finally also refreshes the terminal form when the test
            // failed or threw an exception.
            NotificarValidacionReactiva();
        }
    }

    /// <summary>
    /// Inicializa o guarda la configuración en base a si es servidor principal o caja secundaria.
    /// </summary>
    [RelayCommand]
    private async Task GuardarConfiguracionAsync()
    {
        TieneError = false;
        MensajeError = string.Empty;
        MostrarModalError = false;

        // A secondary terminal links nothing from this command. After checking its fields it only
        // opens the administrator authorization modal, and ConfirmarAutorizacionYVincularAsync
        // does the actual link.
        if (EsCajaSecundaria)
        {
            // Validaciones de Caja Secundaria
            if (string.IsNullOrWhiteSpace(IpServidor))
            {
                MostrarErrorModal("Dato Requerido", "Ingresa la dirección IP o nombre del Servidor Principal.", null);
                return;
            }

            if (!ConexionExitosa)
            {
                MostrarErrorModal("Conexión Requerida", "Primero pulsa el botón 'Probar Conexión con Servidor' para verificar la red local y consultar las sucursales disponibles.", null);
                return;
            }

            if (ModoNuevaSucursal)
            {
                if (string.IsNullOrWhiteSpace(NombreNuevaSucursal))
                {
                    MostrarErrorModal("Dato Requerido", "Ingresa el nombre de la nueva sucursal (ej. Sucursal Norte, Sucursal Centro).", null);
                    return;
                }

                // In new-branch mode a blank register name becomes "Caja 1", because this is the
                // first register of a branch that has none yet.
                if (string.IsNullOrWhiteSpace(NombreCaja))
                {
                    NombreCaja = "Caja 1";
                }
            }
            else
            {
                if (SucursalServidorSeleccionada == null)
                {
                    MostrarErrorModal("Selección Requerida", "Selecciona la sucursal a la cual vincular esta terminal.", null);
                    return;
                }

                if (OperarTerminalComoCaja)
                {
                    if (ModoEnlazarCajaExistente)
                    {
                        if (CajaServidorSeleccionada == null)
                        {
                            MostrarErrorModal("Selección Requerida", "Selecciona la caja existente a la cual vincular esta terminal.", null);
                            return;
                        }

                        // A register already linked to another machine is refused here whether or
                        // not it has an open shift. The two cases only change the advice: close
                        // the shift (Corte Z) first, or create a new register.
                        if (CajaServidorSeleccionada.EstaVinculada)
                        {
                            string equipoInfo = CajaServidorSeleccionada.EquipoVinculadoInfo ?? "otra computadora";
                            
                            if (CajaServidorSeleccionada.TieneTurnoAbierto)
                            {
                                MostrarErrorModal(
                                    "Turno Abierto en Otro Equipo", 
                                    $"\"{CajaServidorSeleccionada.Nombre}\" se encuentra actualmente vinculada a {equipoInfo} y tiene un turno de cobro abierto.\n\n" +
                                    $"Para enlazar esta terminal a esa caja, primero debe realizarse el Corte de Caja (Corte Z) en {equipoInfo}.",
                                    null);
                                return;
                            }
                            else
                            {
                                MostrarErrorModal(
                                    "Caja en Uso", 
                                    $"\"{CajaServidorSeleccionada.Nombre}\" ya está registrada en {equipoInfo}.\n\n" +
                                    $"Para conectar este equipo como una caja adicional para cobrar en simultáneo, selecciona la opción \"Crear una nueva Caja en esta sucursal\" abajo.",
                                    null);
                                return;
                            }
                        }
                    }
                    else
                    {
                        if (string.IsNullOrWhiteSpace(NombreCaja))
                        {
                            MostrarErrorModal("Dato Requerido", "Ingresa el nombre de esta terminal (ej. Caja 2, Caja Mostrador).", null);
                            return;
                        }
                        
                        // The duplicate check ignores case and surrounding spaces, so "caja 2 "
                        // matches "Caja 2". It only looks at registers of the selected branch,
                        // which is what CajasServidorDisponibles holds.
                        string nombreCajaTrim = NombreCaja.Trim();
                        var cajaDuplicada = CajasServidorDisponibles.FirstOrDefault(c => string.Equals(c.Nombre.Trim(), nombreCajaTrim, StringComparison.OrdinalIgnoreCase));
                        if (cajaDuplicada != null)
                        {
                            int siguiente = CalcularSiguienteNumeroCaja();
                            MostrarErrorModal(
                                "Nombre de Caja Ya Existe", 
                                $"Ya existe una caja registrada con el nombre \"{cajaDuplicada.Nombre}\" en esta sucursal.\n\n" +
                                $"• Si deseas conectar esta computadora a esa caja, selecciona la opción 'Enlazar a una Caja existente'.\n" +
                                $"• Si deseas crear una caja independiente, escribe un nombre diferente (ej. Caja {siguiente}, Caja Mostrador).",
                                null);
                            return;
                        }
                    }
                }
            }

            // Mostrar modal de autorización de administrador
            PinOContrasenaAdmin = string.Empty;
            TieneErrorAutorizacion = false;
            MensajeErrorAutorizacion = string.Empty;
            MostrarModalAutorizacionAdmin = true;
            return;
        }

        // Validaciones de Servidor Principal
        if (string.IsNullOrWhiteSpace(NombreNegocio))
        {
            MostrarErrorModal("Dato Obligatorio", "El nombre del negocio o tienda es obligatorio.", null);
            return;
        }

        if (!TelefonoFormatoValido())
        {
            MostrarErrorModal("Teléfono Requerido", "Ingresa un número de teléfono o WhatsApp válido de al menos 10 dígitos.", null);
            return;
        }

        if (string.IsNullOrWhiteSpace(NombreAdmin))
        {
            MostrarErrorModal("Dato Obligatorio", "Ingresa el nombre del usuario administrador.", null);
            return;
        }

        if (string.IsNullOrWhiteSpace(PasswordAdmin) || PasswordAdmin.Length < 8)
        {
            MostrarErrorModal("Contraseña Inválida", "La contraseña de acceso del administrador debe tener al menos 8 caracteres por seguridad.", null);
            return;
        }

        if (string.IsNullOrWhiteSpace(PinAdmin) || PinAdmin.Length < 4 || PinAdmin.Length > 6 || !PinAdmin.All(char.IsDigit))
        {
            MostrarErrorModal("PIN Inválido", "El PIN rápido debe ser exclusivamente numérico y tener entre 4 y 6 dígitos.", null);
            return;
        }

        // This comparison trims both values and ignores case. That only matters for a password
        // that looks like digits, because a valid PIN contains digits only.
        if (string.Equals(PasswordAdmin.Trim(), PinAdmin.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            MostrarErrorModal(
                "Seguridad de Credenciales",
                "La contraseña de acceso no debe ser igual al PIN rápido. Por seguridad, ingresa una contraseña distinta al PIN.",
                null);
            return;
        }

        EstaOcupado = true;
        try
        {
            var dtoActivacion = new DtoActivacionInicial
            {
                NombreNegocio = NombreNegocio.Trim(),
                CodigoPais = PaisSeleccionado?.Codigo ?? "MX",
                GiroNegocio = GiroSeleccionado?.Clave ?? "general",
                Rfc = string.IsNullOrWhiteSpace(Rfc) ? null : Rfc.Trim(),
                Telefono = string.IsNullOrWhiteSpace(Telefono) ? null : Telefono.Trim(),
                NombreSucursal = string.IsNullOrWhiteSpace(NombreSucursal) ? "Sucursal Principal" : NombreSucursal.Trim(),
                DireccionSucursal = string.IsNullOrWhiteSpace(DireccionSucursal) ? null : DireccionSucursal.Trim(),
                NombreCaja = string.IsNullOrWhiteSpace(NombreCaja) ? "Caja 1" : NombreCaja.Trim(),
                OperarComoCajaLocal = OperarComoCajaLocal,
                NombreAdmin = NombreAdmin.Trim(),
                UsernameAdmin = UsernameAdmin.Trim(),
                PasswordAdmin = PasswordAdmin,
                PinAdmin = PinAdmin
            };

            var resultado = await _servicioConfiguracion.RealizarActivacionInicialAsync(dtoActivacion);
            if (resultado.IsExito)
            {
                ActivacionCompletada?.Invoke();
            }
            else
            {
                string mensajeAmigable = resultado.Mensaje;
                string? detalleTecnico = null;

                // When the service message contains "error", "column" or "null", it is treated as
                // a technical failure. The user sees a generic message and the raw text goes into
                // the technical detail. Any other message is shown as it is.
                if (resultado.Mensaje.Contains("error", StringComparison.OrdinalIgnoreCase) || 
                    resultado.Mensaje.Contains("column", StringComparison.OrdinalIgnoreCase) || 
                    resultado.Mensaje.Contains("null", StringComparison.OrdinalIgnoreCase))
                {
                    mensajeAmigable = "Ocurrió una inconsistencia al guardar los datos iniciales del negocio.";
                    detalleTecnico = resultado.Mensaje;
                }

                MostrarErrorModal("No se pudo completar la inicialización", mensajeAmigable, detalleTecnico);
            }
        }
        catch (Exception ex)
        {
            // ex.ToString() keeps the stack trace in the technical detail, which the user can copy
            // with CopiarDetalleError.
            MostrarErrorModal("Error al Inicializar Negocio", "Error inesperado al intentar guardar los datos del sistema.", ex.ToString());
        }
        finally
        {
            EstaOcupado = false;
        }
    }

    /// <summary>
    /// Muestra un error en el formulario simple de Activacion y mediante el modal amigable.
    /// </summary>
    public override void MostrarError(string mensaje)
    {
        // The override sends every base-class error through the modal as well, under the title
        // "Atención".
        base.MostrarError(mensaje);
        MostrarErrorModal("Atención", mensaje, null);
    }

    /// <summary>
    /// Confirma el PIN admin del modal de autorización y procede a vincular como caja secundaria.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmarAutorizacionYVincularAsync()
    {
        // Both a PIN and a password are accepted here. Only emptiness is checked on this side; the
        // server decides whether the value is valid.
        if (string.IsNullOrWhiteSpace(PinOContrasenaAdmin))
        {
            TieneErrorAutorizacion = true;
            MensajeErrorAutorizacion = "Ingresa el PIN (4 dígitos) o contraseña de un Administrador.";
            return;
        }

        ValidandoAutorizacion = true;
        TieneErrorAutorizacion = false;
        MensajeErrorAutorizacion = string.Empty;

        try
        {
            int puerto;
            int.TryParse(PuertoServidorTexto, out puerto);
            if (puerto <= 0) puerto = ConfiguracionConexionLocal.PuertoFirebirdPorDefecto;

            string ipServidor = IpServidor.Trim();
            // A blank database path falls back to the same default as the RutaRedServidor field.
            string rutaBd = string.IsNullOrWhiteSpace(RutaRedServidor) ? @"C:\GalneRen\Datos\galneren_server.fdb" : RutaRedServidor.Trim();
            string pinAdmin = PinOContrasenaAdmin.Trim();

            // Validar el PIN remotamente en el servidor
            var validacion = await _servicioConfiguracion.ValidarAdminRemotoAsync(ipServidor, puerto, rutaBd, pinAdmin);
            // When the remote check rejects the credentials, the authorization modal stays open
            // and shows the server's message, so the operator can retry without entering anything
            // again.
            if (!validacion.IsExito)
            {
                TieneErrorAutorizacion = true;
                MensajeErrorAutorizacion = validacion.Mensaje;
                ValidandoAutorizacion = false;
                return;
            }

            // Autorizado: Cerrar modal credenciales
            MostrarModalAutorizacionAdmin = false;
            ValidandoAutorizacion = false;

            // Mostrar modal de progreso dinámico
            MostrarModalProgresoInicializacion = true;
            PorcentajeProgreso = 10;
            PasoProgreso = "Iniciando configuración...";
            DetalleProgreso = "Conectando con el Servidor Principal...";

            string? cajaExistenteId = null;
            string nombreCajaFinal = !string.IsNullOrWhiteSpace(NombreCaja) ? NombreCaja.Trim() : "Caja 1";

            // An existing register is linked by its id and keeps its server-side name. In every
            // other case a new register is created under NombreCaja, or "Caja 1" when that is
            // blank.
            if (!ModoNuevaSucursal && ModoEnlazarCajaExistente && CajaServidorSeleccionada != null)
            {
                cajaExistenteId = CajaServidorSeleccionada.CajaId;
                nombreCajaFinal = CajaServidorSeleccionada.Nombre;
            }

            var dtoTerminal = new DtoVinculacionTerminal
            {
                Servidor = ipServidor,
                Puerto = puerto,
                RutaBaseDatos = rutaBd,
                NombreCaja = nombreCajaFinal,
                CajaExistenteId = cajaExistenteId,
                OperarComoCaja = ModoNuevaSucursal || OperarTerminalComoCaja,
                ForzarTransferencia = ForzarTransferenciaCaja,
                ClaveLicencia = string.IsNullOrWhiteSpace(ClaveLicenciaCliente) ? null : ClaveLicenciaCliente.Trim(),
                SucursalId = !ModoNuevaSucursal ? SucursalServidorSeleccionada?.SucursalId : null,
                EsNuevaSucursal = ModoNuevaSucursal,
                NombreNuevaSucursal = ModoNuevaSucursal ? NombreNuevaSucursal?.Trim() : null,
                PrefijoNuevaSucursal = ModoNuevaSucursal ? PrefijoNuevaSucursal?.Trim() : null,
                DireccionNuevaSucursal = ModoNuevaSucursal ? DireccionNuevaSucursal?.Trim() : null,
                PinOContrasenaAdmin = pinAdmin
            };

            var progress = new Progress<DtoProgresoVinculacion>(p =>
            {
                PorcentajeProgreso = p.Porcentaje;
                PasoProgreso = p.Paso;
                DetalleProgreso = p.Detalle;
            });

            // The service reports progress through Progress<T>, which posts each report to the
            // context that created it. Because it was built on the UI thread, the progress
            // properties can be set directly.
            var resultado = await _servicioConfiguracion.VincularTerminalClienteAsync(dtoTerminal, progress);
            if (resultado.IsExito)
            {
                // Persistir configuración de enlace Nube/VPN capturada en la fase local si es posible
                if (_repositorioPreferencias != null)
                {
                    // The link data is saved only when one of the remote-link commands ran: a
                    // token comes from the cloud flow, an assigned VPN address from either flow. A
                    // plain LAN join has neither, so nothing is written and any existing
                    // preferences stay as they are.
                    if (!string.IsNullOrWhiteSpace(_tokenNubeActivacion) || !string.IsNullOrWhiteSpace(_ipVpnAsignadaActivacion))
                    {
                        try
                        {
                            // The business record is read after the link succeeds because the
                            // terminal only gets the business data from the server at that point.
                            // If it has no id, the preferences are filed under "predeterminado".
                            var negocioActivado = await _servicioConfiguracion.ObtenerNegocioAsync();
                            string idNeg = !string.IsNullOrWhiteSpace(negocioActivado?.NegocioId) ? negocioActivado.NegocioId! : "predeterminado";

                            if (!string.IsNullOrWhiteSpace(_tokenNubeActivacion))
                            {
                                await _repositorioPreferencias.GuardarPreferenciaAsync(idNeg, "sync_api_token", _tokenNubeActivacion);
                            }
                            await _repositorioPreferencias.GuardarPreferenciaAsync(idNeg, "sync_api_url", GalneRen.Nucleo.Dominio.Constantes.ConfiguracionNubeGalneRen.ResolverUrlApi(_urlApiActivacion));
                            await _repositorioPreferencias.GuardarPreferenciaAsync(idNeg, "sync_vpn_activo", "true");
                            await _repositorioPreferencias.GuardarPreferenciaAsync(idNeg, "sync_vpn_detenido_manual", "false");
                            
                            if (!string.IsNullOrWhiteSpace(_emailNubeActivacion))
                            {
                                await _repositorioPreferencias.GuardarPreferenciaAsync(idNeg, "sync_api_email", _emailNubeActivacion);
                            }
                            if (!string.IsNullOrWhiteSpace(_ipVpnAsignadaActivacion))
                            {
                                await _repositorioPreferencias.GuardarPreferenciaAsync(idNeg, "sync_vpn_ip_asignada", _ipVpnAsignadaActivacion);
                            }
                            if (!string.IsNullOrWhiteSpace(_subredVpnActivacion))
                            {
                                await _repositorioPreferencias.GuardarPreferenciaAsync(idNeg, "sync_vpn_subred", _subredVpnActivacion);
                            }
                            if (!string.IsNullOrWhiteSpace(_ipMatrizVpnActivacion))
                            {
                                await _repositorioPreferencias.GuardarPreferenciaAsync(idNeg, "sync_vpn_matriz_ip", _ipMatrizVpnActivacion);
                            }
                        }
                        catch
                        {
                            // Fallo silencioso no crítico
                        }
                    }
                }

                PorcentajeProgreso = 100;
                PasoProgreso = "¡Terminal lista!";
                DetalleProgreso = "Iniciando punto de venta...";
                // This short pause leaves the 100% step on screen before the progress modal closes
                // and the point-of-sale view takes over.
                await Task.Delay(400);
                MostrarModalProgresoInicializacion = false;
                ActivacionCompletada?.Invoke();
            }
            else
            {
                // Link failures set the modal fields directly and leave TieneError and the
                // technical detail as they were.
                MostrarModalProgresoInicializacion = false;
                MostrarModalError = true;
                TituloModalError = "No se pudo vincular la terminal";
                SubtituloModalError = "El servidor central no pudo completar el registro de este equipo";
                MensajeError = resultado.Mensaje;
            }
        }
        catch (Exception ex)
        {
            MostrarModalProgresoInicializacion = false;
            MostrarModalError = true;
            TituloModalError = "Error en vinculación";
            SubtituloModalError = "Ocurrió una excepción inesperada durante la vinculación";
            MensajeError = ex.Message;
        }
        finally
        {
            // finally clears the busy flag on every path, including when the validation call
            // throws an exception.
            ValidandoAutorizacion = false;
        }
    }

    #region Partial Methods for Validation

    partial void OnPaisSeleccionadoChanged(InfoPaisLATAM value)
    {
        if (value != null)
        {
            NombreIdFiscal = value.NombreIdFiscal;
            EjemploIdentificacion = value.EjemploIdFiscal;
        }
    }

    partial void OnIpServidorChanged(string value)
    {
        _tocoIpServidor = true;
        ConexionExitosa = false;
        NotificarValidacionReactiva();
    }

    partial void OnSucursalServidorSeleccionadaChanged(DtoSucursalServidorResumen? value)
    {
        ActualizarCajasPorSucursalSeleccionada();
        NotificarValidacionReactiva();
    }

    /// <summary>
    /// Turning on new-branch mode resets the register to "Caja 1" and proposes a folio prefix,
    /// numbered one above the existing branches. For example, with 2 branches the prefix is "S03".
    /// A prefix the user already typed is never overwritten.
    /// </summary>
    partial void OnModoNuevaSucursalChanged(bool value)
    {
        if (value)
        {
            ModoEnlazarCajaExistente = false;
            NombreCaja = "Caja 1";
            PlaceholderCajaNueva = "Ej. Caja 1";
            if (string.IsNullOrWhiteSpace(PrefijoNuevaSucursal))
            {
                int correlativo = SucursalesServidorDisponibles.Count + 1;
                PrefijoNuevaSucursal = $"S{correlativo:D2}";
            }
        }
        else
        {
            // Turning new-branch mode off restores the register list and the default register for
            // the selected branch.
            ActualizarCajasPorSucursalSeleccionada();
        }
        NotificarValidacionReactiva();
    }

    partial void OnNombreNuevaSucursalChanged(string value)
    {
        _tocoNombreNuevaSucursal = true;
        NotificarValidacionReactiva();
    }

    partial void OnCajaServidorSeleccionadaChanged(DtoCajaServidorResumen? value)
    {
        // The name is copied from the chosen register only in link mode, so a name typed for a new
        // register is kept.
        if (ModoEnlazarCajaExistente && value != null)
        {
            NombreCaja = value.Nombre;
        }
        NotificarValidacionReactiva();
    }

    partial void OnModoEnlazarCajaExistenteChanged(bool value)
    {
        if (!value)
        {
            // Switching to create mode always replaces NombreCaja with the next suggested number,
            // and any name typed before is lost.
            int siguiente = CalcularSiguienteNumeroCaja();
            NombreCaja = $"Caja {siguiente}";
            PlaceholderCajaNueva = $"Ej. Caja {siguiente}, Caja Mostrador";
        }
        else if (CajaServidorSeleccionada != null)
        {
            NombreCaja = CajaServidorSeleccionada.Nombre;
        }
        NotificarValidacionReactiva();
    }

    partial void OnOperarTerminalComoCajaChanged(bool value)
    {
        // A new branch always gets a register. Switching OperarTerminalComoCaja off therefore also
        // leaves new-branch mode.
        if (!value && ModoNuevaSucursal)
        {
            ModoNuevaSucursal = false;
        }
        NotificarValidacionReactiva();
    }

    partial void OnNombreNegocioChanged(string value)
    {
        _tocoNombreNegocio = true;
        NotificarValidacionReactiva();
    }

    partial void OnTelefonoChanged(string value)
    {
        _tocoTelefono = true;
        NotificarValidacionReactiva();
    }

    partial void OnNombreSucursalChanged(string value)
    {
        _tocoNombreSucursal = true;
        NotificarValidacionReactiva();
    }

    partial void OnNombreCajaChanged(string value)
    {
        _tocoNombreCaja = true;
        NotificarValidacionReactiva();
    }

    partial void OnOperarComoCajaLocalChanged(bool value)
    {
        NotificarValidacionReactiva();
    }

    partial void OnNombreAdminChanged(string value)
    {
        _tocoNombreAdmin = true;
        NotificarValidacionReactiva();
    }

    partial void OnUsernameAdminChanged(string value)
    {
        _tocoUsernameAdmin = true;
        NotificarValidacionReactiva();
    }

    partial void OnPasswordAdminChanged(string value)
    {
        _tocoPasswordAdmin = true;
        NotificarValidacionReactiva();
    }

    partial void OnPinAdminChanged(string value)
    {
        _tocoPinAdmin = true;
        NotificarValidacionReactiva();
    }

    #endregion
}
