using System;

namespace GalneRen.Nucleo.Dominio.DTOs
{
    /// <summary>
    /// DTO para el reporte de Ventas por Categoría
    /// </summary>
    public record DtoVentaPorCategoria
    {
        public string CategoriaId { get; init; } = string.Empty;
        /// <summary>
        /// Rows with no category show this label, while the id stays empty.
        /// </summary>
        public string CategoriaNombre { get; init; } = "Sin Categoría";
        public decimal TotalVendido { get; init; }
        public decimal CantidadArticulos { get; init; }
        /// <summary>
        /// Unlike the init-only totals, this stays settable so the share can be filled in after all
        /// rows are built and the grand total is known.
        /// </summary>
        public decimal PorcentajeParticipacion { get; set; }

        // Propiedades visuales
        public string TotalVendidoFormato => TotalVendido.ToString("C2");
        /// <summary>
        /// F1 appends a literal percent sign and does not multiply, so the value must already be 0
        /// to 100; 12.345 shows as "12.3%".
        /// </summary>
        public string PorcentajeFormato => $"{PorcentajeParticipacion:F1}%";
    }

    /// <summary>
    /// DTO para el reporte de Ventas por Hora
    /// </summary>
    public record DtoVentaPorHora
    {
        /// <summary>
        /// Values outside 0 to 23 still format, so 7 gives "07:00" but 24 gives "24:00".
        /// </summary>
        public int Hora { get; init; } // 0 a 23
        public string HoraEtiqueta => $"{Hora:D2}:00"; // Formato "00:00", "01:00", etc.
        public decimal TotalVendido { get; init; }
        public int NumeroTickets { get; init; }

        // Propiedades visuales
        public string TotalVendidoFormato => TotalVendido.ToString("C2");
    }

    /// <summary>
    /// DTO para el reporte detallado de Ventas por Lista de Precios
    /// </summary>
    public record DtoVentaPorListaPrecio
    {
        public string ListaPrecioId { get; init; } = string.Empty;
        public string ListaPrecioNombre { get; init; } = "Tarifa General";
        public int NumeroTickets { get; init; }
        public decimal TotalVendido { get; init; }
        public decimal TotalArticulosVendidos { get; init; }

        // Ticket Promedio (evitando división por cero)
        public decimal TicketPromedio => NumeroTickets > 0
            ? Math.Round(TotalVendido / NumeroTickets, 2)
            : 0m;

        /// <summary>
        /// Settable so it can be filled in after the grand total across lists is known.
        /// </summary>
        public decimal PorcentajeParticipacion { get; set; }

        // Propiedades visuales
        public string TotalVendidoFormato => TotalVendido.ToString("C2");
        /// <summary>
        /// Rounded to two decimals before formatting, so the shown value matches the stored
        /// average.
        /// </summary>
        public string TicketPromedioFormato => TicketPromedio.ToString("C2");
        public string TotalArticulosFormato => $"{TotalArticulosVendidos:N2}";
        public string PorcentajeFormato => $"{PorcentajeParticipacion:F1}%";
    }

    /// <summary>
    /// DTO para el reporte de Ventas por Tipo de Precio
    /// </summary>
    public record DtoVentaPorTipoPrecio
    {
        public string TipoPrecio { get; init; } = "general";
        /// <summary>
        /// Unknown price types fall through and display their raw code, so adding a type only needs
        /// a new arm here to get a friendly label.
        /// </summary>
        public string TipoPrecioTexto => TipoPrecio switch
        {
            "general" => "Precio General / Base",
            "lista" => "Lista de Precios Asignada",
            "mayoreo" => "Mayoreo por Volumen",
            "oferta" => "Oferta Especial",
            "promocion" => "Promoción Comercial",
            "personalizado" => "Precio Manual / Ajustado",
            _ => TipoPrecio
        };
        public int NumeroOperaciones { get; init; }
        public decimal CantidadArticulos { get; init; }
        public decimal TotalVendido { get; init; }

        // Precio Promedio (evitando división por cero)
        public decimal PrecioPromedio => CantidadArticulos > 0
            ? Math.Round(TotalVendido / CantidadArticulos, 2)
            : 0m;

        public decimal PorcentajeParticipacion { get; set; }

        // Propiedades visuales
        public string CantidadFormato => $"{CantidadArticulos:N2}";
        public string TotalVendidoFormato => TotalVendido.ToString("C2");
        public string PrecioPromedioFormato => PrecioPromedio.ToString("C2");
        public string PorcentajeFormato => $"{PorcentajeParticipacion:F1}%";
    }
}
