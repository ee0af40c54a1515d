/*
 * Shows product variants as a numbered list and returns the one the user picks, for the caller to
 * read from ProductoSeleccionado. Each way of choosing (digit hotkey, Enter, double-click or the
 * accept button) goes through ConfirmarSeleccion, which stores the product and sets DialogResult
 * to true. Escape and the cancel button set DialogResult to false and leave ProductoSeleccionado
 * null.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using GalneRen.Nucleo.Dominio.DTOs;
using Wpf.Ui.Controls;

namespace GalneRen.Interfaz.Vistas.Cobro
{
    public partial class ModalSeleccionVariante : FluentWindow
    {
        // Producto elegido por el usuario
        public DtoProductoCatalogo? ProductoSeleccionado { get; private set; }

        /// <summary>
        /// Kept in the same order as shown, so a hotkey's zero-based index points straight at its
        /// row.
        /// </summary>
        private readonly List<VarianteItem> _items = new();

        public ModalSeleccionVariante(IEnumerable<DtoProductoCatalogo> variantes)
        {
            InitializeComponent();

            // Construir los items con índice visual (1, 2, 3...)
            int indice = 1;
            // If the sequence is empty, nothing is preselected and only Escape or cancel can close
            // the dialog.
            foreach (var v in variantes)
            {
                _items.Add(new VarianteItem
                {
                    IndiceVisual = indice++,
                    Producto = v
                });
            }

            ListaVariantes.ItemsSource = _items;

            // Seleccionar el primero al abrir
            if (_items.Count > 0)
                ListaVariantes.SelectedIndex = 0;

            // Foco en la lista al abrir
            Loaded += (_, _) => ListaVariantes.Focus();

            // Hotkeys numéricos directos (1-9 / NumPad)
            KeyDown += ModalSeleccionVariante_KeyDown;
        }

        // ---- HOTKEYS ----

        private void ModalSeleccionVariante_KeyDown(object sender, KeyEventArgs e)
        {
            int indiceMapeado = -1;
            // Key values are subtracted from the first digit key, so D3 gives 3 - 1 = 2, the third
            // row; only the first nine rows get a hotkey.
            if (e.Key >= Key.D1 && e.Key <= Key.D9) indiceMapeado = e.Key - Key.D1;
            else if (e.Key >= Key.NumPad1 && e.Key <= Key.NumPad9) indiceMapeado = e.Key - Key.NumPad1;

            // A digit past the last row falls through to the Enter and Escape checks, matches
            // neither, and is left unhandled.
            if (indiceMapeado >= 0 && indiceMapeado < _items.Count)
            {
                ConfirmarSeleccion(_items[indiceMapeado].Producto);
                e.Handled = true;
                return;
            }

            // Enter → confirmar la fila seleccionada
            if (e.Key == Key.Enter)
            {
                if (ListaVariantes.SelectedItem is VarianteItem sel)
                {
                    ConfirmarSeleccion(sel.Producto);
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Escape)
            {
                DialogResult = false;
                e.Handled = true;
            }
        }

        // ---- CLICK EN ITEM ----

        private void ListaVariantes_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && ListaVariantes.SelectedItem is VarianteItem item)
            {
                ConfirmarSeleccion(item.Producto);
                e.Handled = true;
            }
        }

        private void ListaVariantes_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ListaVariantes.SelectedItem is VarianteItem item)
                ConfirmarSeleccion(item.Producto);
        }

        // ---- BOTONES ----

        private void BtnAceptar_Click(object sender, RoutedEventArgs e)
        {
            if (ListaVariantes.SelectedItem is VarianteItem item)
                ConfirmarSeleccion(item.Producto);
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
            => DialogResult = false;

        /// <summary>
        /// The product is stored before DialogResult is set, so it is in place by the time the
        /// caller reads it.
        /// </summary>
        private void ConfirmarSeleccion(DtoProductoCatalogo producto)
        {
            ProductoSeleccionado = producto;
            DialogResult = true;
        }

        // ---- CLASE AUXILIAR INTERNA ----

        public class VarianteItem
        {
            public int IndiceVisual { get; set; }
            /// <summary>
            /// Always set by the constructor, so it is never null in practice.
            /// </summary>
            public DtoProductoCatalogo Producto { get; set; } = null!;
        }
    }
}
