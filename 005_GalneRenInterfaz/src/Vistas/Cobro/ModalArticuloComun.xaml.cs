/*
 * Collects a description, quantity and price for an item that is not in the catalogue. It checks
 * them in that order, stores a DtoItemTicket in ItemCreado and closes with DialogResult true.
 * Enter in the description or quantity box moves focus to the price box. Enter in the price box or
 * the add button runs the check. Escape or cancel closes with DialogResult false and leaves
 * ItemCreado null.
 */
using System;
using System.Windows;
using System.Windows.Input;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Interfaz.Controles;

namespace GalneRen.Interfaz.Vistas.Cobro;

public partial class ModalArticuloComun : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>Ítem del ticket que se agregó desde el modal. null si se canceló.</summary>
    public DtoItemTicket? ItemCreado { get; private set; }

    public ModalArticuloComun()
    {
        InitializeComponent();
        // Focus is set on Loaded, so the description box gets the caret once the window is shown.
        Loaded += ModalArticuloComun_Loaded;
    }

    private void ModalArticuloComun_Loaded(object sender, RoutedEventArgs e)
    {
        TxtDescripcion.Focus();
    }

    // ─── Eventos de Teclado y Acciones ────────────────────────────────────

    private void Ventana_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            DialogResult = false;
            Close();
        }
    }

    private void TxtDescripcion_KeyDownInterno(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            this.TxtPrecio.Focus();
        }
    }

    /// <summary>
    /// Enter in quantity skips straight to price, the same as Enter in description, so the quantity
    /// can be left as typed.
    /// </summary>
    private void TxtCantidad_KeyDownInterno(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            this.TxtPrecio.Focus();
        }
    }

    private void TxtPrecio_KeyDownInterno(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            ProcesarAgregar();
        }
    }

    private void BtnAgregar_Click(object sender, RoutedEventArgs e) => ProcesarAgregar();

    private void BtnCancelar_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    // ─── Procesamiento ────────────────────────────────────────────────────

    private void ProcesarAgregar()
    {
        // A blank or space-only description stops processing before the numbers are read, and
        // focus returns to the description box.
        string descripcion = TxtDescripcion.Texto.Trim();
        if (string.IsNullOrWhiteSpace(descripcion))
        {
            MostrarError("Por favor ingrese la descripción del artículo.");
            TxtDescripcion.Focus();
            return;
        }

        // The comma becomes a dot so the invariant parse accepts either separator: "1,5" becomes
        // "1.5", which is 1.5. Zero, negative or unparsable quantities are rejected.
        string cantidadTexto = TxtCantidad.Texto.Trim().Replace(',', '.');
        if (!decimal.TryParse(cantidadTexto, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal cantidad) || cantidad <= 0)
        {
            MostrarError("La cantidad debe ser un número válido mayor a 0.");
            TxtCantidad.Focus();
            return;
        }

        // A "$" is stripped and the comma is normalised: "$12,50" becomes "12.50". If the
        // invariant parse fails, the current culture is tried. Because && binds tighter than ||,
        // the error shows when both parses fail or when the parsed price is zero or less.
        string precioTexto = TxtPrecio.Texto.Trim().Replace("$", "").Trim().Replace(',', '.');
        if (!decimal.TryParse(precioTexto, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal precio) &&
            !decimal.TryParse(precioTexto, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out precio) ||
            precio <= 0)
        {
            MostrarError("El precio debe ser un número válido mayor a $0.00.");
            TxtPrecio.Focus();
            return;
        }

        // Crear y retornar el Item del Ticket (EsComun = true)
        ItemCreado = new DtoItemTicket
        {
            ProductoId = "prod_comun",
            Nombre = descripcion,
            CodigoBarras = "0",
            Cantidad = cantidad,
            PrecioUnitario = precio,
            EsComun = true,
            EsServicio = true,
            Unidad = "pza",
            StockDisponible = -1
        };

        // Assigning DialogResult tells the caller of ShowDialog that the item was accepted.
        // ItemCreado is already set at this point.
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Each failed check overwrites the same text block, so only the latest message is visible.
    /// </summary>
    private void MostrarError(string mensaje)
    {
        TxtError.Text = mensaje;
        TxtError.Visibility = Visibility.Visible;
    }
}
