namespace GalneRen.Nucleo.Dominio.DTOs;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

/// <summary>
/// Modela de forma temporal una orden de venta abstraída en memoria (modo Rápido/Express).
/// Permite enviar pedidos a cocina o atender a pie de caja retomándolos más tarde.
/// </summary>
public class DtoVentaEnEspera : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// A new 32-hex-digit id without dashes is generated for each held order unless one is
    /// assigned.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    
    /// <summary>
    /// Número o color asignado visualmente al hacer Guardar (1, 2, 3, 4).
    /// </summary>
    public int Numero { get; set; }

    /// <summary>
    /// Referencia o nombre opcional para el tarjetón (ej. Mesa 4, Carlos, Llevar a coche blanco).
    /// </summary>
    public string Referencia { get; set; } = string.Empty;

    /// <summary>
    /// Nota interna opcional que sirve para recordar cualquier detalle adicional o específico del pedido
    /// (ej. "Sin helado", "Traer cambio a las $100", "Alergia a nueces").
    /// </summary>
    private string _nota = string.Empty;
    /// <summary>
    /// Only Nota raises PropertyChanged, and only when the value actually changes; other properties
    /// change without notifying bindings.
    /// </summary>
    public string Nota 
    { 
        get => _nota;
        set
        {
            if (_nota != value)
            {
                _nota = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Nota)));
            }
        }
    }

    /// <summary>
    /// Monto del descuento global aplicado a la orden antes de confirmar.
    /// </summary>
    public decimal DescuentoGlobal { get; set; }

    /// <summary>Fecha y hora exacta de retención del pedido.</summary>
    public DateTime FechaHora { get; set; } = DateTime.Now;

    /// <summary>Colección de productos añadidos temporalmente.</summary>
    public List<DtoItemTicket> Partidas { get; set; } = new();

    /// <summary>Suma de importes de todas las partidas.</summary>
    public decimal Subtotal => Partidas.Sum(p => p.Importe);

    /// <summary>Total acumulado del pedido.</summary>
    public decimal Total => Math.Max(0, Subtotal - DescuentoGlobal);

    /// <summary>Cantidad total de unidades/artículos sumando todas las partidas.</summary>
    public int TotalArticulos => (int)Partidas.Sum(p => p.Cantidad);

    /// <summary>Hora formateada (12h AM/PM) para mostrar en pantallas y tickets.</summary>
    public string HoraFormato => FechaHora.ToString("hh:mm tt");

    /// <summary>Total formateado con moneda local.</summary>
    public string TotalFormato => Total.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    /// <summary>Subtotal formateado con moneda local.</summary>
    public string SubtotalFormato => Subtotal.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    /// <summary>Resumen textual de productos principales de la orden.</summary>
    public string ResumenPrimerosProductos
    {
        // Shows the first two lines and counts the rest, e.g. five lines give "2x Taco, 1x Agua y
        // 3 más...".
        get
        {
            // An empty order returns a fixed text instead of an empty string.
            if (Partidas.Count == 0) return "Sin productos";
            return string.Join(", ", Partidas.Take(2).Select(p => $"{p.Cantidad:0.##}x {p.Nombre}")) +
                   (Partidas.Count > 2 ? $" y {Partidas.Count - 2} más..." : "");
        }
    }
}
