/*
 * Keeps four fixed design templates for the customer checkout screen in memory and serves them to
 * callers through the ICatalogoPlantillasDisenoCobro contract. Each template pairs display data
 * (name, short description, icon, position) with a complete DtoPreferenciaDisenoCobro that can be
 * applied as the checkout design preference. Callers can get the list sorted by Orden, look up one
 * template by key without regard to case, or get the template marked as default. Nothing changes
 * the list after construction.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs.DisenoCobro;
using GalneRen.Nucleo.Dominio.Enums;

namespace GalneRen.Nucleo.Servicios;

/// <summary>
/// Catálogo en memoria de las plantillas de diseño del cobro del cliente. Son cuatro perfiles fijos; cada uno
/// trae los valores de la preferencia de diseño de cobro que aplica.
/// </summary>
public class CatalogoPlantillasDisenoCobro : ICatalogoPlantillasDisenoCobro
{
    /// <summary>
    /// Built once per instance and never modified, so every lookup below reads the same four
    /// entries. Exactly one entry, "Visual con imagen", has EsPredeterminada set to true, and
    /// ObtenerPredeterminada relies on that. Properties left out of an initializer, such as
    /// AjusteImagen in three entries or SegundosRotacionPublicidad in three, keep the value the DTO
    /// gives them by default.
    /// </summary>
    private readonly List<DefinicionPlantillaDisenoCobro> _plantillas =
    [
        new ()
        {
            // The same wc.ym call also fills ClavePlantilla inside Valores, so a preference taken
            // from a template carries the key that ObtenerPorClave matches. The other three
            // entries follow the same pattern with their own calls.
            Clave = wc.ym.bZ(),
            NombreVisible = "Accesos rápidos",
            DescripcionCorta = "Los productos que más vende, a la mano con teclado.",
            Icono = "⚡",
            Orden = 1,
            EsPredeterminada = false,
            Valores = new DtoPreferenciaDisenoCobro
            {
                ClavePlantilla = wc.ym.bZ(),
                EstiloTarjeta = EstiloTarjeta.TextoCompacto,
                ModoContenidoLateral = ModoContenidoLateral.CatalogoProductos,
                LadoTicket = LadoTicketCobro.Derecha,
                OrigenPanel = OrigenPanelCobro.AccesosRapidos,
                TopeAccesosRapidos = 10,
                ColumnasCatalogo = 0,
                TamanoTarjeta = TamanoTarjeta.Normal,
                MostrarBarraCategorias = false,
                MostrarImagen = false,
                MostrarExistencias = true,
                SonidoAlEscanear = true,
                OcultarPrecios = false,
                ModoBusqueda = ModoBusquedaCobro.Independiente,
                AnchoTicket = AnchoTicketCobro.Normal,
                DensidadTicket = DensidadTicketCobro.Normal
            }
        },
        new ()
        {
            Clave = wc.ym.CB(),
            NombreVisible = "Visual con imagen",
            DescripcionCorta = "Tarjetas con foto, en lista rápida o con categorías y precio.",
            Icono = "🖼️",
            Orden = 2,
            EsPredeterminada = true,
            Valores = new DtoPreferenciaDisenoCobro
            {
                ClavePlantilla = wc.ym.CB(),
                EstiloTarjeta = EstiloTarjeta.VisualImagen,
                ModoContenidoLateral = ModoContenidoLateral.CatalogoProductos,
                LadoTicket = LadoTicketCobro.Derecha,
                OrigenPanel = OrigenPanelCobro.CatalogoCompleto,
                TopeAccesosRapidos = 0,
                ColumnasCatalogo = 0,
                TamanoTarjeta = TamanoTarjeta.Normal,
                MostrarBarraCategorias = true,
                MostrarImagen = true,
                MostrarExistencias = true,
                SonidoAlEscanear = true,
                OcultarPrecios = false,
                ModoBusqueda = ModoBusquedaCobro.Independiente,
                AnchoTicket = AnchoTicketCobro.Normal,
                DensidadTicket = DensidadTicketCobro.Normal,
                AjusteImagen = AjusteImagenCobro.ContenerCompleta
            }
        },
        new ()
        {
            Clave = wc.ym.CD(),
            NombreVisible = "Menú grande",
            DescripcionCorta = "Tarjetas grandes a ancho completo para no equivocarse en la captura.",
            Icono = "🍽️",
            Orden = 3,
            EsPredeterminada = false,
            Valores = new DtoPreferenciaDisenoCobro
            {
                ClavePlantilla = wc.ym.CD(),
                EstiloTarjeta = EstiloTarjeta.MenuGrande,
                ModoContenidoLateral = ModoContenidoLateral.CatalogoProductos,
                LadoTicket = LadoTicketCobro.Derecha,
                OrigenPanel = OrigenPanelCobro.CatalogoCompleto,
                TopeAccesosRapidos = 20,
                ColumnasCatalogo = 3,
                TamanoTarjeta = TamanoTarjeta.Grande,
                MostrarBarraCategorias = true,
                MostrarImagen = true,
                MostrarExistencias = true,
                SonidoAlEscanear = true,
                OcultarPrecios = false,
                ModoBusqueda = ModoBusquedaCobro.FiltrarCatalogo,
                AnchoTicket = AnchoTicketCobro.Compacto,
                DensidadTicket = DensidadTicketCobro.Normal
            }
        },
        new ()
        {
            Clave = wc.ym.CF(),
            NombreVisible = "Publicidad lateral",
            DescripcionCorta = "Productos, publicidad o promociones rotando del lado contrario al ticket.",
            Icono = "📢",
            Orden = 4,
            EsPredeterminada = false,
            Valores = new DtoPreferenciaDisenoCobro
            {
                ClavePlantilla = wc.ym.CF(),
                EstiloTarjeta = EstiloTarjeta.TextoCompacto,
                ModoContenidoLateral = ModoContenidoLateral.PublicidadPromociones,
                LadoTicket = LadoTicketCobro.Izquierda,
                OrigenPanel = OrigenPanelCobro.AccesosRapidos,
                TopeAccesosRapidos = 0,
                ColumnasCatalogo = 0,
                TamanoTarjeta = TamanoTarjeta.Normal,
                MostrarBarraCategorias = false,
                MostrarImagen = false,
                MostrarExistencias = true,
                SonidoAlEscanear = true,
                OcultarPrecios = false,
                ModoBusqueda = ModoBusquedaCobro.Independiente,
                AnchoTicket = AnchoTicketCobro.Amplio,
                DensidadTicket = DensidadTicketCobro.Normal,
                SegundosRotacionPublicidad = 10
            }
        }
    ];

    /// <summary>
    /// Sorts by Orden on every call and returns a new list, so a caller that reorders or clears the
    /// result does not affect _plantillas. Orden currently runs 1 to 4 in declaration order, so the
    /// output matches the list as written. OrderBy is stable, so entries with equal Orden would
    /// keep their declaration order.
    /// </summary>
    public IReadOnlyList<DefinicionPlantillaDisenoCobro> ObtenerPlantillas()
        => _plantillas.OrderBy(p => p.Orden).ToList();

    /// <summary>
    /// Uses an ordinal comparison that ignores case, so a key in different casing still finds its
    /// template. A null key or a key that matches no template returns null, so callers must check
    /// for null. If two keys differed only in case, the earlier entry in the list would win.
    /// </summary>
    public DefinicionPlantillaDisenoCobro? ObtenerPorClave(string clave)
        => _plantillas.FirstOrDefault(p => string.Equals(p.Clave, clave, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// First throws InvalidOperationException when no entry is marked as default. With the current
    /// data it returns "Visual con imagen". If several entries were marked, the earliest in
    /// declaration order would be returned, not the one with the lowest Orden.
    /// </summary>
    public DefinicionPlantillaDisenoCobro ObtenerPredeterminada()
        => _plantillas.First(p => p.EsPredeterminada);
}
