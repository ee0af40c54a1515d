/*
 * Holds one checkout screen layout preference set: card style, ticket side, width and density,
 * catalog columns, visibility toggles, search mode, image fit and banner rotation timing. The
 * initializers default to a visual image card style showing the complete catalog. Enum properties
 * with no initializer take each enum's zero value. Clonar copies the set so that callers can
 * change the copy without touching the source.
 */
using GalneRen.Nucleo.Dominio.Enums;

namespace GalneRen.Nucleo.Dominio.DTOs.DisenoCobro;

public class DtoPreferenciaDisenoCobro
{
    public string ClavePlantilla { get; set; } = "catalogo_visual";
    public EstiloTarjeta EstiloTarjeta { get; set; } = EstiloTarjeta.VisualImagen;
    public ModoContenidoLateral ModoContenidoLateral { get; set; }
    public LadoTicketCobro LadoTicket { get; set; }
    public OrigenPanelCobro OrigenPanel { get; set; } = OrigenPanelCobro.CatalogoCompleto;
    public int TopeAccesosRapidos { get; set; } = 10;
    public int ColumnasCatalogo { get; set; }
    public TamanoTarjeta TamanoTarjeta { get; set; } = TamanoTarjeta.Normal;
    public bool MostrarBarraCategorias { get; set; } = true;
    public bool MostrarImagen { get; set; } = true;
    public bool MostrarExistencias { get; set; } = true;
    public bool SonidoAlEscanear { get; set; } = true;
    public bool OcultarPrecios { get; set; }
    public ModoBusquedaCobro ModoBusqueda { get; set; }
    public AnchoTicketCobro AnchoTicket { get; set; } = AnchoTicketCobro.Normal;
    public DensidadTicketCobro DensidadTicket { get; set; } = DensidadTicketCobro.Normal;
    public AjusteImagenCobro AjusteImagen { get; set; }
    public int SegundosRotacionPublicidad { get; set; } = 10;

    /// <summary>
    /// Copies each property one by one. Every property is a value type or an immutable string, so
    /// changes to the copy never reach the original. A property added to the class must also be
    /// added here, or clones will silently reset it to its default.
    /// </summary>
    public DtoPreferenciaDisenoCobro Clonar()
    {
        return new DtoPreferenciaDisenoCobro
        {
            ClavePlantilla = ClavePlantilla,
            EstiloTarjeta = EstiloTarjeta,
            ModoContenidoLateral = ModoContenidoLateral,
            LadoTicket = LadoTicket,
            OrigenPanel = OrigenPanel,
            TopeAccesosRapidos = TopeAccesosRapidos,
            ColumnasCatalogo = ColumnasCatalogo,
            TamanoTarjeta = TamanoTarjeta,
            MostrarBarraCategorias = MostrarBarraCategorias,
            MostrarImagen = MostrarImagen,
            MostrarExistencias = MostrarExistencias,
            SonidoAlEscanear = SonidoAlEscanear,
            OcultarPrecios = OcultarPrecios,
            ModoBusqueda = ModoBusqueda,
            AnchoTicket = AnchoTicket,
            DensidadTicket = DensidadTicket,
            AjusteImagen = AjusteImagen,
            SegundosRotacionPublicidad = SegundosRotacionPublicidad
        };
    }
}
