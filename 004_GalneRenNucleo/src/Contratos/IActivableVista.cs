using System.Threading.Tasks;

namespace GalneRen.Nucleo.Contratos
{
    /// <summary>
    /// Interfaz opcional que una página Blazor puede implementar:
    /// cuando la página implementa OnActivarAsync() este método se invoca
    /// automáticamente cada vez que el PaginaContenido del shell cambia
    /// a la página activa (p.ej. el usuario cierra la vista modal y se 
    /// regresa a ListaProductos), para que pueda refrescar su información.
    /// </summary>
    public interface IActivableVista
    {
        /// <summary>
        /// This runs again on every activation, not just once, so it should be safe to repeat.
        /// </summary>
        Task OnActivarAsync();
    }
}
