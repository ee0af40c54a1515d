using System.Globalization;
using System.Text;
using GalneRen.Nucleo.Dominio.DTOs;

namespace GalneRen.Nucleo.Servicios;

/// <summary>
/// Búsqueda de productos por relevancia, tolerante a acentos, mayúsculas y errores de tecleo.
/// Un código igual al término va primero; después, el nombre idéntico, el que empieza con el
/// término y el que lo contiene; por último, las coincidencias palabra por palabra (prefijo,
/// subcadena o a una o dos letras de distancia).
/// </summary>
public static class MotorBusquedaProductos
{
    private const int PuntajeCodigoExacto = 10000;
    private const int PuntajeNombreExacto = 5000;
    private const int PuntajeCodigoPrefijo = 4000;
    private const int PuntajeNombrePrefijo = 3000;
    private const int PuntajeNombreContiene = 2000;
    private const int PuntajePalabraPrefijo = 400;
    private const int PuntajePalabraContiene = 200;
    private const int PuntajePalabraAproximada = 150;
    private const int CastigoPorEdicion = 40;

    /// <summary>
    /// Ordena por relevancia los productos que coinciden con el término y devuelve a lo sumo
    /// <paramref name="limite"/> (0 o menos: todos). Sin término, devuelve la lista tal cual.
    /// </summary>
    public static IEnumerable<DtoProductoCatalogo> BuscarYOrdenar(IEnumerable<DtoProductoCatalogo> productos, string termino, int limite = 0)
        => Ordenar(productos, termino, limite, p => p.Nombre, p => new[] { p.CodigoBarras, p.CodigoInterno, p.CodigoBarrasEmpaque });

    /// <summary>
    /// Igual que la versión de catálogo, sobre las filas de existencias del inventario.
    /// </summary>
    public static IEnumerable<DtoStockProducto> BuscarYOrdenar(IEnumerable<DtoStockProducto> productos, string termino, int limite = 0)
        => Ordenar(productos, termino, limite, p => p.Nombre, p => new[] { p.CodigoBarras, p.CodigoInterno });

    /// <summary>
    /// Minúsculas sin acentos ni diéresis (la ñ queda como n); signos y espacios repetidos se
    /// vuelven un solo espacio. "  Café-Orgánico " da "cafe organico".
    /// </summary>
    public static string Normalizar(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return string.Empty;

        var descompuesto = texto.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(descompuesto.Length);
        bool separadorPendiente = false;
        foreach (var c in descompuesto)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            if (char.IsLetterOrDigit(c))
            {
                if (separadorPendiente && sb.Length > 0) sb.Append(' ');
                separadorPendiente = false;
                sb.Append(c);
            }
            else
            {
                separadorPendiente = true;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Número mínimo de inserciones, borrados o cambios de una letra para pasar de un texto al otro.
    /// </summary>
    public static int DistanciaLevenshtein(string? a, string? b)
    {
        a ??= string.Empty;
        b ??= string.Empty;
        if (a.Length == 0) return b.Length;
        if (b.Length == 0) return a.Length;

        var anterior = new int[b.Length + 1];
        var actual = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) anterior[j] = j;

        for (int i = 1; i <= a.Length; i++)
        {
            actual[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                int costo = a[i - 1] == b[j - 1] ? 0 : 1;
                actual[j] = Math.Min(Math.Min(actual[j - 1] + 1, anterior[j] + 1), anterior[j - 1] + costo);
            }
            (anterior, actual) = (actual, anterior);
        }
        return anterior[b.Length];
    }

    private static IEnumerable<T> Ordenar<T>(IEnumerable<T> productos, string termino, int limite, Func<T, string?> nombre, Func<T, string?[]> codigos)
    {
        if (productos == null) return Enumerable.Empty<T>();

        var terminoNormalizado = Normalizar(termino);
        if (terminoNormalizado.Length == 0)
            return limite > 0 ? productos.Take(limite) : productos;

        var codigoBuscado = termino.Trim();
        var tokens = terminoNormalizado.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        var ordenados = productos
            .Select(p => (Producto: p, Nombre: Normalizar(nombre(p))))
            .Select(x => (x.Producto, x.Nombre, Puntaje: Puntuar(x.Nombre, codigos(x.Producto), codigoBuscado, terminoNormalizado, tokens)))
            .Where(x => x.Puntaje > 0)
            .OrderByDescending(x => x.Puntaje)
            .ThenBy(x => x.Nombre.Length)
            .ThenBy(x => x.Nombre, StringComparer.Ordinal)
            .Select(x => x.Producto);

        return limite > 0 ? ordenados.Take(limite) : ordenados;
    }

    private static int Puntuar(string nombre, string?[] codigos, string codigoBuscado, string terminoNormalizado, string[] tokens)
    {
        // A scanned or typed code beats any name match.
        int puntajeCodigo = 0;
        foreach (var codigo in codigos)
        {
            if (string.IsNullOrWhiteSpace(codigo)) continue;
            var c = codigo.Trim();
            if (string.Equals(c, codigoBuscado, StringComparison.OrdinalIgnoreCase))
                return PuntajeCodigoExacto;
            if (codigoBuscado.Length >= 3 && c.StartsWith(codigoBuscado, StringComparison.OrdinalIgnoreCase))
                puntajeCodigo = PuntajeCodigoPrefijo;
        }

        if (nombre.Length == 0) return puntajeCodigo;
        if (nombre == terminoNormalizado) return Math.Max(puntajeCodigo, PuntajeNombreExacto);

        int puntaje = 0;
        if (nombre.StartsWith(terminoNormalizado, StringComparison.Ordinal))
            puntaje += PuntajeNombrePrefijo;
        else if (nombre.Contains(terminoNormalizado, StringComparison.Ordinal))
            puntaje += PuntajeNombreContiene;

        var palabras = nombre.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        bool todosCoinciden = true;
        foreach (var token in tokens)
        {
            int mejor = 0;
            foreach (var palabra in palabras)
            {
                int p;
                if (palabra.StartsWith(token, StringComparison.Ordinal))
                    p = PuntajePalabraPrefijo;
                else if (palabra.Contains(token, StringComparison.Ordinal))
                    p = PuntajePalabraContiene;
                else
                    p = PuntajeAproximado(token, palabra);
                if (p > mejor) mejor = p;
            }
            if (mejor == 0) todosCoinciden = false;
            puntaje += mejor;
        }

        // Every word of the term must be found somewhere in the name, unless the whole term
        // already appears inside it.
        if (!todosCoinciden && puntaje < PuntajeNombreContiene) puntaje = 0;
        return Math.Max(puntaje, puntajeCodigo);
    }

    // Typo tolerance: words of 3-4 letters allow one edit, longer ones two. The name word is cut to
    // the token's length, so a word still being typed matches as a prefix ("hamburgesa" finds
    // "hamburguesa").
    private static int PuntajeAproximado(string token, string palabra)
    {
        if (token.Length < 3) return 0;
        int tolerancia = token.Length <= 4 ? 1 : 2;
        var recorte = palabra.Length > token.Length ? palabra.Substring(0, token.Length) : palabra;
        if (Math.Abs(recorte.Length - token.Length) > tolerancia) return 0;
        int distancia = DistanciaLevenshtein(token, recorte);
        return distancia <= tolerancia ? PuntajePalabraAproximada - distancia * CastigoPorEdicion : 0;
    }
}
