/*
 * Describes one promotion guide entry. It holds the titles, subtitle and icon for a selectable
 * tab, and the typed rule values for that promotion kind. It also keeps the recommended settings
 * as text, several explanatory texts and a suggested name and description.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalneRen.Nucleo.Dominio.Enumeraciones; using Wpf.Ui.Controls;

namespace GalneRen.Interfaz.ModelosVista.Promociones;
public partial class ItemGuiaPromocion : ObservableObject
{
    /// <summary>
    /// The generated EstaSeleccionada raises PropertyChanged only when its value differs from the
    /// current one.
    /// </summary>
    [ObservableProperty] private bool _estaSeleccionada;

    public string MetodoId { get; set; } = string.Empty;
    public string TituloPestana { get; set; } = string.Empty;
    public string TituloCompleto { get; set; } = string.Empty;
    public string Subtitulo { get; set; } = string.Empty;
    /// <summary>
    /// The default icon is cast from a raw numeric SymbolRegular value rather than named as an enum
    /// member.
    /// </summary>
    public SymbolRegular Icono { get; set; } = (SymbolRegular)63357;

    public string EscenarioAbarrote { get; set; } = string.Empty;
    public string DialogoCliente { get; set; } = string.Empty;
    public AlcancePromocion AlcanceValor { get; set; }
    public TipoPromocion TipoValor { get; set; }
    public decimal CantidadDisparador { get; set; }
    /// <summary>
    /// Only the trigger quantity is required; the benefit quantity and discount value are nullable,
    /// so an entry can leave them unset.
    /// </summary>
    public decimal? CantidadBeneficio { get; set; }
    public decimal? ValorDescuento { get; set; }
    public int LimiteTicket { get; set; }

    /// <summary>
    /// These hold the recommended scope, rule type and parameters as display text, kept apart from
    /// the typed values above.
    /// </summary>
    public string AlcanceRecomendado { get; set; } = string.Empty;
    public string TipoReglaRecomendado { get; set; } = string.Empty;
    public string ParametrosConfiguracion { get; set; } = string.Empty;

    public string ExplicacionPasoAPaso { get; set; } = string.Empty;
    public string QuePasaEnCaja { get; set; } = string.Empty;
    public string EjemploTicketVisual { get; set; } = string.Empty;
    public string AnalisisFinanciero { get; set; } = string.Empty;
    public string TipProteccionNegocio { get; set; } = string.Empty;

    public string NombreSugerido { get; set; } = string.Empty;
    public string DescripcionSugerida { get; set; } = string.Empty;
}
