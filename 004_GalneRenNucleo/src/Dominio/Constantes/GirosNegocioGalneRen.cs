/*
 * Holds a fixed catalog of business types and resolves a free-form key to one of them. Each entry
 * carries a key, display name, description, icon name and an ordered set of starter category
 * templates, each with a name, hex color, icon name and position. ObtenerPorClave trims the
 * incoming key, maps older keys to current ones through a case-insensitive alias table, and
 * searches the catalog case-insensitively. Blank or unknown keys fall back to the "general" entry,
 * so callers always get an entry back. Two records describing a country and its default tax
 * templates sit alongside the catalog.
 */
namespace GalneRen.Nucleo.Dominio.Constantes;

/// <summary>
/// Static holder with no instance state: the catalog and alias table are built once when the type
/// is first used and are shared by every caller.
/// </summary>
public static class GirosNegocioGalneRen
{
    /// <summary>
    /// Thirteen entries in declaration order. In each entry the first template is "General" with
    /// color #2563EB, icon Apps24 and position 1, and positions then run from 1 to n with no gaps.
    /// For example, "abarrotes" runs 1–9 and "general" runs 1–4. Keys are lowercase ASCII with
    /// underscores, and ObtenerPorClave relies on an entry keyed exactly "general" existing.
    /// Lookups return the first match, so a repeated key would hide any later entry with the same
    /// key.
    /// </summary>
    public static readonly IReadOnlyList<InfoGiroNegocio> Lista = new List<InfoGiroNegocio>
    {
        new(
            Clave: "abarrotes",
            Nombre: "Abarrotes y Minisúper",
            Descripcion: "Despensa, bebidas, botanas, dulces, lácteos, limpieza e higiene personal",
            Icono: "BuildingShop24",
            CategoriasIniciales: new[]
            {
                new PlantillaCategoriaGiro("General", "#2563EB", "Apps24", 1),
                new PlantillaCategoriaGiro("Abarrotes", "#F59E0B", "BuildingShop24", 2),
                new PlantillaCategoriaGiro("Bebidas", "#0EA5E9", "DrinkBottle24", 3),
                new PlantillaCategoriaGiro("Botanas", "#EC4899", "FoodCake24", 4),
                new PlantillaCategoriaGiro("Dulces", "#F43F5E", "Gift24", 5),
                new PlantillaCategoriaGiro("Lácteos", "#10B981", "Food24", 6),
                new PlantillaCategoriaGiro("Limpieza", "#8B5CF6", "Sparkle24", 7),
                new PlantillaCategoriaGiro("Higiene personal", "#06B6D4", "Sparkle24", 8),
                new PlantillaCategoriaGiro("Papel y desechables", "#64748B", "Box24", 9)
            }
        ),
        new(
            Clave: "carniceria",
            Nombre: "Carnicería y Pollería",
            Descripcion: "Cortes de res, cerdo, pollo, embutidos, vísceras y productos preparados",
            Icono: "Scales24",
            CategoriasIniciales: new[]
            {
                new PlantillaCategoriaGiro("General", "#2563EB", "Apps24", 1),
                new PlantillaCategoriaGiro("Res", "#EF4444", "Food24", 2),
                new PlantillaCategoriaGiro("Cerdo", "#F97316", "Food24", 3),
                new PlantillaCategoriaGiro("Pollo", "#F59E0B", "Food24", 4),
                new PlantillaCategoriaGiro("Embutidos", "#EC4899", "Box24", 5),
                new PlantillaCategoriaGiro("Vísceras", "#8B5CF6", "Box24", 6),
                new PlantillaCategoriaGiro("Productos preparados", "#10B981", "Star24", 7)
            }
        ),
        new(
            Clave: "cremeria",
            Nombre: "Cremería y Lácteos",
            Descripcion: "Quesos, crema, mantequilla, leche, yogur, embutidos y huevos",
            Icono: "Food24",
            CategoriasIniciales: new[]
            {
                new PlantillaCategoriaGiro("General", "#2563EB", "Apps24", 1),
                new PlantillaCategoriaGiro("Quesos", "#F59E0B", "Food24", 2),
                new PlantillaCategoriaGiro("Crema y mantequilla", "#0EA5E9", "Box24", 3),
                new PlantillaCategoriaGiro("Leche y yogur", "#10B981", "DrinkBottle24", 4),
                new PlantillaCategoriaGiro("Embutidos", "#EF4444", "Food24", 5),
                new PlantillaCategoriaGiro("Huevos", "#EAB308", "Star24", 6)
            }
        ),
        new(
            Clave: "fruteria",
            Nombre: "Frutería y Verdulería",
            Descripcion: "Frutas frescas, verduras, hierbas, chiles, tubérculos y semillas",
            Icono: "LeafOne24",
            CategoriasIniciales: new[]
            {
                new PlantillaCategoriaGiro("General", "#2563EB", "Apps24", 1),
                new PlantillaCategoriaGiro("Frutas", "#F59E0B", "LeafOne24", 2),
                new PlantillaCategoriaGiro("Verduras", "#10B981", "LeafOne24", 3),
                new PlantillaCategoriaGiro("Hierbas y chiles", "#EF4444", "Food24", 4),
                new PlantillaCategoriaGiro("Tubérculos", "#A16207", "Box24", 5),
                new PlantillaCategoriaGiro("Semillas y frutos secos", "#8B5CF6", "BuildingShop24", 6)
            }
        ),
        new(
            Clave: "ferreteria",
            Nombre: "Ferretería y Tlapalería",
            Descripcion: "Herramientas, tornillería, plomería, electricidad, pinturas y materiales",
            Icono: "Wrench24",
            CategoriasIniciales: new[]
            {
                new PlantillaCategoriaGiro("General", "#2563EB", "Apps24", 1),
                new PlantillaCategoriaGiro("Herramientas", "#F59E0B", "Wrench24", 2),
                new PlantillaCategoriaGiro("Tornillería", "#64748B", "Settings24", 3),
                new PlantillaCategoriaGiro("Plomería", "#0EA5E9", "Box24", 4),
                new PlantillaCategoriaGiro("Electricidad", "#EAB308", "Flash24", 5),
                new PlantillaCategoriaGiro("Pinturas", "#8B5CF6", "Color24", 6),
                new PlantillaCategoriaGiro("Adhesivos y pegamentos", "#10B981", "Sparkle24", 7),
                new PlantillaCategoriaGiro("Materiales", "#F97316", "BuildingShop24", 8)
            }
        ),
        new(
            Clave: "papeleria",
            Nombre: "Papelería, Regalos y Mercería",
            Descripcion: "Útiles escolares, oficina, papeles, manualidades, mercería y regalos",
            Icono: "DocumentText24",
            CategoriasIniciales: new[]
            {
                new PlantillaCategoriaGiro("General", "#2563EB", "Apps24", 1),
                new PlantillaCategoriaGiro("Útiles escolares", "#0EA5E9", "Edit24", 2),
                new PlantillaCategoriaGiro("Artículos de oficina", "#64748B", "DocumentText24", 3),
                new PlantillaCategoriaGiro("Papeles y cartulinas", "#F59E0B", "Print24", 4),
                new PlantillaCategoriaGiro("Manualidades", "#8B5CF6", "Color24", 5),
                new PlantillaCategoriaGiro("Mercería", "#10B981", "Tag24", 6),
                new PlantillaCategoriaGiro("Regalos y envolturas", "#EC4899", "Gift24", 7)
            }
        ),
        new(
            Clave: "panaderia",
            Nombre: "Panadería y Tortillería",
            Descripcion: "Pan dulce, pan blanco, tortillas, tostadas, repostería y complementos",
            Icono: "FoodCake24",
            CategoriasIniciales: new[]
            {
                new PlantillaCategoriaGiro("General", "#2563EB", "Apps24", 1),
                new PlantillaCategoriaGiro("Pan dulce", "#F59E0B", "FoodCake24", 2),
                new PlantillaCategoriaGiro("Pan blanco", "#D97706", "Food24", 3),
                new PlantillaCategoriaGiro("Tortillas", "#EAB308", "Food24", 4),
                new PlantillaCategoriaGiro("Tostadas", "#F97316", "Box24", 5),
                new PlantillaCategoriaGiro("Repostería", "#EC4899", "Gift24", 6),
                new PlantillaCategoriaGiro("Productos complementarios", "#10B981", "BuildingShop24", 7)
            }
        ),
        new(
            Clave: "alimentos_preparados",
            Nombre: "Cafetería y Comida Rápida (Mostrador)",
            Descripcion: "Desayunos, antojitos, hamburguesas, tortas, bebidas y postres en mostrador",
            Icono: "Food24",
            CategoriasIniciales: new[]
            {
                new PlantillaCategoriaGiro("General", "#2563EB", "Apps24", 1),
                new PlantillaCategoriaGiro("Desayunos", "#F59E0B", "Food24", 2),
                new PlantillaCategoriaGiro("Comida", "#EF4444", "Food24", 3),
                new PlantillaCategoriaGiro("Antojitos", "#F97316", "Star24", 4),
                new PlantillaCategoriaGiro("Hamburguesas y tortas", "#D97706", "Food24", 5),
                new PlantillaCategoriaGiro("Bebidas", "#0EA5E9", "DrinkCoffee24", 6),
                new PlantillaCategoriaGiro("Postres", "#EC4899", "FoodCake24", 7)
            }
        ),
        new(
            Clave: "paleteria_neveria",
            Nombre: "Paletería y Nevería",
            Descripcion: "Paletas, helados, nieves, bolis, aguas frescas, malteadas y conos",
            Icono: "FoodCake24",
            CategoriasIniciales: new[]
            {
                new PlantillaCategoriaGiro("General", "#2563EB", "Apps24", 1),
                new PlantillaCategoriaGiro("Paletas", "#0EA5E9", "Food24", 2),
                new PlantillaCategoriaGiro("Helados y nieves", "#EC4899", "FoodCake24", 3),
                new PlantillaCategoriaGiro("Bolis y hielitos", "#06B6D4", "Star24", 4),
                new PlantillaCategoriaGiro("Aguas frescas", "#10B981", "DrinkBottle24", 5),
                new PlantillaCategoriaGiro("Malteadas", "#8B5CF6", "DrinkCoffee24", 6),
                new PlantillaCategoriaGiro("Conos y vasos", "#F59E0B", "Box24", 7)
            }
        ),
        new(
            Clave: "vinos_licores",
            Nombre: "Vinos, Licores y Depósito",
            Descripcion: "Cervezas, vinos, licores, refrescos, hielo, envases retornables y botanas",
            Icono: "DrinkBottle24",
            CategoriasIniciales: new[]
            {
                new PlantillaCategoriaGiro("General", "#2563EB", "Apps24", 1),
                new PlantillaCategoriaGiro("Cervezas", "#F59E0B", "DrinkBottle24", 2),
                new PlantillaCategoriaGiro("Vinos", "#8B5CF6", "DrinkBottle24", 3),
                new PlantillaCategoriaGiro("Licores", "#EF4444", "Star24", 4),
                new PlantillaCategoriaGiro("Refrescos y bebidas", "#0EA5E9", "DrinkBottle24", 5),
                new PlantillaCategoriaGiro("Hielo", "#06B6D4", "Box24", 6),
                new PlantillaCategoriaGiro("Botanas y complementos", "#10B981", "Food24", 7)
            }
        ),
        new(
            Clave: "purificadora",
            Nombre: "Purificadora y Agua",
            Descripcion: "Recargas de agua, garrafones retornables, agua embotellada, hielo y envases",
            Icono: "DrinkBottle24",
            CategoriasIniciales: new[]
            {
                new PlantillaCategoriaGiro("General", "#2563EB", "Apps24", 1),
                new PlantillaCategoriaGiro("Recargas de agua", "#0EA5E9", "DrinkBottle24", 2),
                new PlantillaCategoriaGiro("Garrafones", "#2563EB", "Box24", 3),
                new PlantillaCategoriaGiro("Agua embotellada", "#06B6D4", "DrinkBottle24", 4),
                new PlantillaCategoriaGiro("Hielo", "#38BDF8", "Sparkle24", 5),
                new PlantillaCategoriaGiro("Envases", "#10B981", "Box24", 6),
                new PlantillaCategoriaGiro("Accesorios", "#8B5CF6", "Tag24", 7)
            }
        ),
        new(
            Clave: "mascotas",
            Nombre: "Alimento para Mascotas y Forrajería",
            Descripcion: "Alimento por costal o a granel para perro, gato y otras mascotas, accesorios e higiene",
            Icono: "HeartPulse24",
            CategoriasIniciales: new[]
            {
                new PlantillaCategoriaGiro("General", "#2563EB", "Apps24", 1),
                new PlantillaCategoriaGiro("Alimento para perro", "#F59E0B", "Food24", 2),
                new PlantillaCategoriaGiro("Alimento para gato", "#EC4899", "Food24", 3),
                new PlantillaCategoriaGiro("Alimento para otras mascotas", "#10B981", "LeafOne24", 4),
                new PlantillaCategoriaGiro("Accesorios", "#8B5CF6", "Tag24", 5),
                new PlantillaCategoriaGiro("Higiene y cuidado", "#0EA5E9", "Sparkle24", 6)
            }
        ),
        new(
            Clave: "general",
            Nombre: "Comercio General / Otro Giro",
            Descripcion: "Catálogo estándar adaptable a cualquier tipo de comercio de mostrador",
            Icono: "BuildingRetail24",
            CategoriasIniciales: new[]
            {
                new PlantillaCategoriaGiro("General", "#2563EB", "Apps24", 1),
                new PlantillaCategoriaGiro("Alimentos y Bebidas", "#10B981", "Food24", 2),
                new PlantillaCategoriaGiro("Abarrotes", "#F59E0B", "BuildingShop24", 3),
                new PlantillaCategoriaGiro("Servicios", "#8B5CF6", "Wrench24", 4)
            }
        )
    };

    /// <summary>
    /// Mapa de claves anteriores hacia las claves actuales.
    /// </summary>
    private static readonly Dictionary<string, string> AliasLegado = new(StringComparer.OrdinalIgnoreCase)
    {
        ["paleteria"] = "paleteria_neveria",
        ["alimentos_cafeteria"] = "alimentos_preparados",
        ["carniceria_fruteria"] = "carniceria",
    };

    /// <summary>
    /// Resolves a key to a catalog entry in three steps: blank check, alias rewrite, then a
    /// case-insensitive search. Any miss ends in the "general" entry rather than null or an
    /// exception, as long as that entry stays in Lista. If it were removed or renamed, both
    /// fallbacks would throw InvalidOperationException from First.
    /// </summary>
    public static InfoGiroNegocio ObtenerPorClave(string clave)
    {
        // Null, empty and whitespace-only input all go straight to the fallback. The exact ordinal
        // match against "general" works here because that key is written in lowercase in Lista.
        if (string.IsNullOrWhiteSpace(clave))
            return Lista.First(g => g.Clave == "general");

        // Trimming happens before the alias lookup so that padded input such as "  paleteria "
        // still hits the alias table and the catalog. Inner spaces and accents are left untouched.
        var normalizada = clave.Trim();
        // The alias table is consulted once, and only keys found in it are rewritten. Its comparer
        // ignores case, so "PALETERIA" becomes "paleteria_neveria". Each alias target is a current
        // catalog key, so one pass is enough and no chain of aliases is followed. A key that is
        // already current is not in the table and passes through unchanged.
        if (AliasLegado.TryGetValue(normalizada, out var mapeada))
            normalizada = mapeada;

        // This is a linear scan with an ordinal, case-insensitive comparison, so "Ferreteria"
        // matches "ferreteria". Accented input such as "ferretería" does not match, because
        // ordinal comparison treats "í" and "i" as different characters, and that input ends up at
        // the fallback.
        var giro = Lista.FirstOrDefault(g =>
            string.Equals(g.Clave, normalizada, StringComparison.OrdinalIgnoreCase));

        // When the search finds nothing, the "general" entry is returned. For example, "farmacia"
        // is not an alias and not a catalog key, so it resolves to "Comercio General / Otro Giro".
        return giro ?? Lista.First(g => g.Clave == "general");
    }
}

/// <summary>
/// Describes one default tax for a country: a display name, a code, a percentage and a flag marking
/// the default choice. As a positional record it is immutable through its constructor properties
/// and compares by value, field by field.
/// </summary>
public record PlantillaImpuestoDefecto(
    string Nombre,
    string Codigo,
    decimal Porcentaje,
    bool EsPredeterminado
);

/// <summary>
/// Describes a country by its code, name, flag text, currency code and symbol, time zone name, the
/// name of its tax identifier and a sample identifier, plus its list of default taxes. Record
/// equality compares ImpuestosPorDefecto by list reference, not by contents. Two instances holding
/// equal but separate tax lists are therefore not equal.
/// </summary>
public record InfoPaisLATAM(
    string Codigo,
    string Nombre,
    string Bandera,
    string CodigoMoneda,
    string SimboloMoneda,
    string ZonaHoraria,
    string NombreIdFiscal,
    string EjemploIdFiscal,
    IReadOnlyList<PlantillaImpuestoDefecto> ImpuestosPorDefecto
)
{
    /// <summary>
    /// Recomputed on every read from Nombre and CodigoMoneda, with no backing field, so it adds
    /// nothing to equality. For example, a Nombre of "México" with a CodigoMoneda of "MXN" yields
    /// "México (MXN)".
    /// </summary>
    public string NombreCompleto => $"{Nombre} ({CodigoMoneda})";
}
