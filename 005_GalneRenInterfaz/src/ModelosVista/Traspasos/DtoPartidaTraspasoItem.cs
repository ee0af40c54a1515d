/*
 * Represents one product line of a stock transfer for data binding, with editable quantity and
 * notes and a display text that combines packages and units.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalneRen.Interfaz.ModelosVista.Traspasos
{
    public partial class DtoPartidaTraspasoItem : ObservableObject
    {
        /// <summary>
        /// The toolkit generates a public Cantidad property with change notification from this
        /// field; new lines start at 1.
        /// </summary>
        [ObservableProperty]
        private decimal _cantidad = 1;

        [ObservableProperty]
        private string? _notas;

        public string ProductoId { get; set; } = string.Empty;
        public string ProductoNombre { get; set; } = string.Empty;
        public string CodigoBarras { get; set; } = string.Empty;
        public string Sku { get; set; } = string.Empty;
        public string UnidadMedida { get; set; } = string.Empty;
        public decimal CantidadPorEmpaque { get; set; } = 1.0m;
        public decimal StockDisponible { get; set; }
        public bool EsPorEmpaque { get; set; }
        public string? NombreEmpaque { get; set; }
        public decimal CantidadEmpaques { get; set; }

        /// <summary>
        /// For example, 3 packages with no NombreEmpaque and Cantidad 36 "pz" give "3 Empaques
        /// (36.00 pz)"; otherwise the text is "36.00 pz".
        /// </summary>
        public string PresentacionTexto => EsPorEmpaque && CantidadEmpaques > 0
            ? $"{CantidadEmpaques:N0} {(string.IsNullOrWhiteSpace(NombreEmpaque) ? "Empaques" : NombreEmpaque)} ({Cantidad:N2} {UnidadMedida})"
            : $"{Cantidad:N2} {UnidadMedida}";
    }
}
