using System;
using System.Linq;
using System.Threading.Tasks;
using GalneRen.Nucleo.Contratos;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using WpfApp = System.Windows.Application;

namespace GalneRen.Interfaz.Servicios;

/// <summary>
/// Servicio de temas.
/// Aplica el tema oscuro o claro y persiste la preferencia
/// en la base de datos del negocio activo.
/// </summary>
public class ServicioTema : IServicioTema
{
    private string _temaActual = "claro";
    private readonly IRepositorioPreferencias _repositorioPreferencias;
    public string TemaActual => _temaActual;

    public ServicioTema(IRepositorioPreferencias repositorioPreferencias)
    {
        _repositorioPreferencias = repositorioPreferencias;
    }
    public bool EsTemaOscuro => _temaActual == "oscuro";

    public event Action<string>? TemaCambiado;

    /// <summary>
    /// Aplica el tema por nombre: "oscuro" o "claro".
    /// </summary>
    public void AplicarTema(string tema)
    {
        // Only "claro" (in any casing) selects the light theme. Any other value, including null or
        // an unknown name, becomes "oscuro".
        string temaNormalizado = string.Equals(tema, "claro", StringComparison.OrdinalIgnoreCase)
            ? "claro" : "oscuro";

        // The state is updated before the Application check, so TemaActual changes even when there
        // is no WPF application to apply it to.
        _temaActual = temaNormalizado;

        // With no Application, the method returns here and TemaCambiado is never raised.
        if (WpfApp.Current == null) return;

        // Invoke is synchronous, so the resources are already updated when TemaCambiado fires
        // below. Calling it from a background thread blocks that thread until the UI thread runs
        // this code.
        WpfApp.Current.Dispatcher.Invoke(() =>
        {
            // Any failure inside stops the remaining resource updates without an error. Resources
            // already written keep their new values, and the event is still raised.
            try
            {
                // 1. Aplicar tema oficial de Wpf.Ui
                ApplicationTheme temaSistema = _temaActual == "claro" ? ApplicationTheme.Light : ApplicationTheme.Dark;
                // updateAccent lets Wpf.Ui set its own accent first. The orange set below must
                // come after this call, or it would be overwritten.
                Wpf.Ui.Appearance.ApplicationThemeManager.Apply(
                    temaSistema, 
                    WindowBackdropType.Mica, 
                    updateAccent: true);

                // Forzar que el acento sea SIEMPRE naranja GalneRen
                var naranjaGalneRen = System.Windows.Media.Color.FromRgb(0xFF, 0x6B, 0x00); // #FF6B00
                var naranjaClaro = System.Windows.Media.Color.FromRgb(0xFF, 0x85, 0x33);  // #FF8533
                var naranjaOscuro = System.Windows.Media.Color.FromRgb(0xE6, 0x51, 0x00);  // #E65100

                try
                {
                    // This failure is isolated so the internal palette below is still applied when
                    // the accent call throws.
                    Wpf.Ui.Appearance.ApplicationAccentColorManager.Apply(naranjaGalneRen, temaSistema, false, false);
                }
                catch { /* Ignorar si falla la aplicación del color de acento al sistema */ }

                var recursos = WpfApp.Current.Resources;

                // 2. Sincronizar paleta interna de GalneRen
                // Colores según si es tema claro u oscuro
                System.Windows.Media.Color CFondoPri, CFondoSec, CFondoTarjeta, CFondoElevado, CFondoInput;
                System.Windows.Media.Color CTextoPri, CTextoSec;
                System.Windows.Media.Color CBorde, CBordeFuerte, CBordeInput;

                // Both branches must assign every color variable, because all of them are read
                // unconditionally below.
                if (_temaActual == "claro")
                {
                    CFondoPri      = System.Windows.Media.Color.FromRgb(0xF4, 0xF4, 0xF5);   // #F4F4F5
                    CFondoSec      = System.Windows.Media.Color.FromRgb(0xF8, 0xFA, 0xFC);   // #F8FAFC
                    CFondoTarjeta  = System.Windows.Media.Color.FromRgb(0xFF, 0xFF, 0xFF);   // #FFFFFF
                    CFondoElevado  = System.Windows.Media.Color.FromRgb(0xF1, 0xF1, 0xF4);   // #F1F1F4
                    CFondoInput    = System.Windows.Media.Color.FromRgb(0xFF, 0xFF, 0xFF);   // #FFFFFF
                    CTextoPri      = System.Windows.Media.Color.FromRgb(0x09, 0x09, 0x0B);   // #09090B
                    CTextoSec      = System.Windows.Media.Color.FromRgb(0x52, 0x52, 0x5B);   // #52525B
                    CBorde         = System.Windows.Media.Color.FromRgb(0xE4, 0xE4, 0xE7);   // #E4E4E7
                    CBordeFuerte   = System.Windows.Media.Color.FromRgb(0xD4, 0xD4, 0xD8);   // #D4D4D8
                    CBordeInput    = System.Windows.Media.Color.FromRgb(0xD4, 0xD4, 0xD8);   // #D4D4D8
                }
                else
                {
                    CFondoPri      = System.Windows.Media.Color.FromRgb(0x09, 0x09, 0x0B);   // #09090B
                    CFondoSec      = System.Windows.Media.Color.FromRgb(0x12, 0x12, 0x15);   // #121215
                    CFondoTarjeta  = System.Windows.Media.Color.FromRgb(0x18, 0x18, 0x1B);   // #18181B
                    CFondoElevado  = System.Windows.Media.Color.FromRgb(0x27, 0x27, 0x2A);   // #27272A
                    CFondoInput    = System.Windows.Media.Color.FromRgb(0x27, 0x27, 0x2A);   // #27272A
                    CTextoPri      = System.Windows.Media.Color.FromRgb(0xF4, 0xF4, 0xF5);   // #F4F4F5
                    CTextoSec      = System.Windows.Media.Color.FromRgb(0xA1, 0xA1, 0xAA);   // #A1A1AA
                    CBorde         = System.Windows.Media.Color.FromRgb(0x27, 0x27, 0x2A);   // #27272A
                    CBordeFuerte   = System.Windows.Media.Color.FromRgb(0x3F, 0x3F, 0x46);   // #3F3F46
                    CBordeInput    = System.Windows.Media.Color.FromRgb(0x3F, 0x3F, 0x46);   // #3F3F46
                }

                // Each key is updated in place when possible, so views bound with StaticResource
                // to an existing unfrozen brush also change color.
                ActualizarBrush(recursos, "FondoPrincipalBrush",  CFondoPri);
                ActualizarBrush(recursos, "FondoSecundarioBrush", CFondoSec);
                ActualizarBrush(recursos, "FondoTarjetaBrush",    CFondoTarjeta);
                ActualizarBrush(recursos, "FondoElevadoBrush",    CFondoElevado);
                ActualizarBrush(recursos, "FondoInputBrush",      CFondoInput);
                ActualizarBrush(recursos, "TextoPrimarioBrush",   CTextoPri);
                // TextoPrimario and TextoPrincipal are aliases and must stay the same color.
                ActualizarBrush(recursos, "TextoPrincipalBrush",  CTextoPri);
                ActualizarBrush(recursos, "TextoSecundarioBrush", CTextoSec);
                // The tertiary and muted text colors are the same in both themes.
                ActualizarBrush(recursos, "TextoTerciarioBrush",  System.Windows.Media.Color.FromRgb(0x71, 0x71, 0x7A));
                ActualizarBrush(recursos, "TextoMutedBrush",      System.Windows.Media.Color.FromRgb(0x71, 0x71, 0x7A));
                ActualizarBrush(recursos, "BordeBrush",           CBorde);
                ActualizarBrush(recursos, "BordeFuerteBrush",     CBordeFuerte);
                ActualizarBrush(recursos, "BordeInputBrush",      CBordeInput);

                // Acentos GalneRen (Naranja GalneRen)
                var naranjaSoft = _temaActual == "claro"
                    ? System.Windows.Media.Color.FromArgb(0x1C, 0xFF, 0x6B, 0x00)
                    : System.Windows.Media.Color.FromArgb(0x28, 0xFF, 0x6B, 0x00);
                // The border tint uses a fixed alpha in both themes, while the soft fill alpha
                // depends on the theme.
                var naranjaBordeGalneRen = System.Windows.Media.Color.FromArgb(0x44, 0xFF, 0x6B, 0x00);

                ActualizarBrush(recursos, "AcentoPrincipalBrush", naranjaGalneRen);
                ActualizarBrush(recursos, "AcentoPrimarioBrush",   naranjaGalneRen);
                ActualizarBrush(recursos, "AcentoClaroBrush",      naranjaClaro);
                ActualizarBrush(recursos, "AcentoSoftBrush",       naranjaSoft);
                ActualizarBrush(recursos, "AcentoSoftBordeBrush",  naranjaBordeGalneRen);

                // Propagar Acento Naranja GalneRen a todos los controles de Wpf.Ui (switches, etc.)
                ActualizarBrush(recursos, "SystemAccentColorPrimaryBrush",    naranjaGalneRen);
                ActualizarBrush(recursos, "SystemAccentColorSecondaryBrush",  naranjaClaro);
                ActualizarBrush(recursos, "SystemAccentColorTertiaryBrush",   naranjaOscuro);
                ActualizarBrush(recursos, "AccentFillColorDefaultBrush",      naranjaGalneRen);
                ActualizarBrush(recursos, "AccentFillColorSecondaryBrush",    naranjaClaro);
                ActualizarBrush(recursos, "AccentFillColorTertiaryBrush",     naranjaOscuro);
                ActualizarBrush(recursos, "AccentTextFillColorPrimaryBrush",  naranjaGalneRen);
                ActualizarBrush(recursos, "SystemControlHighlightAccentBrush", naranjaGalneRen);
                ActualizarBrush(recursos, "SystemControlHighlightAltAccentBrush", naranjaGalneRen);
                ActualizarBrush(recursos, "ControlStrongFillColorDefaultBrush", naranjaGalneRen);

                // Anclar Toggle Switches (Switch de la UI)
                ActualizarBrush(recursos, "ToggleSwitchFillOn", naranjaGalneRen);
                ActualizarBrush(recursos, "ToggleSwitchStrokeOn", naranjaGalneRen);
                ActualizarBrush(recursos, "ToggleSwitchFillOnPointerOver", naranjaClaro);
                ActualizarBrush(recursos, "ToggleSwitchStrokeOnPointerOver", naranjaClaro);
                ActualizarBrush(recursos, "ToggleSwitchFillOnPressed", naranjaOscuro);
                ActualizarBrush(recursos, "ToggleSwitchStrokeOnPressed", naranjaOscuro);
                ActualizarBrush(recursos, "ToggleSwitchKnobFillOn", System.Windows.Media.Colors.White);
                ActualizarBrush(recursos, "ToggleSwitchKnobFillOnPointerOver", System.Windows.Media.Colors.White);
                ActualizarBrush(recursos, "ToggleSwitchKnobFillOnPressed", System.Windows.Media.Colors.White);

                // 3. Actualizar objetos Color independientes
                recursos["ColorFondoPrincipal"]  = CFondoPri;
                recursos["ColorFondoSecundario"] = CFondoSec;
                recursos["ColorFondoTarjeta"]    = CFondoTarjeta;
                recursos["ColorFondoElevado"]    = CFondoElevado;
                recursos["ColorFondoInput"]      = CFondoInput;
                recursos["ColorTextoPrimario"]   = CTextoPri;
                recursos["ColorTextoSecundario"] = CTextoSec;
                recursos["ColorBorde"]           = CBorde;
                recursos["ColorBordeFuerte"]     = CBordeFuerte;
                recursos["ColorBordeInput"]      = CBordeInput;
                recursos["SystemAccentColor"]      = naranjaGalneRen;

                // 4. Sincronizar el color de fondo de la ventana principal para máxima coherencia
                if (WpfApp.Current.MainWindow != null && !WpfApp.Current.MainWindow.AllowsTransparency)
                {
                    // A new brush is assigned on each theme change. Windows that allow
                    // transparency are skipped.
                    WpfApp.Current.MainWindow.Background = new System.Windows.Media.SolidColorBrush(CFondoPri);
                }
            }
            catch
            {
                // Ignora errores de recursos
            }
        });

        // The event is raised on the calling thread after the Invoke has returned.
        TemaCambiado?.Invoke(_temaActual);
    }

    /// <summary>
    /// A frozen brush cannot be changed, so it is replaced. A replaced entry only reaches views
    /// that use DynamicResource, and it is also replaced when the value is not a SolidColorBrush.
    /// </summary>
    private static void ActualizarBrush(System.Windows.ResourceDictionary dict, string clave, System.Windows.Media.Color color)
    {
        if (dict.Contains(clave))
        {
            // A brush whose color is changed here also changes for every other key that shares the
            // same instance.
            if (dict[clave] is System.Windows.Media.SolidColorBrush brush && !brush.IsFrozen)
            {
                brush.Color = color;
                return;
            }
        }
        // Si no existe o está congelado, se reemplaza
        dict[clave] = new System.Windows.Media.SolidColorBrush(color);
    }

    /// <summary>Alterna entre tema oscuro y claro.</summary>
    public void AlternarTema()
    {
        // Toggles on the stored state, so after any unknown name has become "oscuro", this
        // switches to "claro".
        AplicarTema(EsTemaOscuro ? "claro" : "oscuro");
    }

    /// <summary>
    /// Carga el tema guardado en la configuración local o en la base de datos del negocio y lo aplica.
    /// Si no hay ninguno, aplica el tema claro por defecto.
    /// </summary>
    public async Task CargarTemaGuardadoAsync(string? negocioId, string? cajaId = null)
    {
        try
        {
            // Stays "claro" when neither local config nor the database provides a value.
            string tema = "claro"; // Tema por defecto universal
            
            // 1. Buscar si hay preferencia de tema en local config (visual y rápido)
            var configLocal = GalneRen.Nucleo.Dominio.Entidades.ConfiguracionConexionLocal.Cargar();
            // A local value wins outright. The database is consulted only when the local config
            // has no theme.
            if (!string.IsNullOrEmpty(configLocal.Tema))
            {
                tema = configLocal.Tema;
            }
            else
            {
                // 2. Consultar la base de datos si no está en local
                if (!string.IsNullOrEmpty(negocioId))
                {
                    // Primero determinar el terminal activo en memoria o config
                    string? terminalId = cajaId ?? configLocal.TerminalCajaId;
                    // The terminal is resolved in this order: the argument, then the local config,
                    // then the business preference.
                    if (string.IsNullOrEmpty(terminalId))
                    {
                        terminalId = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, "terminal_caja_id");
                    }

                    // Prioridad 1: Tema específico de esta caja
                    if (!string.IsNullOrEmpty(terminalId))
                    {
                        // The per-terminal key is built from the terminal id, so it must match the
                        // format used by GuardarPreferenciaTemaAsync.
                        string temaCaja = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, $"tema_caja_{terminalId}");
                        if (!string.IsNullOrEmpty(temaCaja))
                        {
                            tema = temaCaja;
                        }
                    }

                    // Prioridad 2: Tema general del negocio
                    if (string.IsNullOrEmpty(tema) || tema == "claro")
                    {
                        // This runs whenever the theme is still "claro", so a terminal value of
                        // "claro" can still be replaced by the business theme.
                        string templessTemaNegocio = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, "tema_interfaz");
                        if (!string.IsNullOrEmpty(templessTemaNegocio))
                        {
                            tema = templessTemaNegocio;
                        }
                    }
                }
            }
            
            // Any value found here is passed on as is, and AplicarTema maps anything other than
            // "claro" to the dark theme.
            AplicarTema(tema);
        }
        catch
        {
            // Any failure, including a failing repository call, falls back to the light theme.
            AplicarTema("claro");
        }
    }

    /// <summary>
    /// Guarda la preferencia de tema en local y en la base de datos del negocio.
    /// </summary>
    public async Task GuardarPreferenciaTemaAsync(string? negocioId, string tema, string? cajaId = null)
    {
        // Aplicar visualmente de forma inmediata
        AplicarTema(tema);

        // Guardar en LocalConfig para que esté disponible inmediatamente en cualquier pantalla
        try
        {
            var configLocal = GalneRen.Nucleo.Dominio.Entidades.ConfiguracionConexionLocal.Cargar();
            // The raw argument is stored, not the normalized name, so CargarTemaGuardadoAsync
            // later reads back the same string.
            configLocal.Tema = tema;
            configLocal.Guardar();
        }
        catch { }

        // Guardar en base de datos
        if (!string.IsNullOrEmpty(negocioId))
        {
            try
            {
                // The config is reloaded because the save above may have failed silently.
                var configLocal = GalneRen.Nucleo.Dominio.Entidades.ConfiguracionConexionLocal.Cargar();
                string? terminalId = cajaId ?? configLocal.TerminalCajaId;
                if (string.IsNullOrEmpty(terminalId))
                {
                    terminalId = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, "terminal_caja_id");
                }

                // The value is written to only one key: the terminal key when a terminal is known,
                // otherwise the business key.
                if (!string.IsNullOrEmpty(terminalId))
                {
                    // Guardar como preferencia de ESTA caja específica
                    await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, $"tema_caja_{terminalId}", tema);
                }
                else
                {
                    // Si no hay caja local, guardar como tema general del negocio
                    await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, "tema_interfaz", tema);
                }
            }
            catch { }
        }
    }
}
