/*
 * Holds one loaned-container voucher row for display: identifiers, guarantee and container totals,
 * UTC loan and due dates rendered as local-time text, and state fields. Setting Estado raises
 * change notifications for PuedeCanjear and PuedeGenerarVenta, which both compare it with the
 * Pendiente description. Changing TienePermisoGenerarVenta raises no notification for
 * PuedeGenerarVenta.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Interfaz.ModelosVista.Cobro;

public partial class ItemValeGrid : ObservableObject
{
    public string PrestamoId { get; set; } = string.Empty;
    public string FolioVale { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PuedeCanjear))]
    [NotifyPropertyChangedFor(nameof(PuedeGenerarVenta))]
    private string _estado = string.Empty;

    public decimal TotalGarantia { get; set; }
    /// <summary>
    /// "C2" uses the current culture's currency symbol with two decimals.
    /// </summary>
    public string TotalGarantiaFormato => TotalGarantia.ToString("C2");
    public decimal TotalEnvases { get; set; }
    /// <summary>
    /// Shows up to three decimals without trailing zeros: 2.500 gives "2.5", and 3 gives "3".
    /// </summary>
    public string TotalEnvasesFormato => $"{TotalEnvases:0.###}";
    public DateTime FechaPrestamoUtc { get; set; }
    public DateTime FechaLimiteUtc { get; set; }

    public string FechaPrestamoFormato =>
        ManejadorFechasGalneRen.AFechaLocal(FechaPrestamoUtc).ToString("dd/MM/yyyy HH:mm");
    public string FechaLimiteFormato =>
        ManejadorFechasGalneRen.AFechaLocal(FechaLimiteUtc).ToString("dd/MM/yyyy");

    [ObservableProperty]
    private EstadoPrestamoEnvase _estadoOperativo;
    public bool EstaVencido { get; set; }

    [ObservableProperty]
    private string _estadoTexto = string.Empty;

    [ObservableProperty]
    private string _estadoBadgeVariante = string.Empty;

    public string? TicketVentaId { get; set; }
    public string? FolioTicketVenta { get; set; }
    /// <summary>
    /// Uses TicketVentaId when the folio is null, empty or whitespace, and a dash when that is null
    /// too.
    /// </summary>
    public string FolioTicketVentaFormato =>
        string.IsNullOrWhiteSpace(FolioTicketVenta) ? TicketVentaId ?? "—" : FolioTicketVenta;

    /// <summary>
    /// Redeemable only while Estado equals the description text of EstadoPrestamoEnvase.Pendiente; the
    /// match is an exact, case-sensitive string comparison, so any other text, including empty,
    /// reads as not redeemable.
    /// </summary>
    public bool PuedeCanjear =>
        Estado == EnumExtensiones.ObtenerDescripcion(EstadoPrestamoEnvase.Pendiente);

    /// <summary>
    /// Applies the same Pendiente text match as PuedeCanjear and also requires the permission flag.
    /// </summary>
    public bool PuedeGenerarVenta =>
        Estado == EnumExtensiones.ObtenerDescripcion(EstadoPrestamoEnvase.Pendiente)
        && TienePermisoGenerarVenta;

    public bool TienePermisoGenerarVenta { get; set; } = true;
}
