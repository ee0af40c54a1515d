/*
 * Drives two flows of the catalog screen: a CSV import wizard and the admin modal for price lists.
 * The import runs in two service calls. AnalizarArchivoImportarAsync fills the analyzed item
 * collections and sets PasoImportacion to 1. The Marcar* commands then change each item's Accion,
 * and ConfirmarYAplicarImportacionAsync sends every item back and sets PasoImportacion to 2. Each
 * price-list command edits the form fields or calls _repositorioListas, then refreshes
 * ListasPreciosDisponibles through RecargarListasPreciosAdminAsync and tells other views through
 * _notificador. Every repository call takes the session's NegocioId, or the literal "NEG01" when
 * there is no session or id.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Datos.Repositorios;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Perifericos;
using Microsoft.Win32;
using System.Data;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using System.Runtime.ExceptionServices;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Interfaz.ModelosVista.Catalogo
{
    public partial class ModeloVistaCatalogo : ModeloVistaBase, IActivableVista
    {
        /// <summary>
        /// The toolkit generates public MostrarAltaRapida and AltaRapidaStockInicial properties
        /// from these two fields, and the properties raise PropertyChanged when they change.
        /// </summary>
        [ObservableProperty] private bool _mostrarAltaRapida = false;
        [ObservableProperty] private decimal? _altaRapidaStockInicial = null;

        /// <summary>
        /// First wizard step: checks the chosen file, asks the catalog service to compare it
        /// against existing products, and publishes the result as bindable collections and flags.
        /// Nothing is written to the catalog here.
        /// </summary>
        [RelayCommand]
        private async Task AnalizarArchivoImportarAsync()
        {
            // The check must pass before EstaImportando is set, so a bad path never leaves the
            // progress indicator on.
            if (string.IsNullOrWhiteSpace(RutaArchivoImportar) || !File.Exists(RutaArchivoImportar))
            {
                MostrarNotificacion("Selecciona un archivo CSV válido antes de analizar.", true);
                return;
            }

            // Set before the await so the UI shows the progress message while the service reads
            // the file.
            EstaImportando = true;
            MensajeProgresoImportacion = "Analizando archivo y cotejando contra catálogo existente...";

            try
            {
                var resultado = await _servicioCatalogo.AnalizarCatalogoCsvAsync(RutaArchivoImportar);
                // Cleared as soon as the service returns, so the failure branch below also hides
                // the progress indicator; the catch block clears it when the call throws.
                EstaImportando = false;

                // A failed result or missing data shows the service's own message and leaves the
                // wizard on its current step.
                if (!resultado.IsExito || resultado.Datos is null)
                {
                    MostrarNotificacion(resultado.Mensaje, true);
                    return;
                }

                AnalisisImportacion = resultado.Datos;
                // This collection holds every analyzed row and is what gets sent on confirmation.
                // The confirmation list below is a subset of the same item objects, so any Accion
                // changed through either list is seen by both.
                ItemsImportacionAnalizados = new ObservableCollection<DtoItemImportacionAnalizado>(resultado.Datos.Items);

                // Only rows flagged RequiereConfirmacion go to the review list. For example, 10
                // rows of which 2 are flagged give a two-item list, and TieneConflictosOVariantes
                // becomes true.
                var lista = resultado.Datos.Items.Where(i => i.RequiereConfirmacion).ToList();
                ItemsImportacionRequierenConfirmacion = new ObservableCollection<DtoItemImportacionAnalizado>(lista);
                TieneConflictosOVariantes = lista.Any();
                TodosSonNuevos = resultado.Datos.TodosSonNuevos;
                TodosSonIdenticos = resultado.Datos.TodosSonIdenticos;
                TieneNuevosEIdenticos = resultado.Datos.TieneNuevosEIdenticos;
                // Recomputed here because the analysis already set each row's default Accion, and
                // the confirm button must reflect those defaults.
                ActualizarEstadoPuedeConfirmar();

                PasoImportacion = 1;
            }
            catch (System.Exception ex)
            {
                EstaImportando = false;
                MostrarNotificacion($"Error al analizar archivo: {ex.Message}", true);
            }
        }

        /// <summary>
        /// True when at least one analyzed row will do something. For example, three rows all set
        /// to Omitir give false; changing one to ActualizarExistente gives true.
        /// </summary>
        private void ActualizarEstadoPuedeConfirmar()
        {
            PuedeConfirmarImportacion = ItemsImportacionAnalizados.Any(i => i.Accion != AccionImportacion.Omitir);
        }

        /// <summary>
        /// Runs over the full analyzed list, not just the confirmation subset, so rows that match
        /// an existing product exactly switch to updating it.
        /// </summary>
        [RelayCommand]
        private void MarcarIdenticosComoActualizar()
        {
            foreach (var item in ItemsImportacionAnalizados.Where(i => i.TipoCoincidencia == TipoCoincidenciaImportacion.Identico))
                item.Accion = AccionImportacion.ActualizarExistente;

            ActualizarEstadoPuedeConfirmar();
            // The message is shown with false as its second argument, as an informational
            // notification and not an error; the matching Omitir command shows no message.
            MostrarNotificacion("Artículos existentes configurados para actualizar.", false);
        }

        [RelayCommand]
        private void MarcarIdenticosComoOmitir()
        {
            foreach (var item in ItemsImportacionAnalizados.Where(i => i.TipoCoincidencia == TipoCoincidenciaImportacion.Identico))
                item.Accion = AccionImportacion.Omitir;

            ActualizarEstadoPuedeConfirmar();
        }

        /// <summary>
        /// Only rows in the review list whose match is a variant with the same code change.
        /// Conflicts of other kinds keep their current action.
        /// </summary>
        [RelayCommand]
        private void MarcarTodasVariantesComoNuevas()
        {
            foreach (var item in ItemsImportacionRequierenConfirmacion.Where(i => i.TipoCoincidencia == TipoCoincidenciaImportacion.VarianteMismoCodigo))
                item.Accion = AccionImportacion.CrearComoNuevaVariante;

            ActualizarEstadoPuedeConfirmar();
        }

        /// <summary>
        /// Sets every row in the review list to update, whatever its match type, including
        /// variants. Rows outside the review list are left alone.
        /// </summary>
        [RelayCommand]
        private void MarcarTodasComoActualizar()
        {
            foreach (var item in ItemsImportacionRequierenConfirmacion)
                item.Accion = AccionImportacion.ActualizarExistente;

            ActualizarEstadoPuedeConfirmar();
        }

        /// <summary>
        /// Omits every row in the review list. If no other row remains active,
        /// PuedeConfirmarImportacion becomes false.
        /// </summary>
        [RelayCommand]
        private void MarcarTodasComoOmitir()
        {
            foreach (var item in ItemsImportacionRequierenConfirmacion)
                item.Accion = AccionImportacion.Omitir;

            ActualizarEstadoPuedeConfirmar();
        }

        /// <summary>
        /// Second wizard step: sends the analyzed rows with their chosen actions to the service. On
        /// success it shows the result and reloads categories and products.
        /// </summary>
        [RelayCommand]
        private async Task ConfirmarYAplicarImportacionAsync()
        {
            // An empty list means no analysis has run or the analysis returned no rows.
            if (ItemsImportacionAnalizados.Count == 0)
            {
                MostrarNotificacion("No hay artículos para importar.", true);
                return;
            }

            // Validar si hay algo que importar (nuevos o actualizar)
            if (!ItemsImportacionAnalizados.Where(i => i.Accion != AccionImportacion.Omitir).ToList().Any())
            {
                // Reported as information, not as an error, because omitting everything is a valid
                // choice.
                MostrarNotificacion("Todos los artículos analizados ya existen en el catálogo y están configurados para omitirse. No hay cambios pendientes por importar.", false);
                return;
            }

            EstaImportando = true;
            MensajeProgresoImportacion = "Aplicando importación y registrando productos...";

            try
            {
                // A new List built from the collection is passed, and it includes rows marked
                // Omitir; the service receives the full set with each row's action.
                var res = await _servicioCatalogo.AplicarImportacionConfirmadaAsync(ItemsImportacionAnalizados.ToList());
                EstaImportando = false;

                if (res.IsExito && res.Datos is not null)
                {
                    ResultadoImportacion = res.Datos;
                    TieneResultadoImportacion = true;
                    PasoImportacion = 2;

                    // Categories load before products because imported rows may have added
                    // categories as well as products.
                    await CargarCategoriasAsync();
                    await CargarProductosAsync();

                    MostrarNotificacion(res.Datos.Mensaje, false);
                }
                else
                {
                    MostrarNotificacion(res.Mensaje, true);
                }
            }
            catch (System.Exception ex)
            {
                EstaImportando = false;
                MostrarNotificacion($"Error al importar catálogo: {ex.Message}", true);
            }
        }

        // Propiedad para detectar si el formulario se encuentra en modo de edición
        public bool EsEdicionListaPrecio => !string.IsNullOrEmpty(ListaPrecioIdEnEdicion);
        /// <summary>
        /// Clears the error and the form, then loads lists from the repository, and only then shows
        /// the modal, so it opens with current data and in create mode.
        /// </summary>
        [RelayCommand]
        public async Task AbrirModalListasPreciosAsync()
        {
            LimpiarErrorSubmodal();
            CancelarEdicionListaPrecio();
            await RecargarListasPreciosAdminAsync();
            MostrarModalListasPrecios = true;
        }

        [RelayCommand]
        public void CerrarModalListasPrecios()
        {
            // The form is also reset on close, so reopening never resumes a half-finished edit.
            MostrarModalListasPrecios = false;
            CancelarEdicionListaPrecio();
        }

        /// <summary>
        /// A null ListaPrecioIdEnEdicion is what puts the form back into create mode.
        /// </summary>
        [RelayCommand]
        public void CancelarEdicionListaPrecio()
        {
            LimpiarErrorSubmodal();
            ListaPrecioIdEnEdicion = null;
            FormListaNombre = string.Empty;
            FormListaDescripcion = string.Empty;
            FormListaEsPredeterminada = false;
            // EsEdicionListaPrecio is a computed property with no backing field, so its change
            // must be raised by hand after the id changes.
            OnPropertyChanged(nameof(EsEdicionListaPrecio));
        }

        /// <summary>
        /// A null argument is ignored. A null description becomes an empty string so the text field
        /// has a value to bind to.
        /// </summary>
        [RelayCommand]
        public void EditarListaPrecio(ListaPrecio? lista)
        {
            if (lista is null) return;
            LimpiarErrorSubmodal();
            ListaPrecioIdEnEdicion = lista.ListaId;
            FormListaNombre = lista.Nombre;
            FormListaDescripcion = lista.Descripcion ?? string.Empty;
            FormListaEsPredeterminada = lista.EsPredeterminada;
            OnPropertyChanged(nameof(EsEdicionListaPrecio));
        }

        /// <summary>
        /// Creates a list or updates the one being edited, depending on ListaPrecioIdEnEdicion. The
        /// name checks run before any write.
        /// </summary>
        [RelayCommand]
        public async Task GuardarListaPrecioAsync()
        {
            LimpiarErrorSubmodal();
            if (string.IsNullOrWhiteSpace(FormListaNombre))
            {
                MostrarErrorSubmodal("El nombre de la lista de precios es obligatorio");
                return;
            }
            if (_repositorioListas is null)
            {
                MostrarErrorSubmodal("El repositorio de listas de precios no está disponible");
                return;
            }
            string negocioId = _sesion?.NegocioId ?? "NEG01";
            // The trimmed name is used for the uniqueness check. The id being edited goes along
            // with it (null when creating).
            string nombreLimpio = FormListaNombre.Trim();
            try
            {
                bool existeNombre = await _repositorioListas.ExisteNombreAsync(nombreLimpio, negocioId, ListaPrecioIdEnEdicion);
                if (existeNombre)
                {
                    MostrarErrorSubmodal($"Ya existe una lista de precios con el nombre '{nombreLimpio}'.");
                    return;
                }
                // Edit branch: reloads the stored entity instead of reusing the bound one, so only
                // name, description and modification time are overwritten.
                if (EsEdicionListaPrecio && !string.IsNullOrEmpty(ListaPrecioIdEnEdicion))
                {
                    var listaExistente = await _repositorioListas.ObtenerPorIdAsync(ListaPrecioIdEnEdicion);
                    if (listaExistente is null)
                    {
                        MostrarErrorSubmodal("No se encontró la lista de precios especificada.");
                        return;
                    }
                    listaExistente.Nombre = FormListaNombre.Trim();
                    // A blank description is stored as null, not as an empty or whitespace string.
                    listaExistente.Descripcion = string.IsNullOrWhiteSpace(FormListaDescripcion) ? null : FormListaDescripcion.Trim();
                    listaExistente.ModificadoEn = DateTime.UtcNow;
                    bool exito = await _repositorioListas.ActualizarListaAsync(listaExistente);
                    if (!exito)
                    {
                        MostrarErrorSubmodal("No se pudo actualizar la lista de precios.");
                        return;
                    }
                    // This can only promote. Unchecking the box on a list that is already the
                    // default does nothing, and the result of EstablecerPredeterminadaAsync is
                    // discarded.
                    if (FormListaEsPredeterminada && !listaExistente.EsPredeterminada)
                    {
                        _ = await _repositorioListas.EstablecerPredeterminadaAsync(negocioId, listaExistente.ListaId);
                    }
                    MostrarNotificacion("Lista de precios actualizada correctamente", false);
                }
                else
                {
                    // Orden secuencial: colocamos la nueva al final de la lista actual
                    int ordenNuevo = ListasPreciosDisponibles.Count + 1;
                    // Orden is one past the current count: with 3 lists loaded the new one gets 4.
                    // With none loaded it gets 1 and becomes the default even if the box was
                    // unchecked. The id is a GUID in "N" format, which is 32 hex digits with no
                    // hyphens.
                    var nuevaLista = new ListaPrecio
                    {
                        ListaId = Guid.NewGuid().ToString("N"),
                        NegocioId = negocioId,
                        Nombre = FormListaNombre.Trim(),
                        Descripcion = string.IsNullOrWhiteSpace(FormListaDescripcion) ? null : FormListaDescripcion.Trim(),
                        // Si la lista está vacía, forzamos que la nueva sea la predeterminada automáticamente
                        EsPredeterminada = FormListaEsPredeterminada || ListasPreciosDisponibles.Count == 0,
                        EsSistema = false,
                        Orden = ordenNuevo,
                        Activo = true,
                        CreadoEn = DateTime.UtcNow
                    };

                    string idResultado = await _repositorioListas.GuardarListaAsync(nuevaLista);
                    // An empty or null id from the repository is treated as a failed insert.
                    if (string.IsNullOrEmpty(idResultado))
                    {
                        MostrarErrorSubmodal("No se pudo registrar la nueva lista de precios.");
                        return;
                    }
                    // After the insert, a list flagged as default is also passed to
                    // EstablecerPredeterminadaAsync; that call's result is ignored.
                    if (nuevaLista.EsPredeterminada)
                    {
                        _ = await _repositorioListas.EstablecerPredeterminadaAsync(negocioId, nuevaLista.ListaId);
                    }
                    MostrarNotificacion("Lista de precios registrada correctamente", false);
                }
                // Shared ending for both branches: reset the form, reload the lists (which also
                // feeds the next Orden calculation), and notify other views that the catalog
                // changed.
                CancelarEdicionListaPrecio();
                await RecargarListasPreciosAdminAsync();
                _notificador?.NotificarCatalogoModificado();
            }
            catch (Exception ex)
            {
                // Errors are logged and shown inside the modal; the form keeps its values so the
                // user can retry.
                Serilog.Log.Error(ex, "[CATALOGO] Error al guardar lista de precios.");
                MostrarErrorSubmodal($"Error inesperado: {ex.Message}");
            }
        }

        /// <summary>
        /// Promotes a list to business default after the user confirms a message describing the
        /// effects. A null list or a missing repository returns silently.
        /// </summary>
        [RelayCommand]
        public async Task EstablecerListaPredeterminadaAsync(ListaPrecio? lista)
        {
            if (lista is null || _repositorioListas is null) return;
            LimpiarErrorSubmodal();
            // Selecting the current default only shows a notice and makes no repository call.
            if (lista.EsPredeterminada)
            {
                MostrarNotificacion($"'{lista.Nombre}' ya es la tarifa predeterminada del negocio.", false);
                return;
            }
            try
            {
                string negocioId = _sesion?.NegocioId ?? "NEG01";
                var listaActual = await _repositorioListas.ObtenerPredeterminadaAsync(negocioId);
                // The current default's name is used only in the message text; "Tarifa General" is
                // shown when there is no default or its name is blank.
                string nombreAnterior = !string.IsNullOrWhiteSpace(listaActual?.Nombre) ? listaActual.Nombre! : "Tarifa General";

                var mensajeSb = new StringBuilder();
                mensajeSb.AppendLine($"¿Deseas establecer '{lista.Nombre}' como la tarifa predeterminada del negocio?");
                mensajeSb.AppendLine();
                mensajeSb.AppendLine("Al cambiar la tarifa predeterminada:");
                mensajeSb.AppendLine($"• Mostrador y ventas: Las sucursales sin tarifa específica asignada cobrarán usando los precios de '{lista.Nombre}'.");
                mensajeSb.AppendLine($"• Precios base: Los productos sin precio específico en otras listas tomarán como referencia los precios de '{lista.Nombre}'.");
                mensajeSb.AppendLine($"• Tarifa anterior: '{nombreAnterior}' dejará de ser la tarifa por defecto, pero mantendrá todos sus precios registrados.");
                mensajeSb.AppendLine("• Clientes con tarifa especial: Los clientes que tengan asignada una tarifa específica continuarán comprando con su precio preferencial.");
                mensajeSb.AppendLine("• Histórico seguro: Las ventas y tickets ya cobrados no se modificarán (sus precios registrados permanecen intactos).");

                // Confirmar returns a bool, so execution waits here for the user's answer;
                // cancelling returns with no change.
                bool confirmado = Confirmar("Cambiar Tarifa Predeterminada", mensajeSb.ToString(), esDestructivo: false, textoConfirmar: "Establecer como Predeterminada", textoCancelar: "Cancelar");

                if (!confirmado) return;
                var resultado = await _repositorioListas.EstablecerPredeterminadaAsync(negocioId, lista.ListaId);
                if (resultado)
                {
                    MostrarNotificacion($"'{lista.Nombre}' es ahora la tarifa predeterminada del negocio", false);
                    await RecargarListasPreciosAdminAsync();
                    _notificador?.NotificarCatalogoModificado();
                    // Branches are notified as well as the catalog, because branches without their
                    // own list follow the business default.
                    _notificador?.NotificarSucursalesModificadas();
                }
                else
                {
                    MostrarErrorSubmodal("No se pudo establecer la lista como predeterminada.");
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[CATALOGO] Error al cambiar lista predeterminada.");
                MostrarErrorSubmodal($"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Deletes a list after three guards (system list, business default, assigned to branches)
        /// and a confirmation built from the repository's impact report.
        /// </summary>
        [RelayCommand]
        public async Task EliminarListaPrecioAsync(ListaPrecio? lista)
        {
            if (lista is null || _repositorioListas is null) return;
            LimpiarErrorSubmodal();
            // System and default lists are rejected before any repository call.
            if (lista.EsSistema)
            {
                MostrarErrorSubmodal("Las tarifas base del sistema no pueden eliminarse.");
                return;
            }
            if (lista.EsPredeterminada)
            {
                MostrarErrorSubmodal("No puedes eliminar la lista de precios predeterminada. Asigna otra primero.");
                return;
            }
            try
            {
                DtoImpactoEliminacionListaPrecio impacto = await _repositorioListas.ObtenerImpactoEliminacionAsync(lista.ListaId);

                // Assigned branches block deletion outright; the user is sent to reassign them
                // first.
                if (impacto.TieneSucursalesAsignadas)
                {
                    // Names are quoted and joined, as in "'Centro', 'Norte'". With no names but a
                    // count of 2 the text is "2 sucursal(es)".
                    string nombresSucursales = impacto.NombresSucursales.Count > 0
                        ? string.Join(", ", impacto.NombresSucursales.Select(s => $"'{s}'"))
                        : $"{impacto.CantidadSucursalesAsignadas} sucursal(es)";

                    MostrarErrorSubmodal($"No es posible eliminar la lista '{lista.Nombre}' porque está asignada como predeterminada en {nombresSucursales}.\n\n" +
                                 "Para poder eliminarla, primero ingresa a Organización y asigna una lista de precios diferente a dicha(s) sucursal(es).");
                    return;
                }
                string negocioId = _sesion?.NegocioId ?? "NEG01";
                var listaActual = await _repositorioListas.ObtenerPredeterminadaAsync(negocioId);
                // Fallback label "Predeterminada" is used when no default list or name is found.
                string nombreAnterior = !string.IsNullOrWhiteSpace(listaActual?.Nombre) ? listaActual.Nombre! : "Predeterminada";

                var mensajeSb = new StringBuilder();
                mensajeSb.AppendLine($"¿Deseas eliminar la lista de precios '{lista.Nombre}'?");
                mensajeSb.AppendLine();
                mensajeSb.AppendLine("Al eliminar esta lista:");

                // The product line appears only when products have prices in this list, while the
                // client line always appears in one of its two forms.
                if (impacto.TieneProductosConTarifa)
                {
                    mensajeSb.AppendLine($"• Los {impacto.CantidadProductosConTarifa} producto(s) que tenían un precio especial en esta lista volverán a cobrarse con su precio normal de '{nombreAnterior}'.");
                }
                if (impacto.TieneClientesAsignados)
                {
                    mensajeSb.AppendLine($"• {impacto.CantidadClientesAsignados} cliente(s) asignados a esta tarifa pasarán automáticamente a comprar con la lista predeterminada '{nombreAnterior}'.");
                }
                else
                {
                    mensajeSb.AppendLine("• No hay clientes asignados a esta tarifa.");
                }

                mensajeSb.AppendLine("• Las ventas y tickets ya cobrados no se modificarán (sus precios registrados permanecen intactos).");
                mensajeSb.AppendLine();
                mensajeSb.AppendLine("Esta acción no se puede deshacer.");

                // Marked destructive, unlike the promotion dialog.
                bool confirmado = Confirmar("Eliminar Lista de Precios", mensajeSb.ToString(), esDestructivo: true, textoConfirmar: "Eliminar Lista", textoCancelar: "Cancelar");

                if (!confirmado) return;
                var resultado = await _repositorioListas.EliminarListaAsync(lista.ListaId);
                if (resultado)
                {
                    MostrarNotificacion($"Lista '{lista.Nombre}' eliminada", false);
                    await RecargarListasPreciosAdminAsync();
                    _notificador?.NotificarCatalogoModificado();
                    _notificador?.NotificarSucursalesModificadas();
                    // Uses the impact read before deletion, so clients are only notified when the
                    // list actually had clients assigned.
                    if (impacto.TieneClientesAsignados)
                    {
                        _notificador?.NotificarClientesModificado();
                    }
                }
                else
                {
                    MostrarErrorSubmodal("No se pudo eliminar la lista de precios.");
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[CATALOGO] Error al eliminar lista de precios.");
                MostrarErrorSubmodal($"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Refreshes ListasPreciosDisponibles with only active lists, sorted by Orden and then by
        /// Nombre. The same collection instance is cleared and refilled, so bindings to it stay
        /// attached. If the repository call throws, the existing entries stay and only a warning is
        /// logged. A missing repository leaves the collection untouched.
        /// </summary>
        private async Task RecargarListasPreciosAdminAsync()
        {
            if (_repositorioListas is null) return;
            try
            {
                string negocioId = _sesion?.NegocioId ?? "NEG01";
                var listasEnBd = await _repositorioListas.ListarPorNegocioAsync(negocioId, soloActivas: true);
                ListasPreciosDisponibles.Clear();
                foreach (var l in listasEnBd.OrderBy(x => x.Orden).ThenBy(x => x.Nombre))
                {
                    ListasPreciosDisponibles.Add(l);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "[CATALOGO] Error al recargar listas de precios para administración.");
            }
        }
    }
}
