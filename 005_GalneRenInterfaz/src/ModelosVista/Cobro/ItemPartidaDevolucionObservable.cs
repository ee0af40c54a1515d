using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Interfaz.ModelosVista.Cobro
{
    /// <summary>
    /// Envoltura observable sobre <see cref="DtoPartidaTicketDevolucion"/> para el binding
    /// en la interfaz del diálogo de devolución de venta.
    ///
    /// Cuando el cajero cambia <see cref="CantidadADevolver"/>, el item notifica al padre
    /// a través del delegado recibido en el constructor para recalcular los
    /// totales del diálogo en tiempo real.
    /// </summary>
    public partial class ItemPartidaDevolucionObservable : ObservableObject
    {
        private readonly Action _notificarCambioTotales;

        public ItemPartidaDevolucionObservable(DtoPartidaTicketDevolucion dto, Action notificarCambioTotales)
        {
            // The delegate is stored first because every later quantity change calls it.
            _notificarCambioTotales = notificarCambioTotales;

            DetalleTicketId = dto.DetalleTicketId;
            ProductoId = dto.ProductoId;
            ProductoNombre = dto.ProductoNombre;
            Sku = dto.Sku;
            CodigoBarras = dto.CodigoBarras;
            // A blank or whitespace unit is shown as an empty string.
            UnidadMedida = !string.IsNullOrWhiteSpace(dto.UnidadMedida) ? dto.UnidadMedida : string.Empty;
            CantidadComprada = dto.CantidadComprada;
            CantidadPreviamenteDevuelta = dto.CantidadPreviamenteDevuelta;
            CantidadDisponible = dto.CantidadDisponible;
            PrecioUnitarioCentavos = dto.PrecioUnitarioCentavos;
            PrecioUnitarioDecimal = dto.PrecioUnitarioDecimal;
            // Fields are set directly so no change handlers or notifications fire while the line
            // is being built.
            _cantidadADevolver = 0m;
            _estaSeleccionado = false;
        }

        // ── Propiedades de datos (inmutables tras la construcción) ───────────────────────

        public string DetalleTicketId { get; }
        public string ProductoId { get; }
        public string ProductoNombre { get; }
        public string Sku { get; }
        public string CodigoBarras { get; }
        public string UnidadMedida { get; }

        public decimal CantidadComprada { get; }

        /// <summary>
        /// Cantidad ya acreditada por devoluciones previas (históricas).
        /// Permite al cajero comprender qué artículos son devolubles parcialmente.
        /// </summary>
        public decimal CantidadPreviamenteDevuelta { get; }

        public decimal CantidadDisponible { get; }

        /// <summary>Precio unitario en centavos.</summary>
        public int PrecioUnitarioCentavos { get; }

        /// <summary>Precio unitario en decimal para presentación y cálculos.</summary>
        public decimal PrecioUnitarioDecimal { get; }

        /// <summary>Precio unitario formateado para mostrar en la grilla.</summary>
        public string PrecioUnitarioFormato => ManejadorMonedaGalneRen.AFormatoMoneda(PrecioUnitarioDecimal);

        /// <summary>Cantidad disponible para devolver, formateada.</summary>
        public string CantidadDisponibleFormato => CantidadDisponible.ToString("0.###");

        /// <summary>Cantidad original comprada, formateada.</summary>
        public string CantidadCompradaFormato => CantidadComprada.ToString("0.###");

        /// <summary>Cantidad ya devuelta previamente, formateada.</summary>
        public string CantidadPreviaFormato => CantidadPreviamenteDevuelta.ToString("0.###");

        /// <summary>
        /// Subtotal de la devolución para esta partida = CantidadADevolver × PrecioUnitario.
        /// Cambia dinámicamente cuando el operador modifica <see cref="CantidadADevolver"/>.
        /// </summary>
        public decimal SubtotalADevolverDecimal => CantidadADevolver * PrecioUnitarioDecimal;

        /// <summary>Subtotal de la devolución formateado para la UI.</summary>
        public string SubtotalADevolverFormato => ManejadorMonedaGalneRen.AFormatoMoneda(SubtotalADevolverDecimal);

        /// <summary>
        /// These are raised by the quantity change handler. The steppers bind to them for enabling.
        /// </summary>
        public bool PuedeAumentar => CantidadADevolver < CantidadDisponible;
        public bool PuedeDisminuir => CantidadADevolver > 0m;

        // ── Propiedades mutables (two-way binding desde el panel de selección) ───────────

        /// <summary>Cantidad a devolver. Se valida contra el rango 0..CantidadDisponible.</summary>
        [ObservableProperty]
        private decimal _cantidadADevolver;

        /// <summary>
        /// Indica si la partida tiene cantidad > 0 seleccionada para devolver.
        /// Se actualiza automáticamente cuando <see cref="CantidadADevolver"/> cambia.
        /// </summary>
        [ObservableProperty]
        private bool _estaSeleccionado;

        /// <summary>
        /// Out-of-range values are clamped by assigning the property again, which re-enters this
        /// handler with the clamped value. The early return keeps notifications and the totals
        /// callback to one run, from that nested call.
        /// </summary>
        partial void OnCantidadADevolverChanged(decimal value)
        {
            if (value > CantidadDisponible)
            {
                CantidadADevolver = CantidadDisponible;
                return;
            }

            if (value < 0m)
            {
                CantidadADevolver = 0m;
                return;
            }

            // The backing field is written directly so OnEstaSeleccionadoChanged does not fire and
            // assign the quantity back in a loop. The change is then raised by hand.
            _estaSeleccionado = CantidadADevolver > 0m;
            OnPropertyChanged(nameof(EstaSeleccionado));
            OnPropertyChanged(nameof(SubtotalADevolverDecimal));
            OnPropertyChanged(nameof(SubtotalADevolverFormato));
            OnPropertyChanged(nameof(PuedeAumentar));
            OnPropertyChanged(nameof(PuedeDisminuir));
            // This runs on every accepted change, with no null check, so the delegate must be set.
            _notificarCambioTotales();
        }

        partial void OnEstaSeleccionadoChanged(bool value)
        {
            // Checking the box on an empty line picks one unit, or the whole remainder when less
            // than one is left. For example, with 0.4 available the quantity becomes 0.4.
            if (value && CantidadADevolver == 0m && CantidadDisponible > 0m)
            {
                CantidadADevolver = 1m <= CantidadDisponible ? 1m : CantidadDisponible;
                return;
            }

            // Unchecking clears the quantity. The change handler then sets the flag back to false
            // and refreshes the totals.
            if (!value && CantidadADevolver > 0m)
            {
                CantidadADevolver = 0m;
            }
        }

        // ── Comandos del item ─────────────────────────────────────────────────────────────

        [RelayCommand]
        public void Incrementar()
        {
            // Steps by one unit but never past the limit. With 2.5 available and 2 chosen, the
            // result is 2.5, not 3.
            if (CantidadADevolver < CantidadDisponible)
            {
                CantidadADevolver = Math.Min(CantidadDisponible, CantidadADevolver + 1m);
            }
        }

        [RelayCommand]
        public void Decrementar()
        {
            // Steps down by one unit without going below zero. 0.5 becomes 0.
            if (CantidadADevolver > 0m)
            {
                CantidadADevolver = Math.Max(0m, CantidadADevolver - 1m);
            }
        }

        [RelayCommand]
        public void DevolverTodo()
        {
            // Passes through the change handler like any other edit, so the flags and totals are
            // refreshed.
            CantidadADevolver = CantidadDisponible;
        }
    }
}
