/*
 * Manages the WPF application's shared font family and its scaled font-size resources. The
 * constructor builds the list of candidate fonts that are installed. AplicarTipografia normalizes
 * the requested font and scale profile and returns early when nothing changed after the first
 * call. Otherwise it writes FontFamilyGalneRen and eight FontSize* resources on the dispatcher and
 * raises TipografiaCambiada. CargarTipografiaGuardadaAsync combines local config with per-terminal
 * and business preferences before applying them, and GuardarPreferenciaTipografiaAsync applies
 * first, then persists to local config and to either terminal or business keys, swallowing
 * failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using FontFamily = System.Windows.Media.FontFamily;
using WpfApp = System.Windows.Application;
using GalneRen.Nucleo.Contratos;

namespace GalneRen.Interfaz.Servicios;

/// <summary>
/// Servicio que gestiona la familia tipográfica y escala de interfaz de GalneRen.
/// La escala afecta únicamente a los recursos XAML compartidos (FontSizeCuerpo, etc.)
/// sin tocar ni modificar FontSize manuales en las pantallas individuales.
/// </summary>
public class ServicioTipografia : IServicioTipografia
{
    // -----------------------------------------------------------------
    // Fuentes de interfaz disponibles
    // -----------------------------------------------------------------
    private static readonly string[] FuentesCandidatas =
    [
        "Segoe UI Variable",
        "Segoe UI",
        "Inter",
        "Roboto",
        "Open Sans",
        "Helvetica Neue",
        "Arial",
        "Tahoma",
        "Verdana",
        "Calibri",
        "Microsoft Sans Serif"
    ];

    // -----------------------------------------------------------------
    // Tamaños base
    // -----------------------------------------------------------------
    private static class TamanoBase
    {
        /// <summary>
        /// Unscaled sizes; AplicarTipografia multiplies each by FactorEscala, so Cuerpo 13.5 at
        /// "grande" (1.125) becomes 15.1875.
        /// </summary>
        public const double H1           = 26.0;
        public const double H2           = 20.0;
        public const double H3           = 16.0;
        public const double Subtitulo    = 14.5;
        public const double Cuerpo       = 13.5;
        public const double Secundario   = 12.0;
        public const double Micro        = 10.5;
        public const double GranDisplay  = 36.0;
    }

    // -----------------------------------------------------------------
    // Estado actual
    // -----------------------------------------------------------------
    private string _fuentePrimaria = "Segoe UI Variable";
    /// <summary>
    /// After the first AplicarTipografia this always holds a key spelled as in PerfilesEscala,
    /// because ResolverPerfil maps unknown input to "normal".
    /// </summary>
    private string _perfilEscala   = "normal";
    private readonly IRepositorioPreferencias _repositorioPreferencias;
    /// <summary>
    /// Stays false until the first AplicarTipografia, so the first call writes the resources even
    /// when it requests the defaults already stored in the fields.
    /// </summary>
    private bool _aplicacionInicialRealizada;

    public string FuentePrimaria => _fuentePrimaria;
    public string PerfilEscala   => _perfilEscala;

    /// <summary>Factor de escala actual sobre los tamaños base.</summary>
    public double FactorEscala =>
        PerfilesEscala.TryGetValue(_perfilEscala, out var f) ? f : 1.0;

    /// <summary>
    /// Assigned once in the constructor and never empty, since "Segoe UI" is always kept.
    /// </summary>
    public IReadOnlyList<string> FuentesDisponibles { get; }

    /// <summary>
    /// Lookups ignore case, but ResolverPerfil returns the key's own spelling, so "GRANDE" is
    /// stored as "grande".
    /// </summary>
    public IReadOnlyDictionary<string, double> PerfilesEscala { get; } =
        new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            { "compacto",     0.875 },
            { "normal",       1.000 },
            { "grande",       1.125 },
            { "extra_grande", 1.250 },
            { "accesible",    1.375 },
        }.AsReadOnly();

    /// <summary>
    /// Raised on the dispatcher thread after the resources are written; not raised when the call
    /// returns early or there is no Application.
    /// </summary>
    public event Action? TipografiaCambiada;

    // -----------------------------------------------------------------
    // Constructor
    // -----------------------------------------------------------------
    public ServicioTipografia(IRepositorioPreferencias repositorioPreferencias)
    {
        _repositorioPreferencias = repositorioPreferencias;
        // Enumerates installed fonts once during construction.
        FuentesDisponibles = ObtenerFuentesDisponibles();
    }

    private static IReadOnlyList<string> ObtenerFuentesDisponibles()
    {
        // Case-insensitive, so a candidate matches an installed family regardless of casing.
        var familiasInstaladas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // If enumeration throws, the set may be empty or partial; the catch lets construction
            // continue.
            using var colFuentes = new System.Drawing.Text.InstalledFontCollection();
            foreach (var fuente in colFuentes.Families)
            {
                if (!string.IsNullOrWhiteSpace(fuente.Name))
                    familiasInstaladas.Add(fuente.Name);
            }
        }
        catch
        {
            // Fallback silencioso — no abortar el arranque
        }

        // Siempre incluir Segoe UI nativa
        familiasInstaladas.Add("Segoe UI");

        // Filters FuentesCandidatas rather than the installed set, so the result keeps the
        // candidate order and contains only listed names.
        var disponibles = FuentesCandidatas
            .Where(f => familiasInstaladas.Contains(f))
            .ToList()
            .AsReadOnly();

        // "Segoe UI" was added to the set and is a candidate, so disponibles already holds at
        // least that entry.
        return disponibles.Count > 0 ? disponibles : new List<string> { "Segoe UI" }.AsReadOnly();
    }

    // -----------------------------------------------------------------
    // API pública
    // -----------------------------------------------------------------

    /// <summary>
    /// Aplica la fuente y/o la escala. Solo los resources que deben cambiar reciben
    /// actualización; la capa de presentación hereda los nuevos valores en el siguiente ciclo.
    /// </summary>
    public void AplicarTipografia(string fuente, string perfilEscala)
    {
        // A blank font becomes "Segoe UI Variable"; a name found in FuentesDisponibles takes that
        // list's casing; any other name passes through unchanged.
        string fuenteFinal  = ResolverFuente(fuente);
        // Unknown or blank profiles become "normal".
        string perfilFinal  = ResolverPerfil(perfilEscala);

        // Both comparisons ignore case, so "arial" after "Arial" with the same profile is a no-op
        // once the first application has happened.
        if (string.Equals(_fuentePrimaria, fuenteFinal, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(_perfilEscala,   perfilFinal, StringComparison.OrdinalIgnoreCase) &&
            _aplicacionInicialRealizada)
        {
            return;
        }

        // The fields update before the Application check, so FuentePrimaria and PerfilEscala
        // reflect the request even when no resources get written.
        _fuentePrimaria       = fuenteFinal;
        _perfilEscala         = perfilFinal;
        _aplicacionInicialRealizada = true;

        // Without a running Application no resources are written and no event fires.
        if (WpfApp.Current == null) return;

        // Invoke is synchronous, so the caller waits until the resources are written on the UI
        // thread.
        WpfApp.Current.Dispatcher.Invoke(() =>
        {
            try
            {
                var recursos = WpfApp.Current.Resources;
                double factor = FactorEscala;
                // For example "Segoe UI Variable" contains a space and is quoted, then followed by
                // the fixed fallback list.
                string familia = ConstruirFamiliaFuente(_fuentePrimaria);

                // Familia tipográfica compartida
                recursos["FontFamilyGalneRen"] = new FontFamily(familia);

                // Escalas globales
                recursos["FontSizeH1"]           = TamanoBase.H1          * factor;
                // Each size is stored as a double resource value; for example H2 at "compacto" is
                // 20 × 0.875 = 17.5.
                recursos["FontSizeH2"]           = TamanoBase.H2          * factor;
                recursos["FontSizeH3"]           = TamanoBase.H3          * factor;
                recursos["FontSizeSubtitulo"]    = TamanoBase.Subtitulo   * factor;
                recursos["FontSizeCuerpo"]       = TamanoBase.Cuerpo      * factor;
                recursos["FontSizeSecundario"]   = TamanoBase.Secundario  * factor;
                recursos["FontSizeMicro"]        = TamanoBase.Micro       * factor;
                recursos["FontSizeGranDisplay"]  = TamanoBase.GranDisplay * factor;

                // Because this call is inside the try, an exception thrown by a subscriber is also
                // swallowed.
                TipografiaCambiada?.Invoke();
            }
            catch
            {
                // Ignora errores — la escala no es crítica para funcionamiento
            }
        });
    }

    /// <summary>
    /// Each shortcut reuses the other current value, so only one dimension changes.
    /// </summary>
    public void AplicarEscala(string perfilEscala)    => AplicarTipografia(_fuentePrimaria, perfilEscala);
    public void AplicarFuente(string fuente)          => AplicarTipografia(fuente, _perfilEscala);

    /// <summary>
    /// Resolution order: defaults, then local config, then per-terminal repository values, then
    /// business values for any field the local config lacks.
    /// </summary>
    public async Task CargarTipografiaGuardadaAsync(string? negocioId, string? cajaId = null)
    {
        string fuente = "Segoe UI Variable";
        string escala = "normal";

        try
        {
            // 1. Buscar preferencias locales (inmediatas y seguras para offline)
            var configLocal = GalneRen.Nucleo.Dominio.Entidades.ConfiguracionConexionLocal.Cargar();
            // Empty strings count as missing, leaving the defaults in place.
            if (!string.IsNullOrEmpty(configLocal.FuentePrimaria))
            {
                fuente = configLocal.FuentePrimaria;
            }
            if (!string.IsNullOrEmpty(configLocal.EscalaTipografia))
            {
                escala = configLocal.EscalaTipografia;
            }
            
            // 2. Consultar la base de datos del negocio
            if (!string.IsNullOrEmpty(negocioId))
            {
                // The terminal id comes from the cajaId argument, then the local TerminalCajaId,
                // then the repository key "terminal_caja_id".
                var configTerminal = GalneRen.Nucleo.Dominio.Entidades.ConfiguracionConexionLocal.Cargar();
                string? terminalId = cajaId ?? configTerminal.TerminalCajaId;
                if (string.IsNullOrEmpty(terminalId))
                {
                    terminalId = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, "terminal_caja_id");
                }

                if (!string.IsNullOrEmpty(terminalId))
                {
                    // Per-terminal values override local config values when present.
                    string? fuenteCaja = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, $"tipografia_fuente_caja_{terminalId}");
                    string? escalaCaja = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, $"tipografia_escala_caja_{terminalId}");
                    if (!string.IsNullOrEmpty(fuenteCaja)) fuente = fuenteCaja;
                    if (!string.IsNullOrEmpty(escalaCaja)) escala = escalaCaja;
                }

                // Business values apply only when local config lacks that field, and then they
                // replace per-terminal values too: with no local font, terminal "Arial" and
                // business "Tahoma", the result is "Tahoma".
                string? fuenteNegocio = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, "tipografia_fuente");
                string? escalaNegocio = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, "tipografia_escala");

                if (!string.IsNullOrEmpty(fuenteNegocio) && string.IsNullOrEmpty(configLocal.FuentePrimaria))
                    fuente = fuenteNegocio;
                if (!string.IsNullOrEmpty(escalaNegocio) && string.IsNullOrEmpty(configLocal.EscalaTipografia))
                    escala = escalaNegocio;
            }
        }
        catch
        {
            // Silencioso — preferencias por defecto
        }

        // Called outside the try, so defaults or values gathered before an exception are still
        // applied.
        AplicarTipografia(fuente, escala);
    }

    public async Task GuardarPreferenciaTipografiaAsync(string? negocioId, string fuente, string perfilEscala, string? cajaId = null)
    {
        // Applies the normalized values but persists the raw arguments given by the caller.
        AplicarTipografia(fuente, perfilEscala);

        try
        {
            // A failure writing local config is ignored and the repository save still runs.
            var configLocal = GalneRen.Nucleo.Dominio.Entidades.ConfiguracionConexionLocal.Cargar();
            configLocal.FuentePrimaria = fuente;
            configLocal.EscalaTipografia = perfilEscala;
            configLocal.Guardar();
        }
        catch { }

        if (!string.IsNullOrEmpty(negocioId))
        {
            try
            {
                // Terminal resolution uses the same order as loading.
                var configLocal = GalneRen.Nucleo.Dominio.Entidades.ConfiguracionConexionLocal.Cargar();
                string? terminalId = cajaId ?? configLocal.TerminalCajaId;
                if (string.IsNullOrEmpty(terminalId))
                {
                    terminalId = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, "terminal_caja_id");
                }

                if (!string.IsNullOrEmpty(terminalId))
                {
                    // With a known terminal, only the per-terminal keys are written.
                    await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, $"tipografia_fuente_caja_{terminalId}", fuente);
                    await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, $"tipografia_escala_caja_{terminalId}", perfilEscala);
                }
                else
                {
                    // Without a terminal, the business-wide keys are written instead.
                    await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, "tipografia_fuente", fuente);
                    await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, "tipografia_escala", perfilEscala);
                }
            }
            catch { }
        }
    }

    // -----------------------------------------------------------------
    // Helpers privados
    // -----------------------------------------------------------------
    private string ResolverFuente(string? fuente)
    {
        // Blank input falls back to the default font even if it is not in FuentesDisponibles.
        if (string.IsNullOrWhiteSpace(fuente)) return "Segoe UI Variable";
        return FuentesDisponibles.FirstOrDefault(f =>
            string.Equals(f, fuente, StringComparison.OrdinalIgnoreCase))
            ?? fuente;
    }

    private string ResolverPerfil(string? perfil)
    {
        if (string.IsNullOrWhiteSpace(perfil)) return "normal";
        // Returns the dictionary's own key spelling so _perfilEscala compares consistently.
        return PerfilesEscala.Keys.FirstOrDefault(k =>
            string.Equals(k, perfil, StringComparison.OrdinalIgnoreCase))
            ?? "normal";
    }

    private static string ConstruirFamiliaFuente(string fuente)
    {
        // Nombres con espacio deben estar entre comillas en FontFamily XAML
        string primera = fuente.Contains(' ') ? $"\"{fuente}\"" : fuente;
        // The requested font comes first and the rest act as fallbacks; "Segoe UI Variable" is
        // quoted because it contains spaces.
        return $"{primera}, Segoe UI, -apple-system, BlinkMacSystemFont, \"Segoe UI Variable\", Roboto, \"Helvetica Neue\", sans-serif";
    }
}
