using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;

namespace GalneRen.Interfaz.ModelosVista.Cobro
{
    /// <summary>
    /// Extension de ObservableCollection que suporta operaciones en lote
    /// Notifica cambios UNICAMENTE UNA vez despues de todas las operaciones
    /// </summary>
    public class ColeccionObservableLotes<T> : ObservableCollection<T>
    {
        /// <summary>
        /// Reemplaza todos los items con nuevos Y notifica UNICA SOLA VEZ
        /// Mucho mas performante que Limpiar() + bucle de Agregar()
        /// </summary>
        public void ReemplazarTodo(IEnumerable<T> nuevosItems)
        {
            // Callers on a background thread are sent to the UI thread, since the bound view may
            // only see changes there. With no Application, the work runs on the calling thread.
            if (Application.Current?.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.Invoke(() => ReemplazarTodo(nuevosItems));
                return;
            }

            // Writing to the inner Items list raises no per-item events, so the three
            // notifications below are the only ones raised.
            CheckReentrancy();
            Items.Clear();

            foreach (var item in nuevosItems)
            {
                Items.Add(item);
            }

            // Count and the indexer are raised separately because editing Items bypasses the base
            // class, which would normally raise them.
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
                System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// Agrega multiples items y notifica UNICA SOLA VEZ
        /// </summary>
        public void AgregarRango(IEnumerable<T> items)
        {
            // Same thread rule as ReemplazarTodo: Invoke blocks until the UI thread has added the
            // items.
            if (Application.Current?.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.Invoke(() => AgregarRango(items));
                return;
            }

            // The Count and indexer notifications are still raised when items is empty, even
            // though nothing was added.
            CheckReentrancy();

            foreach (var item in items)
            {
                Items.Add(item);
            }

            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            // Reset is used instead of an Add with the new items, so bound views rebuild the whole
            // list.
            OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
                System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
        }
    }
}
