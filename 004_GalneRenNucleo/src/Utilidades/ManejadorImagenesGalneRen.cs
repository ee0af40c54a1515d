using System.IO;
using System.Linq;

namespace GalneRen.Nucleo.Utilidades;

/// <summary>
/// Utilidades para resolver la ruta del logo a usar en impresión. Si la ruta configurada no existe,
/// se busca el logo más reciente dentro de la carpeta <c>Logos</c> de la aplicación.
/// </summary>
public static class ManejadorImagenesGalneRen
{
    /// <summary>
    /// The comparer ignores case, so ".PNG" and ".png" both count as images.
    /// </summary>
    private static readonly HashSet<string> ExtensionesValidas = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".bmp"
    };

    /// <summary>
    /// Retorna la ruta efectiva del logo: la configurada si existe, o la imagen más reciente de la
    /// carpeta de logos. Si no hay nada, retorna <c>null</c>.
    /// </summary>
    public static string? ObtenerRutaLogoEfectiva(string? rutaLogo)
    {
        // The configured path wins whenever the file exists, with no check of its extension.
        if (!string.IsNullOrWhiteSpace(rutaLogo) && File.Exists(rutaLogo))
        {
            return rutaLogo;
        }

        try
        {
            var carpetaLogos = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GalneRen",
                "Asset",
                "Logos");

            if (Directory.Exists(carpetaLogos))
            {
                if (!string.IsNullOrWhiteSpace(rutaLogo))
                {
                    // When the configured path is stale, for example after a move to another
                    // machine, the same file name is looked up inside the Logos folder.
                    var nombre = Path.GetFileName(rutaLogo);
                    if (!string.IsNullOrWhiteSpace(nombre))
                    {
                        var posible = Path.Combine(carpetaLogos, nombre);
                        if (File.Exists(posible))
                        {
                            return posible;
                        }
                    }
                }

                // The most recent file by last write time (UTC) wins. On a tie, the order depends
                // on the sort.
                var masReciente = Directory.GetFiles(carpetaLogos)
                    .Where(b => ExtensionesValidas.Contains(Path.GetExtension(b)))
                    .OrderByDescending(File.GetLastWriteTimeUtc)
                    .FirstOrDefault();

                // Exists is checked again because the file can be deleted between the listing and
                // this point.
                if (!string.IsNullOrEmpty(masReciente) && File.Exists(masReciente))
                {
                    return masReciente;
                }
            }
        }
        catch
        {
        }

        // Any IO or permission error is swallowed, so callers only ever see null as "no logo".
        return null;
    }
}
