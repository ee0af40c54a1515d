namespace GalneRen.Interfaz.Controles
{
    /// <summary>
    /// Modelo de vista para la celda de un día en el calendario. Encapsula todo el estado
    /// visual de una fecha en una sola clase: número de día,
    /// visibilidad de los elementos decorativos (punto de "hoy", indicador de seleccionado),
    /// peso y color del texto.
    /// </summary>
    public sealed class DiaCalendarioItem
    {
        private static readonly System.Windows.Media.SolidColorBrush PincelAcento =
            new(System.Windows.Media.Color.FromRgb(255, 107, 0));
        private static readonly System.Windows.Media.SolidColorBrush PincelTextoNormal =
            new(System.Windows.Media.Color.FromRgb(9, 9, 11));
        private static readonly System.Windows.Media.SolidColorBrush PincelTextoMudo =
            new(System.Windows.Media.Color.FromRgb(113, 113, 122));

        /// <summary>
        /// Frozen brushes cannot change and can be used from any thread, so one static instance can
        /// be shared by every cell.
        /// </summary>
        static DiaCalendarioItem()
        {
            PincelAcento.Freeze();
            PincelTextoNormal.Freeze();
            PincelTextoMudo.Freeze();
        }

        /// <summary>Fecha real representada por la celda.</summary>
        public DateTime Fecha { get; init; }

        /// <summary>Número del día (sin el resto de la fecha).</summary>
        public int NumeroDia => Fecha.Day;

        /// <summary>Indica si la fecha pertenece al mes actualmente visible en el calendario.</summary>
        public bool EsMesActual { get; init; }

        /// <summary>Indica si la fecha corresponde al día de hoy.</summary>
        public bool EsHoy { get; init; }

        /// <summary>Indica si es la fecha actualmente seleccionada por el usuario.</summary>
        public bool EsSeleccionado { get; init; }

        /// <summary>Indica si la celda está habilitada para selección.</summary>
        public bool EstaHabilitado { get; init; } = true;

        /// <summary>Visibilidad del indicador de "hoy" cuando la fecha es hoy y no está seleccionada.</summary>
        public System.Windows.Visibility VisibilidadHoy =>
            EsHoy && !EsSeleccionado ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        /// <summary>Visibilidad del indicador de fecha seleccionada.</summary>
        public System.Windows.Visibility VisibilidadSeleccionado =>
            EsSeleccionado ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        /// <summary>Visibilidad del punto indicador de "hoy".</summary>
        public System.Windows.Visibility VisibilidadPuntoHoy =>
            EsHoy ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        /// <summary>Opacidad de la celda: los días que no pertenecen al mes actual se atenúan al 38 %.</summary>
        public double Opacidad => EsMesActual ? 1.0 : 0.38;

        /// <summary>Peso del número de día: negrita para "hoy" o la fecha seleccionada; semi-negrita para el resto.</summary>
        public System.Windows.FontWeight PesoFuente =>
            EsHoy || EsSeleccionado ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.SemiBold;

        /// <summary>Pincel del número de día según el estado (blanco sobre seleccionado, acento sobre "hoy", etc.).</summary>
        public System.Windows.Media.Brush PincelTexto
        {
            // Order matters: selected wins over today, and today wins over month dimming. A
            // selected day outside the month is still white, and today in another month is still
            // the accent colour.
            get
            {
                if (EsSeleccionado) return System.Windows.Media.Brushes.White;
                if (EsHoy) return PincelAcento;
                return EsMesActual ? PincelTextoNormal : PincelTextoMudo;
            }
        }

        /// <summary>Pincel del punto indicador de "hoy" (blanco si la celda está seleccionada, acento en caso contrario).</summary>
        public System.Windows.Media.Brush PincelPuntoHoy =>
            EsSeleccionado ? System.Windows.Media.Brushes.White : PincelAcento;
    }
}
